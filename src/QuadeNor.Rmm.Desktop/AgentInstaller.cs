/*
 * Installs, updates and extends a Windows service agent from a desktop tool, driving service
 * registration and state through sc.exe via Native helpers. The operations that change the machine
 * call Native.RequireAdmin first, then check the HTTPS origin or the settings already in
 * appsettings.json. Next they resolve a package folder, either a supplied published folder or an
 * extraction of the embedded AgentPayload.zip, copy it under Program Files and write its
 * configuration. Install passes a one-time enrollment token to the service through a file and
 * polls until the service has consumed it and written identity.protected. Update and the helper
 * operations record original bytes, backups and whether the agent was running, and their catch
 * blocks restore those before rethrowing.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Text;

namespace QuadeNor.Rmm.Desktop;

internal static class AgentInstaller
{
    /// <summary>
    /// Service name passed to every sc.exe call for the main agent; RemoteService is the separate
    /// helper service that EnableRemoteSupport creates.
    /// </summary>
    public const string Service = "QuadeNorRmmAgent";
    internal const string RemoteService = "QuadeNorRmmRemote";
    /// <summary>
    /// Computed on each access; Install writes here, and Update and the enablers read this folder's
    /// appsettings.json back.
    /// </summary>
    public static string InstallPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "QuadeNor", "RmmAgent");
    /// <summary>
    /// Default data root written into settings at install; Update and the enablers read DataPath
    /// from appsettings.json instead of using this value.
    /// </summary>
    public static string DataPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuadeNor", "RMM");

    public static Uri ValidateUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.UserInfo.Length != 0 ||
            uri.AbsolutePath != "/" || uri.Query.Length != 0 || uri.Fragment.Length != 0)
            throw new ArgumentException("Enter a plain HTTPS API origin, for example https://172.22.3.88:5443. Do not use the old portal port 5173.");
        return uri;
    }

    /// <summary>
    /// The fingerprint and private-key checks both run before the store is opened, so a mismatch
    /// leaves the LocalMachine Root store untouched. The hex comparison ignores case, so upper or
    /// lower case input both match.
    /// </summary>
    public static void TrustTestCertificate(string path, string sha256)
    {
        Native.RequireAdmin();
        using var certificate = X509CertificateLoader.LoadCertificateFromFile(path);
        if (!certificate.GetCertHashString(HashAlgorithmName.SHA256).Equals(sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Test certificate SHA-256 fingerprint does not match. Nothing was trusted.");
        if (certificate.HasPrivateKey) throw new InvalidOperationException("Only a public test certificate may be imported.");
        using var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadWrite); store.Add(certificate);
    }

    /// <summary>
    /// Refuses an existing service so that enrolled machines go through Update. PrepareInstall
    /// checks the token and the server before InstallPrepared writes any file or creates the
    /// service.
    /// </summary>
    public static async Task<object> Install(string package, string url, string token)
    {
        Native.RequireAdmin();
        var origin = ValidateUrl(url);
        if (await Native.ServiceExists(Service)) throw new InvalidOperationException("Agent already installed. Use Update agent to preserve enrollment.");
        package = await PrepareInstall(package, origin, token);
        return await InstallPrepared(package, origin, token, false);
    }

    internal static async Task<string> PrepareInstall(string package, Uri origin, string token)
    {
        // Exactly 64 hex characters (256 bits); a shorter token, or one with spaces or dashes, is
        // rejected here before anything is resolved or contacted.
        if (!Regex.IsMatch(token, "^[A-Fa-f0-9]{64}$")) throw new ArgumentException("A fresh 64-character enrollment token is required.");
        package = await ResolvePackage(package);
        // The 15-second timeout bounds the health probe. GetFromJsonAsync throws on a non-success
        // status, and GetProperty throws when "service" is absent, so both abort the install.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        var health = await http.GetFromJsonAsync<JsonElement>(new Uri(origin, "/health"));
        if (health.GetProperty("service").GetString() != "QuadeNor RMM") throw new IOException("Address does not identify the QuadeNor RMM API.");
        return package;
    }

    /// <summary>
    /// With existingService true the service is only switched to demand start; otherwise it is
    /// created with auto start, or with demand start when replacement is set. The rustDesk and
    /// updates flags only decide the Enabled values written into the new settings.
    /// </summary>
    internal static async Task<object> InstallPrepared(
        string package,
        Uri origin,
        string token,
        bool existingService,
        bool rustDesk = false,
        bool updates = false,
        bool replacement = false)
    {
        Directory.CreateDirectory(DataPath);
        // The data folder is protected before the identity check and before the token is written
        // into it.
        await Native.Protect(DataPath, true);
        // An identity file here means an earlier enrollment is still present; continuing would
        // enroll a second identity for the same machine.
        if (File.Exists(Path.Combine(DataPath, "identity.protected")))
            throw new IOException("Existing protected identity found without a registered service. Recover that installation before creating a new enrollment.");
        Native.CopyPackage(package, InstallPath, false);
        var tokenPath = Path.Combine(DataPath, "enrollment.token");
        try
        {
            // Serialized into appsettings.json, where the service finds its server, data folder
            // and token path. AllowLocalHttp stays false, and HttpClient logging is lowered to
            // Warning.
            var settings = new
            {
                Agent = new { ServerUrl = origin.AbsoluteUri, DataPath, EnrollmentTokenPath = tokenPath, AllowLocalHttp = false },
                RustDesk = new { Enabled = rustDesk },
                Updates = new { Enabled = updates },
                Logging = new { LogLevel = new Dictionary<string, string> { ["Default"] = "Information", ["System.Net.Http.HttpClient"] = "Warning" } }
            };
            Native.WriteJson(Path.Combine(InstallPath, "appsettings.json"), settings);
            // Write the enrollment token only after the binary path and data ACLs are fixed.
            File.WriteAllText(tokenPath, token);
            // An existing registration is only switched to demand start and is not recreated.
            if (existingService)
                await Native.Checked(Native.SystemTool("sc.exe"), "config", Service, "start=", "demand");
            else
            {
                var startType = replacement ? "demand" : "auto";
                // binPath is quoted because the Program Files path contains spaces. The service
                // runs as LocalService.
                await Native.Checked(Native.SystemTool("sc.exe"), "create", Service, "binPath=", $"\"{Path.Combine(InstallPath, "QuadeNor.Rmm.Agent.exe")}\"", "start=", startType,
                    "obj=", @"NT AUTHORITY\LocalService", "DisplayName=", "QuadeNor RMM Agent");
                // reset=86400 clears the failure count after one day; the restarts wait 60, 120
                // and 300 seconds, given here in milliseconds.
                await Native.Checked(Native.SystemTool("sc.exe"), "failure", Service, "reset=", "86400",
                    "actions=", "restart/60000/restart/120000/restart/300000");
            }
            await Native.ServiceState(Service, "RUNNING");
            // The service owns the unattended work: network waits, token retirement,
            // and identity persistence never depend on this desktop being open.
            for (var attempt = 0; attempt < 90; attempt++)
            {
                if (!File.Exists(tokenPath) && File.Exists(Path.Combine(DataPath, "identity.protected")))
                    return new { Status = "Enrolled", Service, Account = "LocalService", Server = origin.AbsoluteUri };
                await Task.Delay(1000);
            }
            // Reached when the loop runs out; the catch below then removes any token the service
            // has not consumed.
            throw new TimeoutException("Service started but enrollment was not confirmed. Inspect the server/device status before retrying; do not create a second identity.");
        }
        catch
        {
            // Runs on any failure, including this timeout, so an unused token does not stay on
            // disk; the bare throw keeps the original exception.
            if (File.Exists(tokenPath)) File.Delete(tokenPath);
            throw;
        }
    }

    /// <summary>
    /// The order matters: resolve the package, require the service, read DataPath from the current
    /// settings, record the running state, stop, hash the identity, back up, then overlay the new
    /// files.
    /// </summary>
    public static async Task<object> Update(string package)
    {
        Native.RequireAdmin();
        package = await ResolvePackage(package);
        if (!await Native.ServiceExists(Service)) throw new InvalidOperationException("Install the agent first.");
        var settingsPath = Path.Combine(InstallPath, "appsettings.json");
        using var currentSettings = JsonDocument.Parse(File.ReadAllText(settingsPath));
        var dataPath = currentSettings.RootElement.GetProperty("Agent").GetProperty("DataPath").GetString()!;
        var identity = Path.Combine(dataPath, "identity.protected");
        // The suffix is a 17-digit UTC stamp down to milliseconds, so repeated updates produce
        // separate backup folders.
        var backup = InstallPath + ".previous-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
        var query = await Native.Run(Native.SystemTool("sc.exe"), new[] { "query", Service }, null, null, 120);
        // ProgramData is readable by ordinary users, so native service runtime state is intentionally not a trust input.
        // A 256-bit DPAPI identity is equality-checked to catch interruption; this is not an anti-administrator integrity proof.
        var wasRunning = Regex.IsMatch(query.Output, @":\s*4\s+");
        await Native.ServiceState(Service, "STOPPED");
        // Null when no identity exists yet, which skips the comparison after the copy.
        byte[]? identityHash = File.Exists(identity) ? SHA256.HashData(File.ReadAllBytes(identity)) : null;
        try
        {
            // The current install is copied aside before the package overlays it, so the catch has
            // something to restore.
            Native.CopyPackage(InstallPath, backup, false); Native.CopyPackage(package, InstallPath, true);
            if (identityHash is not null && !identityHash.SequenceEqual(SHA256.HashData(File.ReadAllBytes(identity))))
                throw new IOException("Identity changed during update.");
            if (wasRunning) await Native.ServiceState(Service, "RUNNING");
            return new { Status = "Updated", IdentityPreserved = true, Backup = backup };
        }
        catch
        {
            // Restores only if the backup folder was created; a failure before that point leaves
            // the install as it was.
            if (Directory.Exists(backup)) Native.CopyPackage(backup, InstallPath, false);
            if (wasRunning) await Native.ServiceState(Service, "RUNNING");
            throw;
        }
    }

    /// <summary>
    /// A folder that already holds the agent executable is used as given, as a full path. Otherwise
    /// the embedded archive is extracted into a fresh folder and that folder is returned.
    /// </summary>
    private static async Task<string> ResolvePackage(string requested)
    {
        if (File.Exists(Path.Combine(requested, "QuadeNor.Rmm.Agent.exe"))) return Path.GetFullPath(requested);
        // The setup executable carries the exact service payload. It is verified before use,
        // so no separate bundle file or public payload hash is trusted for this fresh install.
        using var embedded = Assembly.GetExecutingAssembly().GetManifestResourceStream("AgentPayload.zip")
            ?? throw new IOException("Agent payload missing. Use the packaged DaldeNia.exe or select the complete published agent folder.");
        // The "N" format gives 32 hex digits with no dashes; a new GUID per call keeps separate
        // runs and calls from sharing an extraction folder.
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuadeNor", "SetupPackages", Guid.NewGuid().ToString("N"));
        // The extraction serves only this run of setup: remove it when the program exits.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(root, true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } };
        Directory.CreateDirectory(root); await Native.Protect(root, false);
        using var archive = new ZipArchive(embedded, ZipArchiveMode.Read);
        // Sums each entry's declared uncompressed Length before extracting it, so extraction stops
        // as soon as the running total passes 600 MiB (629,145,600 bytes).
        long expanded = 0;
        foreach (var entry in archive.Entries)
        {
            expanded += entry.Length;
            if (expanded > 600L * 1024 * 1024) throw new IOException("Embedded package exceeds the extraction limit.");
            // Rejects entries that resolve outside root. For example, "../x.dll" becomes a path
            // beside root and fails the prefix test. The trailing separator also stops a sibling
            // such as "rootX" from matching, and the comparison ignores case as Windows paths do.
            var destination = Path.GetFullPath(Path.Combine(root, entry.FullName));
            if (!destination.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Unsafe archive entry.");
            // An empty Name marks a directory entry, whose FullName ends in a slash.
            if (entry.Name.Length == 0) Directory.CreateDirectory(destination);
            else { Directory.CreateDirectory(Path.GetDirectoryName(destination)!); entry.ExtractToFile(destination); }
        }
        // The extraction must contain the executable that the folder test at the top of this
        // method looks for.
        if (!File.Exists(Path.Combine(root, "QuadeNor.Rmm.Agent.exe"))) throw new IOException("Embedded package is incomplete.");
        return root;
    }

    /// <summary>
    /// Checks the payload without extracting or installing anything. Each of the five required
    /// entries must be present with a positive length, and each is read fully into Stream.Null so
    /// that it is decompressed. The result reports the process architecture and the entry count
    /// next to the given defaults.
    /// </summary>
    public static object CheckEmbeddedPayload(bool clientSetup, string? defaultServerUrl, bool rustDeskByDefault)
    {
        // A configured default server is held to the same origin rules that Install applies.
        if (defaultServerUrl is not null) ValidateUrl(defaultServerUrl);
        using var embedded = Assembly.GetExecutingAssembly().GetManifestResourceStream("AgentPayload.zip")
            ?? throw new IOException("The embedded endpoint agent package is missing.");
        using var archive = new ZipArchive(embedded, ZipArchiveMode.Read);
        foreach (var required in new[] { "QuadeNor.Rmm.Agent.exe", "QuadeNor.Rmm.Agent.dll", "QuadeNor.Rmm.Contracts.dll", "hostfxr.dll", "coreclr.dll" })
        {
            var entry = archive.GetEntry(required);
            if (entry is null || entry.Length <= 0) throw new IOException("Missing installer payload file: " + required);
            using var stream = entry.Open();
            stream.CopyTo(Stream.Null);
        }
        return new { Status = "Ready", ClientSetup = clientSetup, Architecture = RuntimeInformation.ProcessArchitecture.ToString(), PayloadEntries = archive.Entries.Count, DefaultServerUrl = defaultServerUrl, RustDeskByDefault = rustDeskByDefault };
    }

    public static async Task<object> EnableRemoteSupport(string package, bool reuseInstalledHelper = false)
    {
        Native.RequireAdmin();
        if (!await Native.ServiceExists(Service)) throw new InvalidOperationException("Install the agent first.");
        // An existing helper is accepted only with reuseInstalledHelper; that path skips package
        // resolution and service creation and only starts the helper and turns on the agent flag.
        var existingHelper = await Native.ServiceExists(RemoteService);
        if (existingHelper && !reuseInstalledHelper) throw new InvalidOperationException(
            "The remote helper already exists. Keep it running; coordinate helper maintenance after all access windows are revoked.");
        var configPath = Path.Combine(InstallPath, "appsettings.json");
        // The raw bytes are kept so that rollback writes back exactly the original file, not a
        // reserialized copy.
        var original = File.ReadAllBytes(configPath);
        var config = JsonNode.Parse(File.ReadAllText(configPath))!.AsObject();
        // The stored server is checked again, since the file could have been edited after install.
        ValidateUrl(config["Agent"]!["ServerUrl"]!.GetValue<string>());
        var data = config["Agent"]!["DataPath"]!.GetValue<string>();
        if (!Path.IsPathFullyQualified(data)) throw new IOException("Agent data path must be absolute.");
        // A missing RustDesk section or Enabled value counts as false, which leads to the agent
        // config rewrite below.
        var enabled = config["RustDesk"]?["Enabled"]?.GetValue<bool>() ?? false;
        var query = await Native.Run(Native.SystemTool("sc.exe"), new[] { "query", Service }, null, null, 120);
        var wasRunning = Regex.IsMatch(query.Output, @":\s*4\s+");
        // These flags track what this call has changed: registered allows deleting only a service
        // this call created, and changingAgent allows restoring config only after the rewrite
        // began.
        var registered = false;
        var changingAgent = false;
        try
        {
            if (!existingHelper)
            {
                package = await ResolvePackage(package);
                var helper = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "QuadeNor", "RmmRemote");
                var remoteData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuadeNor", "RmmRemote");
                Directory.CreateDirectory(remoteData); await Native.Protect(remoteData, false);
                Native.CopyPackage(package, helper, false);
                // The helper's settings point at the agent's data folder and pin an approved
                // version plus an installer SHA-256, with VerifyInstaller set.
                Native.WriteJson(Path.Combine(helper, "appsettings.json"), new
                {
                    Agent = new { DataPath = data },
                    RustDesk = new
                    {
                        DataPath = remoteData, Enabled = true, Unattended = true, VerifyInstaller = true,
                        ApprovedVersion = "1.4.8",
                        InstallerSha256 = "F0053229FA2A2459C8B86F326C3E7423018A72F010F9758DC21BE171B112D1B2"
                    },
                    Logging = new { LogLevel = new { Default = "Information" } }
                });
                // The same agent executable runs with --remote-helper, under LocalSystem with auto
                // start.
                await Native.Checked(Native.SystemTool("sc.exe"), "create", RemoteService, "binPath=",
                    $"\"{Path.Combine(helper, "QuadeNor.Rmm.Agent.exe")}\" --remote-helper", "start=", "auto",
                    "obj=", "LocalSystem", "DisplayName=", "QuadeNor RustDesk Helper");
                // Set right after creation, so a failure while configuring restarts still removes
                // the new service.
                registered = true;
                // The helper restarts faster than the agent: after 5, 10 and 30 seconds, with the
                // count reset daily.
                await Native.Checked(Native.SystemTool("sc.exe"), "failure", RemoteService, "reset=", "86400",
                    "actions=", "restart/5000/restart/10000/restart/30000");
            }
            await Native.ServiceState(RemoteService, "RUNNING");
            // Unattended arms the native provider, and Settings may later arm the helper.
            // Reverse ordering could publish sessions the native layer still treats as disabled.
            if (!enabled)
            {
                changingAgent = true;
                // The agent is stopped before its config is rewritten and restarted afterwards
                // only if it had been running.
                if (wasRunning) await Native.ServiceState(Service, "STOPPED");
                // Creates the section when the settings have none, so the assignment below has a
                // parent object.
                config["RustDesk"] ??= new JsonObject();
                config["RustDesk"]!["Enabled"] = true;
                Native.WriteJson(configPath, config);
                if (wasRunning) await Native.ServiceState(Service, "RUNNING");
            }
            return new
            {
                Status = "HelperEnabled",
                RustDeskVersion = "1.4.8",
                Message = "Service startup is not RustDesk desktop acceptance. Check provider health and test the actual connection."
            };
        }
        catch
        {
            // The finally makes sure a newly created helper is stopped and deleted even if
            // restoring the agent config throws.
            try
            {
                if (changingAgent)
                {
                    File.WriteAllBytes(configPath, original);
                    if (wasRunning) await Native.ServiceState(Service, "RUNNING");
                }
            }
            finally
            {
                if (registered)
                {
                    await Native.ServiceState(RemoteService, "STOPPED");
                    await Native.Checked(Native.SystemTool("sc.exe"), "delete", RemoteService);
                }
            }
            throw;
        }
    }

    /// <summary>
    /// After the admin and service checks, the server's signing key must match the enrolled
    /// identity before any helper file is written. Registration and the agent restart follow, with
    /// rollback in the catch.
    /// </summary>
    public static async Task<object> EnableUpdates(string package)
    {
        Native.RequireAdmin();
        if (!await Native.ServiceExists(Service)) throw new InvalidOperationException("Install and enroll the agent first.");
        if (await Native.ServiceExists("QuadeNorRmmUpdates")) throw new InvalidOperationException("The update helper is already installed.");
        var configPath = Path.Combine(InstallPath, "appsettings.json");
        var original = File.ReadAllBytes(configPath);
        var config = JsonNode.Parse(original)!.AsObject();
        var origin = ValidateUrl(config["Agent"]!["ServerUrl"]!.GetValue<string>());
        var data = config["Agent"]!["DataPath"]!.GetValue<string>();
        if (!Path.IsPathFullyQualified(data)) throw new IOException("Agent data path must be absolute.");
        // remote-identity.json in the agent data folder must exist and parse, or this throws
        // before any change.
        var identity = JsonNode.Parse(File.ReadAllBytes(Path.Combine(data, "remote-identity.json")))!.AsObject();
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        // Download and pin the release privilege before copying the local tenant signing key.
        var key = await http.GetFromJsonAsync<JsonElement>(new Uri(origin, "/agent/v1/update-signing-key"));
        var trustedKey = key.GetProperty("publicKey").GetString();
        // Aborts unless the server key is non-empty and equal to the stored JobPublicKey, and both
        // TenantId and DeviceId parse as GUIDs.
        if (string.IsNullOrEmpty(trustedKey) || trustedKey != identity["JobPublicKey"]?.GetValue<string>() ||
            !Guid.TryParse(identity["TenantId"]?.GetValue<string>(), out var tenant) ||
            !Guid.TryParse(identity["DeviceId"]?.GetValue<string>(), out var device))
            throw new IOException("The installed enrollment does not match the trusted API signing key.");
        package = await ResolvePackage(package);
        var helper = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "QuadeNor", "RmmUpdates");
        var updateData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuadeNor", "RmmUpdates");
        // Each of the three folders is created, rejected if it is a reparse point such as a
        // junction or symlink, and only then protected.
        foreach (var directory in new[] { helper, updateData, Path.Combine(updateData, "catalog") })
        {
            Directory.CreateDirectory(directory);
            if (File.GetAttributes(directory).HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Update helper paths must be ordinary protected directories.");
            await Native.Protect(directory, false);
        }
        Native.CopyPackage(package, helper, false);
        Native.WriteJson(Path.Combine(helper, "appsettings.json"), new { Updates = new { DataPath = updateData } });
        // The helper gets its own copy of the checked device, tenant and key values in a separate
        // identity file.
        Native.WriteJson(Path.Combine(helper, "update-identity.json"), new { DeviceId = device, TenantId = tenant, JobPublicKey = trustedKey });
        var query = await Native.Run(Native.SystemTool("sc.exe"), new[] { "query", Service }, null, null, 120);
        var running = Regex.IsMatch(query.Output, @":\s*4\s+");
        var registered = false;
        try
        {
            await Native.Checked(Native.SystemTool("sc.exe"), "create", "QuadeNorRmmUpdates", "binPath=",
                $"\"{Path.Combine(helper, "QuadeNor.Rmm.Agent.exe")}\" --update-helper", "start=", "auto",
                "obj=", "LocalSystem", "DisplayName=", "QuadeNor Update Helper");
            registered = true;
            // Only the separately installed helper receives SCM stop authority.
            await Native.Checked(Native.SystemTool("sc.exe"), "sidtype", Service, "unrestricted");
            // Restarts follow the agent's pattern: 60, 120 and 300 seconds, with the count reset
            // daily.
            await Native.Checked(Native.SystemTool("sc.exe"), "failure", "QuadeNorRmmUpdates", "reset=", "86400",
                "actions=", "restart/60000/restart/120000/restart/300000");
            if (running) await Native.ServiceState(Service, "STOPPED");
            // Replaces any existing Updates section whole with one holding only Enabled.
            config["Updates"] = new JsonObject { ["Enabled"] = true };
            // The helper is started after the config turns updates on and before the agent comes
            // back.
            Native.WriteJson(configPath, config); await Native.ServiceState("QuadeNorRmmUpdates", "RUNNING");
            if (running) await Native.ServiceState(Service, "RUNNING");
            return new { Status = "UpdateHelperEnabled", CacheRoot = Path.Combine(updateData, "catalog") };
        }
        catch
        {
            // The original bytes are written back on every failure; before the rewrite they are
            // the same content.
            File.WriteAllBytes(configPath, original);
            if (registered) { await Native.ServiceState("QuadeNorRmmUpdates", "STOPPED"); await Native.Checked(Native.SystemTool("sc.exe"), "delete", "QuadeNorRmmUpdates"); }
            if (running) await Native.ServiceState(Service, "RUNNING");
            throw;
        }
    }

    /// <summary>
    /// Replaces only the update helper's files: the identity file is hashed, the helper is stopped,
    /// the folder is backed up and overlaid, and the hash must match again before restart.
    /// </summary>
    public static async Task<object> RefreshUpdateHelper(string package)
    {
        Native.RequireAdmin();
        if (!await Native.ServiceExists("QuadeNorRmmUpdates")) throw new InvalidOperationException("Enable the update helper first.");
        var helper = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "QuadeNor", "RmmUpdates");
        var identity = Path.Combine(helper, "update-identity.json");
        var backup = helper + ".previous-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
        package = await ResolvePackage(package);
        // Read before the stop, so a missing identity file throws while the helper is still
        // running.
        var pinned = SHA256.HashData(File.ReadAllBytes(identity));
        await Native.ServiceState("QuadeNorRmmUpdates", "STOPPED");
        try
        {
            // This never changes the native service or RustDesk. It only replaces the
            // no-desktop helper and verifies the existing signing identity afterwards.
            Native.CopyPackage(helper, backup, false);
            Native.CopyPackage(package, helper, true);
            // A changed hash means the overlay touched update-identity.json, and the catch then
            // restores the backup.
            if (!pinned.AsSpan().SequenceEqual(SHA256.HashData(File.ReadAllBytes(identity))))
                throw new IOException("The helper signing identity changed.");
            await Native.ServiceState("QuadeNorRmmUpdates", "RUNNING");
            return new { Status = "UpdateHelperRefreshed", Backup = backup };
        }
        catch
        {
            if (Directory.Exists(backup)) Native.CopyPackage(backup, helper, false);
            // The helper is restarted on failure whether or not the restore ran.
            await Native.ServiceState("QuadeNorRmmUpdates", "RUNNING");
            throw;
        }
    }

    public static async Task<object> TrustAgentReleasePublisher(string path, string expectedSha256)
    {
        Native.RequireAdmin();
        if (!await Native.ServiceExists("QuadeNorRmmUpdates"))
            throw new InvalidOperationException("Enable the Windows update helper first.");
        // The file must exist and be between 1 and 8192 bytes; an empty or larger file is refused
        // before it is read.
        if (new FileInfo(path) is not { Exists: true, Length: > 0 and <= 8192 })
            throw new IOException("Supply a bounded public PEM file.");
        // Convert.ToHexString gives upper-case hex, and the comparison below ignores case.
        var bytes = File.ReadAllBytes(path); var fingerprint = Convert.ToHexString(SHA256.HashData(bytes));
        // A hand-copied hash is never enough: the operator must separately supply the reviewed one.
        if (!fingerprint.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Publisher fingerprint did not match.");
        // Trim drops surrounding whitespace, such as a final newline, before the text is imported
        // and compared.
        var pem = Encoding.UTF8.GetString(bytes).Trim();
        using var rsa = RSA.Create();
        rsa.ImportFromPem(pem.AsSpan());
        // The digest above is over raw evidence bytes while the file remains canonical PEM.
        // Require canonical PEM; semantically identical keys
        // differing only in PEM spelling must not become separate release roots.
        if (rsa.KeySize < 2048 || pem.Replace("\r\n", "\n") != rsa.ExportSubjectPublicKeyInfoPem())
            throw new InvalidOperationException("Supply only the reviewed RSA public key in SubjectPublicKeyInfo PEM format.");
        var helper = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "QuadeNor", "RmmUpdates");
        // The service account ACL grants the created helper directory modify access,
        // so ordinary descendant inheritance cannot be treated as an administrator boundary.
        if (File.GetAttributes(helper).HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Helper installation is not in its protected directory.");
        var destination = Path.Combine(helper, "agent-release-publisher.pem");
        // Trusting the same bytes again succeeds without writing; different bytes are refused.
        if (File.Exists(destination))
        {
            if (!File.ReadAllBytes(destination).AsSpan().SequenceEqual(bytes))
                throw new InvalidOperationException("A different publisher is already trusted. Use a coordinated publisher rotation.");
        }
        else
        {
            // Install only an immutable, complete public PEM. Exclusive temp creation
            // and a same-directory move prevent operator or helper observation of partial data.
            using (var output = new FileStream(destination + ".new", FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                output.Write(bytes);
                // The bytes reach disk before the rename makes the file visible under its final
                // name.
                output.Flush(flushToDisk: true);
            }
            // Move without overwrite throws if the destination appeared after the Exists check.
            File.Move(destination + ".new", destination);
        }
        return new { Status = "AgentPublisherTrusted", Fingerprint = fingerprint };
    }
}
