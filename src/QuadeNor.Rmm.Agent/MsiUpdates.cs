/*
 * Keeps machine-wide MSI applications at versions approved by a local JSON catalog. Scan reads the
 * catalog and, for each entry, compares the highest installed product sharing its upgrade code
 * with the approved version. Install reads the catalog again and rechecks the state. It then
 * verifies the package on disk by file digest, signer certificate hash and its own UpgradeCode and
 * ProductVersion properties, runs msiexec silently, and finally reads installer inventory again to
 * confirm the upgrade.
 */
namespace QuadeNor.Rmm.Agent;
using QuadeNor.Rmm.Contracts;
using System.Diagnostics; using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes; using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text; using System.Text.Json;

/// <summary>
/// Sha256 serves as the package digest, the update target id and the package file name; Version
/// must have exactly three parts.
/// </summary>
internal sealed record ApprovedMsi(
    string Title, Guid UpgradeCode, string Version, string Sha256, string PublisherSha256);
// Verifies the Authenticode signature with WinVerifyTrust, then compares the
// SHA-256 hash of the signing leaf certificate with the approved value.
internal static class MsiTrust
{
    /// <summary>
    /// Verify copies this into unmanaged memory and points TrustData.File at it, so the field order
    /// must match the native layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct TrustFile
    {
        public uint Size; public string Path; public IntPtr File; public IntPtr KnownSubject;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData
    {
        public uint Size; public IntPtr PolicyCallback; public IntPtr ClientData;
        public uint UiChoice; public uint RevocationChecks; public uint UnionChoice;
        public IntPtr File; public uint StateAction; public IntPtr State;
        public IntPtr Url; public uint Flags; public uint Context; public IntPtr SignatureSettings;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct ProviderCertificate { public uint Size; public IntPtr Certificate; }
    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref TrustData data);
    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr WTHelperProvDataFromStateData(IntPtr state);
    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr WTHelperGetProvSignerFromChain(
        IntPtr data, uint signer, [MarshalAs(UnmanagedType.Bool)] bool counterSigner,
        uint counterSignerIndex);
    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr WTHelperGetProvCertFromChain(IntPtr signer, uint cert);
    /// <summary>
    /// Returns true only when WinVerifyTrust succeeds and the first certificate of the first signer
    /// hashes to expectedSha256; each failed lookup along the provider, signer and certificate path
    /// returns false rather than throwing.
    /// </summary>
    public static bool Verify(string path, string expectedSha256)
    {
        var action = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
        var file = new TrustFile { Size = (uint)Marshal.SizeOf<TrustFile>(), Path = path };
        // The path string is marshalled as a separate unmanaged copy, so DestroyStructure must run
        // before FreeHGlobal to free it.
        var pFile = Marshal.AllocHGlobal(Marshal.SizeOf<TrustFile>());
        Marshal.StructureToPtr(file, pFile, false);
        var data = new TrustData {
            Size = (uint)Marshal.SizeOf<TrustData>(), UiChoice = 2,
            RevocationChecks = 1, UnionChoice = 1, File = pFile,
            StateAction = 1, Flags = 0x80 };
        try
        {
            // The state handle is needed afterwards to reach the signer data, so a missing handle
            // fails the check just as a nonzero result does.
            if (WinVerifyTrust(new IntPtr(-1), ref action, ref data) != 0 ||
                data.State == IntPtr.Zero) return false;
            var provider = WTHelperProvDataFromStateData(data.State);
            if (provider == IntPtr.Zero) return false;
            var signer = WTHelperGetProvSignerFromChain(provider, 0, false, 0);
            if (signer == IntPtr.Zero) return false;
            var leaf = WTHelperGetProvCertFromChain(signer, 0);
            if (leaf == IntPtr.Zero) return false;
            using var certificate = new X509Certificate2(Marshal.PtrToStructure<ProviderCertificate>(leaf).Certificate);
            return certificate.GetCertHashString(HashAlgorithmName.SHA256) == expectedSha256;
        }
        finally
        {
            // Runs even after an early return: a second call with StateAction 2 releases the state
            // opened by the first call, and only then is the file structure freed.
            data.StateAction = 2;
            WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            Marshal.DestroyStructure<TrustFile>(pFile); Marshal.FreeHGlobal(pFile);
        }
    }
}
internal sealed class MsiUpdates
{
    /// <summary>
    /// Folder that holds catalog.json and the approved packages, each named by its digest plus
    /// .msi.
    /// </summary>
    private string directory;
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiEnumRelatedProducts(string upgradeCode, uint reserved, uint index, StringBuilder productCode);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiGetProductInfoEx(string productCode, string? userSid, uint context, string property, StringBuilder value, ref uint length);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiOpenDatabase(string path, IntPtr persistence, out uint database);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiDatabaseOpenView(uint database, string query, out uint view);
    [DllImport("msi.dll")]
    private static extern uint MsiViewExecute(uint view, uint record);
    [DllImport("msi.dll")]
    private static extern uint MsiViewFetch(uint view, out uint record);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiRecordGetString(uint record, uint field, StringBuilder value, ref uint length);
    [DllImport("msi.dll")] private static extern uint MsiCloseHandle(uint handle);
    public MsiUpdates(string directory) { this.directory = directory; }
    /// <summary>
    /// An absent catalog gives no items and the status NoCatalog, while an invalid catalog throws
    /// from Catalog.
    /// </summary>
    public (UpdateItem[], string) Scan()
    {
        var packages = Catalog();
        var items = packages.Select(Check).ToArray();
        return (items, packages.Length == 0 ? "NoCatalog" : "Available");
    }
    public async Task<UpdateOutcome> Install(
        UpdateTarget target, DateTime approvedUntil, CancellationToken ct)
    {
        // The catalog is read again rather than taken from an earlier Scan, so a release removed
        // since then is blocked.
        var catalog = Catalog();
        var package = catalog.SingleOrDefault(x => x.Sha256 == target.Id);
        if (package == null) return new UpdateOutcome("Blocked", "The selected application release is no longer approved on this endpoint.", null, null);
        var item = Check(package);
        // NotInstalled and Unknown both block at the next check, so this path only upgrades a
        // product that is already present.
        if (item.State == "Current")
            return new UpdateOutcome("AlreadyCurrent", "The approved application version or a newer version is installed.", null, null);
        if (item.State != "Available")
            return new UpdateOutcome("Blocked", "The installed machine-wide MSI product could not be verified for this upgrade.", null, null);
        // Reparse points are refused so that the catalog path cannot redirect to a file elsewhere.
        var path = Path.Combine(directory, package.Sha256 + ".msi");
        if (!File.Exists(path) ||
            File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
            return new UpdateOutcome("Blocked", "The approved MSI is missing from the protected catalog.", null, null);
        // The stream stays open until the method returns, and FileShare.Read keeps other writers
        // out, so the bytes hashed here are the ones msiexec later reads.
        await using var file = File.Open(
            path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Empty files and files over 1,073,741,824 bytes are rejected before hashing.
        if (file.Length is < 1 or > 1024 * 1024 * 1024)
            return new UpdateOutcome("Blocked", "The MSI did not match its approved digest, trusted publisher or product metadata.", null, null);
        // Convert.ToHexString yields uppercase hex and the comparison is ordinal, which matches
        // the uppercase form that Digest enforces. The digest check runs first and short-circuits
        // the signature and database checks.
        if (Convert.ToHexString(await SHA256.HashDataAsync(file, ct)) !=
            package.Sha256 || !MsiTrust.Verify(path, package.PublisherSha256) ||
            !MatchesPackage(path, package))
            return new UpdateOutcome("Blocked", "The MSI did not match its approved digest, trusted publisher or product metadata.", null, null);
        // This is checked after the slow verification steps, so an authorization that lapsed
        // during them starts no install.
        if (DateTime.UtcNow >= approvedUntil)
            return new UpdateOutcome("Blocked", "The install authorization expired during package verification.", null, null);
        var startInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"))
        {
            UseShellExecute = false, CreateNoWindow = true,
            WorkingDirectory = directory
        };
        // Verified file bytes and an argument vector preclude command-line property injection.
        foreach (var argument in new[]
        {
            "/i", path, "/qn", "/norestart", "REBOOT=ReallySuppress",
            "ALLUSERS=1"
        }) startInfo.ArgumentList.Add(argument);
        // Process.Start can return null, and that case throws instead of returning an outcome.
        using var process = Process.Start(startInfo) ??
            throw new IOException("Windows Installer failed to start.");
        await process.WaitForExitAsync(ct);
        var code = process.ExitCode;
        // Only exit codes 0 and 3010 count as success; any other code, 1641 included, is reported
        // as a failure with the code attached.
        if (code is not (0 or 3010))
            return new UpdateOutcome("InstallFailed", "Windows Installer did not confirm success.", code, code == 1641);
        // Success is confirmed from inventory and not from the exit code alone: the installed
        // version must now be at least the approved one.
        return Check(package).State == "Current"
            ? new UpdateOutcome("Installed", "The application upgrade was verified in Windows Installer inventory.", code, code == 3010)
            : new UpdateOutcome("InstallFailed", "Windows Installer completed, but inventory did not verify the approved version.", code, code == 3010);
    }
    /// <summary>
    /// Returns an empty array when the file is absent, but throws for an empty, oversized, linked
    /// or malformed catalog, so one bad entry rejects the whole catalog.
    /// </summary>
    private ApprovedMsi[] Catalog()
    {
        var path = Path.Combine(directory, "catalog.json");
        if (!File.Exists(path)) return Array.Empty<ApprovedMsi>();
        var info = new FileInfo(path);
        if (info is not { Length: > 0 and <= 24000 } ||
            info.Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new InvalidDataException("Catalog must be a bounded local file.");
        var catalog = JsonSerializer.Deserialize<ApprovedMsi[]>(File.ReadAllBytes(path), JsonSerializerOptions.Web);
        // No more than 10 entries are allowed, and upgrade codes and digests must each be unique.
        // This keeps Install's SingleOrDefault lookup to one match at most and stops two entries
        // from targeting one product family.
        if (catalog == null || catalog.Length > 10 || catalog.Any(x =>
                x == null || string.IsNullOrWhiteSpace(x.Title) ||
                x.Title.Length > 180 || x.UpgradeCode == Guid.Empty || !ReadVersion(x.Version, out _) ||
                !Digest(x.Sha256) || !Digest(x.PublisherSha256)) ||
            catalog.Select(x => x.UpgradeCode).Distinct().Count() != catalog.Length ||
            catalog.Select(x => x.Sha256).Distinct().Count() != catalog.Length)
            throw new InvalidDataException("The approved MSI catalog contains invalid or conflicting releases.");
        return catalog;
    }
    /// <summary>
    /// Accepts exactly 64 hex characters with no lowercase letters.
    /// </summary>
    private static bool Digest(string value) => value != null && value.Length == 64 &&
        value.All(char.IsAsciiHexDigit) && value == value.ToUpperInvariant();
    private static bool ReadVersion(string? text, out Version version) =>
        Version.TryParse(text, out version!) && version.Build >= 0 &&
        version.Revision < 0;
    /// <summary>
    /// Example: installed 1.4.0 against approved 1.5.0 gives Available; 1.5.0 or 2.0.0 gives
    /// Current; no related product gives NotInstalled; any inventory problem gives Unknown.
    /// </summary>
    private static UpdateItem Check(ApprovedMsi package)
    {
        var (installedVersion, installedOk) = InstalledVersion(package.UpgradeCode);
        var state = !installedOk ? "Unknown" : installedVersion == null ? "NotInstalled" :
            (installedVersion < Version.Parse(package.Version) ? "Available" : "Current");
        return new UpdateItem(new UpdateTarget("MSI", package.Sha256, 0),
            package.Title, null, installedVersion?.ToString(), package.Version, state);
    }
    /// <summary>
    /// Returns the highest qualifying version with true, null with true when no product qualifies,
    /// and null with false when inventory could not be read.
    /// </summary>
    private static (Version?, bool) InstalledVersion(Guid upgradeCode)
    {
        // 39 characters hold a braced 38-character GUID plus its terminator.
        var product = new StringBuilder(39); var value = new StringBuilder(64);
        var upgradeId = upgradeCode.ToString("B").ToUpperInvariant();
        Version? best = null;
        // At most 32 related products are examined; if enumeration has not ended by then, the loop
        // exits and the result counts as unreadable.
        for (uint index = 0; index < 32; index++)
        {
            var enumeration = MsiEnumRelatedProducts(upgradeId, 0, index, product);
            // Result 259 ends enumeration and is the only path that returns a confident answer;
            // any other nonzero result counts as unreadable.
            if (enumeration == 259) return (best, true); if (enumeration != 0) break;
            var productCode = product.ToString(); var length = (uint)value.Capacity;
            var error = MsiGetProductInfoEx(productCode, null, 4, "State", value, ref length);
            // Products whose State query returns 1605, or whose State is 1, are skipped; any other
            // State except 5 aborts as unreadable.
            if (error == 1605 || error == 0 && value.ToString() == "1") continue;
            if (error != 0 || value.ToString() != "5") break;
            // The length is reset because the previous call overwrote it with the size of the
            // value it returned.
            length = (uint)value.Capacity;
            error = MsiGetProductInfoEx(productCode, null, 4, "VersionString", value, ref length);
            // A version without exactly three parts makes the whole result unreadable instead of
            // being ignored.
            if (error != 0 || !ReadVersion(value.ToString(), out var version)) break;
            // Example: related products at 1.2.3 and 1.4.0 leave best at 1.4.0.
            if (best == null || version > best) best = version;
        }
        return (null, false);
    }
    /// <summary>
    /// Both properties must equal the catalog entry exactly, so a package with a newer
    /// ProductVersion also fails.
    /// </summary>
    private static bool MatchesPackage(string path, ApprovedMsi package)
    {
        if (MsiOpenDatabase(path, IntPtr.Zero, out var database) != 0) return false;
        try
        {
            return Guid.TryParse(ReadProperty(database, "SELECT `Value` FROM `Property` WHERE `Property`='UpgradeCode'"), out var code) &&
                code == package.UpgradeCode &&
                ReadVersion(ReadProperty(database, "SELECT `Value` FROM `Property` WHERE `Property`='ProductVersion'"), out var version) &&
                version == Version.Parse(package.Version);
        }
        finally { MsiCloseHandle(database); }
    }
    /// <summary>
    /// Returns column 1 of the first fetched record, or null if any step fails; the view and record
    /// handles are each closed in their own finally.
    /// </summary>
    private static string? ReadProperty(uint database, string query)
    {
        if (MsiDatabaseOpenView(database, query, out var view) != 0) return null;
        try
        {
            if (MsiViewExecute(view, 0) != 0 || MsiViewFetch(view, out var record) != 0)
                return null;
            try
            {
                // A value longer than the 64-character buffer makes the call return nonzero, so it
                // reads as null.
                var value = new StringBuilder(64); var length = (uint)value.Capacity;
                return MsiRecordGetString(record, 1, value, ref length) == 0 ? value.ToString() : null;
            }
            finally { MsiCloseHandle(record); }
        }
        finally { MsiCloseHandle(view); }
    }
}
