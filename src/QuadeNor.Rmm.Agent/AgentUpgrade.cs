/*
 * Upgrades the installed agent service in place from a publisher-approved release. Execute checks
 * the approval, the service registration and the settings, then downloads the package from the
 * configured HTTPS origin while hashing it, and extracts it into a candidate directory that only
 * admits listed files. It then writes an intent record, stops the service, swaps the directories
 * and restarts it. It succeeds only if Observe reports the new version within 75 seconds;
 * otherwise Restore moves the rollback directory back. Intent and result records in the journal
 * let Recover finish a switch that was interrupted, and Read returns a job's stored result.
 */
using System.IO.Compression;
using System.ServiceProcess;
using QuadeNor.Rmm.Contracts;

namespace QuadeNor.Rmm.Agent;

/// <summary>
/// Local endpoint helper for approved DaldeNia self-updates. It cannot obtain or alter publisher
/// approval, does not change identity storage, and preserves the previous installation until the replacement
/// completes an end-to-end agent heartbeat with the existing enrollment credentials.
/// </summary>
internal sealed class AgentUpgrade
{
    /// <summary>
    /// The same name is used to control the service through the service control manager and to find
    /// its registry key in ValidateInstallation.
    /// </summary>
    private const string AgentService = "QuadeNorRmmAgent";
    private const string AgentExe = "QuadeNor.Rmm.Agent.exe";
    private const string AgentDll = "QuadeNor.Rmm.Agent.dll";
    /// <summary>
    /// The rollback, candidate and failed directories are siblings made by appending a suffix to
    /// this path, so every Directory.Move stays inside one parent directory.
    /// </summary>
    private static readonly string Install = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        "QuadeNor", "RmmAgent");

    /// <summary>
    /// Directory that holds the per-job intent and result records and the temporary downloaded
    /// package.
    /// </summary>
    private readonly string journal;
    private readonly string publisherFile;
    private readonly ILogger logger;
    /// <summary>
    /// Last valid version passed to Observe; it is shared with the wait loop in Execute through
    /// Volatile reads and writes.
    /// </summary>
    private string? observedVersion;

    public AgentUpgrade(string journal, string publisherFile, ILogger logger)
    {
        this.journal = journal;
        this.publisherFile = publisherFile;
        this.logger = logger;
    }

    public bool Enabled
    {
        get
        {
            var info = new FileInfo(publisherFile);
            // A publisher key file that is empty or larger than 8192 bytes disables upgrades, the
            // same as a missing file.
            return info.Exists && info.Length is > 0 and <= 8192;
        }
    }

    /// <summary>Observe loopback heartbeats only from the helper process just launched through SCM.</summary>
    public void Observe(string version)
    {
        // An invalid version is ignored and the previous value stays.
        if (AgentUpgradeProtocol.ValidVersion(version)) Volatile.Write(ref observedVersion, version);
    }

    public UpdateJobResult? Read(Guid id)
    {
        // Returns null when no result exists; a corrupt record throws from the deserializer.
        var path = Record(id, "result");
        return !File.Exists(path)
            ? null : System.Text.Json.JsonSerializer.Deserialize<UpdateJobResult>(File.ReadAllBytes(path));
    }

    /// <summary>
    /// With the N format the id becomes 32 hex digits with no dashes, for example "&lt;32
    /// hex&gt;.upgrade-intent.json".
    /// </summary>
    private string Record(Guid id, string kind) => Path.Combine(journal, $"{id:N}.upgrade-{kind}.json");
    private static string Previous(Guid id) => Install + $".rollback-{id:N}";
    private static string Candidate(Guid id) => Install + $".candidate-{id:N}";

    public void Recover()
    {
        // Never leave a verified command permanently queued when applying it killed the worker.
        foreach (var file in Directory.EnumerateFiles(journal, "*.upgrade-intent.json"))
        {
            // Any unreadable or null intent throws and stops the loop, so later intents wait for
            // the next call.
            var intent = System.Text.Json.JsonSerializer.Deserialize<Intent>(File.ReadAllBytes(file))
                ?? throw new InvalidDataException();
            // The record must sit under the name derived from its own Id, so a renamed or copied
            // file is rejected.
            if (file != Record(intent.Id, "intent"))
                throw new InvalidDataException();
            // A result means Finish already ran and only the intent deletion was lost, so the
            // intent is just removed.
            if (Read(intent.Id) is not null) { File.Delete(file); continue; }
            // The stage reflects whether local recovery worked: a successful Restore still reports
            // a failed upgrade, while a failed Restore reports a failed rollback.
            Finish(intent, Restore(intent.Id) ? "AgentUpgradeFailed" : "AgentRollbackFailed",
                "The helper was interrupted during upgrade. The previous version was restored if local recovery succeeded.");
        }
    }

    public async Task Execute(JobPayload job, CancellationToken ct)
    {
        var intent = new Intent(job.JobId, job.Nonce);
        // Becomes true only once the intent is on disk; before that, no step has touched the
        // installation, so the catch block skips Restore.
        var ownsSwitch = false;
        var download = Path.Combine(journal, $"{job.JobId:N}.agent-package.zip");
        try
        {
            if (!Enabled || job.AgentRelease is null)
                throw new System.Security.Cryptography.CryptographicException("Missing publisher approval.");
            // Verify checks the release against the publisher key text and the current time; any
            // failure it throws ends in the catch block with the agent untouched.
            var release = AgentUpgradeProtocol.Verify(job.AgentRelease, File.ReadAllText(publisherFile), DateTimeOffset.UtcNow);
            ValidateInstallation();
            var assemblyVersion = System.Reflection.AssemblyName.GetAssemblyName(Path.Combine(Install, AgentDll)).Version;
            if (assemblyVersion is null || Version.Parse(assemblyVersion.ToString(3)) >= Version.Parse(release.Version)
                || Version.Parse(AgentUpgradeProtocol.UpdaterVersion) < Version.Parse(release.MinimumUpdater)
                || DateTime.UtcNow >= job.CreatedUtc.AddMinutes(10))
                throw new InvalidDataException("Release version or approval window is incompatible.");
            using var settings = System.Text.Json.JsonDocument.Parse(File.ReadAllBytes(Path.Combine(Install, "appsettings.json")));
            var agent = settings.RootElement.GetProperty("Agent");
            var dataPath = agent.GetProperty("DataPath").GetString();
            // The data path must be absolute and outside Install, because the whole Install
            // directory is moved to the rollback path during the switch.
            if (dataPath is null || !Path.IsPathFullyQualified(dataPath)
                || IsInside(Path.GetFullPath(dataPath), Install))
                throw new InvalidDataException("Agent identity storage must be outside the binaries directory.");
            if (!Uri.TryCreate(agent.GetProperty("ServerUrl").GetString(), UriKind.Absolute, out var origin)
                || origin.Scheme != Uri.UriSchemeHttps || origin.UserInfo.Length != 0
                || origin.AbsolutePath != "/" || origin.Query.Length != 0 || origin.Fragment.Length != 0)
                throw new InvalidDataException("Upgrade artifacts require the configured HTTPS origin.");
            if (!File.Exists(Path.Combine(dataPath, "identity.protected")))
                throw new InvalidDataException("The enrolled agent identity is missing.");

            await Download(origin, job, release, download, ct);
            Extract(download, Candidate(job.JobId), release.Version);
            // The time window is checked again because the download alone may take up to four
            // minutes.
            if (DateTime.UtcNow >= job.CreatedUtc.AddMinutes(10) || DateTime.UtcNow >= job.ExpiresUtc)
                throw new InvalidDataException("Upgrade approval expired during staging.");

            // The intent is written before the service is stopped, so a crash from here on leaves
            // a record for Recover.
            WriteJson(Record(job.JobId, "intent"), intent);
            ownsSwitch = true;
            using (var service = new ServiceController(AgentService))
            {
                Stop(service);
                // The package cannot contain settings files, so the current top-level
                // appsettings*.json files are carried into the candidate. A linked settings file
                // aborts the switch after the service is already stopped.
                foreach (var settingsFile in Directory.EnumerateFiles(Install, "appsettings*.json", SearchOption.TopDirectoryOnly))
                {
                    if (File.GetAttributes(settingsFile).HasFlag(FileAttributes.ReparsePoint))
                        throw new InvalidDataException("Agent settings cannot be a link.");
                    File.Copy(settingsFile, Path.Combine(Candidate(job.JobId), Path.GetFileName(settingsFile)));
                }
                // If the second move fails, Restore finds the rollback directory and moves it
                // back.
                Directory.Move(Install, Previous(job.JobId));
                Directory.Move(Candidate(job.JobId), Install);
                // Cleared before Start so only a report from the restarted process can end the
                // wait.
                Volatile.Write(ref observedVersion, null);
                Start(service);
            }
            using var ready = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // A timeout raises a cancellation while ct is still live, so the catch filter accepts
            // it and rolls back.
            ready.CancelAfter(TimeSpan.FromSeconds(75));
            while (Volatile.Read(ref observedVersion) != release.Version) await Task.Delay(500, ready.Token);
            Finish(intent, "AgentUpgraded", $"DaldeNia {release.Version} started with its existing enrollment.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // The filter lets cancellation of ct itself pass through without a result; any intent
            // already written is left for Recover. Only the exception type name is logged.
            logger.LogWarning("Agent upgrade {JobId} failed ({Error}).", job.JobId, ex.GetType().Name);
            // With no switch there is nothing to restore, so it counts as rolled back.
            var rolled = !ownsSwitch || Restore(job.JobId);
            Finish(intent, !ownsSwitch ? "AgentUpgradeFailed" : rolled ? "AgentUpgradeFailed" : "AgentRollbackFailed",
                !ownsSwitch ? "The agent upgrade failed verification or staging. The installed agent was left running."
                : rolled ? "The upgrade did not start successfully. The previous agent was restored."
                : "The previous agent could not be restarted automatically. Inspect the endpoint recovery files.");
        }
        finally { TryDeleteFile(download); }
    }

    /// <summary>
    /// The separator is appended so that a sibling such as "RmmAgent2" is not treated as inside
    /// "RmmAgent"; the comparison ignores case.
    /// </summary>
    private static bool IsInside(string path, string root) => path.Equals(root, StringComparison.OrdinalIgnoreCase)
        || path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    private static void ValidateInstallation()
    {
        using var service = Microsoft.Win32.Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{AgentService}");
        // Quotes around ImagePath are trimmed before comparing. A missing key gives null values,
        // which fail the checks below.
        var image = (service?.GetValue("ImagePath") as string)?.Trim('"');
        var user = service?.GetValue("ObjectName") as string;
        // Requires the registered executable to be the one under Install, the LocalService
        // account, and neither Install nor its parent directory to be a reparse point.
        if (!string.Equals(image, Path.Combine(Install, AgentExe), StringComparison.OrdinalIgnoreCase)
            || !string.Equals(user, "NT AUTHORITY\\LocalService", StringComparison.OrdinalIgnoreCase)
            || File.GetAttributes(Install).HasFlag(FileAttributes.ReparsePoint)
            || File.GetAttributes(Path.GetDirectoryName(Install)!).HasFlag(FileAttributes.ReparsePoint))
            throw new InvalidDataException("This updater requires the standard native DaldeNia service installation.");
    }

    private static async Task Download(Uri origin, JobPayload job, AgentRelease release, string path, CancellationToken ct)
    {
        // Redirects are off, and the client timeout is replaced by the four-minute linked deadline
        // below.
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan };
        // The request contains no artifact URL, filesystem path, command or later executable instruction.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromMinutes(4));
        // The POST goes to a fixed path on the configured origin; its body carries only the job
        // nonce and the expected digest.
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(origin, $"/agent/v1/jobs/{job.JobId:D}/agent-package"))
        { Content = System.Net.Http.Json.JsonContent.Create(new { nonce = job.Nonce, sha256 = release.Sha256 }) };
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        response.EnsureSuccessStatusCode();
        // A missing Content-Length header is null and fails this check too.
        if (response.Content.Headers.ContentLength != release.Bytes) throw new InvalidDataException("Unexpected release length.");
        await using var source = await response.Content.ReadAsStreamAsync(deadline.Token);
        // CreateNew throws if a package file from earlier is still present.
        await using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        var buffer = new byte[64 * 1024];
        long total = 0;
        int count;
        while ((count = await source.ReadAsync(buffer, deadline.Token)) != 0)
        {
            // Reading stops as soon as the running total passes the approved size, so a longer
            // response is never fully written.
            if ((total += count) > release.Bytes) throw new InvalidDataException("Release exceeds its approved length.");
            hash.AppendData(buffer, 0, count);
            await file.WriteAsync(buffer.AsMemory(0, count), deadline.Token);
        }
        // Convert.ToHexString returns uppercase hex and the comparison is ordinal, so the approved
        // digest matches only in uppercase.
        if (total != release.Bytes || Convert.ToHexString(hash.GetHashAndReset()) != release.Sha256)
            throw new System.Security.Cryptography.CryptographicException("Release digest did not match publisher approval.");
    }

    // Internal for direct ZIP policy testing; callers must verify the server-supplied digest first.
    internal static void Extract(string path, string target, string expectedVersion)
    {
        // A leftover candidate directory blocks staging; the job id keeps each candidate name
        // unique per job.
        if (Directory.Exists(target) || File.Exists(target)) throw new IOException("Upgrade staging is already present.");
        Directory.CreateDirectory(target);
        using var archive = ZipFile.OpenRead(path);
        // Allows between 1 and 600 entries.
        if (archive.Entries.Count is < 1 or > 600) throw new InvalidDataException("Invalid file count in agent release.");
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long expanded = 0;
        foreach (var entry in archive.Entries)
        {
            var name = entry.FullName;
            // Only ASCII letters, digits, '-', '.' and '_' are allowed, so an entry such as
            // "runtimes/win/x.dll" with a slash is rejected and every file lands directly in the
            // target.
            var safe = name.Length is > 0 and <= 160 && name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');
            var allowed = name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
                || name is AgentExe or "createdump.exe" or "QuadeNor.Rmm.Agent.deps.json"
                    or "QuadeNor.Rmm.Agent.runtimeconfig.json";
            // Sums each entry's declared uncompressed length, checked against the cap below.
            expanded += entry.Length;
            // Flags a Unix symlink file type in the high 16 bits, or the Windows reparse-point
            // attribute in the low bits.
            var link = (entry.ExternalAttributes >> 16 & 0xF000) == 0xA000 || (entry.ExternalAttributes & 0x400) != 0;
            // Adding to the case-insensitive set fails on a duplicate name such as "A.dll" next to
            // "a.dll".
            if (!safe || !allowed || !names.Add(name) || expanded > AgentUpgradeProtocol.MaxExpandedBytes || link)
                throw new InvalidDataException("Unexpected file or link in agent release.");
            entry.ExtractToFile(Path.Combine(target, name));
        }
        // All six core host and agent files must be present.
        if (!new[] { AgentExe, AgentDll, "hostfxr.dll", "coreclr.dll", "QuadeNor.Rmm.Agent.deps.json", "QuadeNor.Rmm.Agent.runtimeconfig.json" }.All(names.Contains))
            throw new InvalidDataException("The packaged assembly identity or version is incorrect.");
        // Verify package identity before replacing the installation; do not trust filenames alone.
        var identity = System.Reflection.AssemblyName.GetAssemblyName(Path.Combine(target, AgentDll));
        if (identity?.Name != "QuadeNor.Rmm.Agent" || identity.Version?.ToString(3) != expectedVersion)
            throw new InvalidDataException("The packaged assembly identity or version is incorrect.");
    }

    /// <summary>
    /// Moves the current Install aside to a failed directory and puts the rollback back. When no
    /// rollback directory exists, it only starts the service. Returns false instead of throwing on
    /// the listed I/O and service errors.
    /// </summary>
    private static bool Restore(Guid id)
    {
        try
        {
            using var service = new ServiceController(AgentService);
            if (Directory.Exists(Previous(id)))
            {
                Stop(service);
                if (Directory.Exists(Install)) Directory.Move(Install, Install + $".failed-{id:N}");
                Directory.Move(Previous(id), Install);
            }
            Start(service);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
            or System.ServiceProcess.TimeoutException or System.ComponentModel.Win32Exception) { return false; }
    }

    /// <summary>
    /// Waits up to 30 seconds for Stopped and throws a service timeout if it takes longer.
    /// </summary>
    private static void Stop(ServiceController service)
    {
        service.Refresh();
        if (service.Status == ServiceControllerStatus.Stopped) return;
        if (service.Status != ServiceControllerStatus.StopPending) service.Stop(false);
        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
    }

    private static void Start(ServiceController service)
    {
        service.Refresh();
        if (service.Status == ServiceControllerStatus.Running) return;
        // In another pending state it only waits, up to 30 seconds, for Running.
        if (service.Status == ServiceControllerStatus.Stopped) service.Start();
        service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
    }

    private void Finish(Intent intent, string stage, string message)
    {
        // The result is written before the intent is deleted; a crash between the two leaves both,
        // which Recover treats as finished.
        WriteJson(Record(intent.Id, "result"), new UpdateJobResult(intent.Nonce, null, new UpdateOutcome(stage, message, null, null)));
        TryDeleteFile(Record(intent.Id, "intent"));
    }

    private static void WriteJson<T>(string path, T value)
    {
        // The temporary file is flushed to disk, then moved over the target with overwrite, so
        // readers see either the old or the new complete record.
        using (var file = new FileStream(path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None))
        { System.Text.Json.JsonSerializer.Serialize(file, value); file.Flush(true); }
        File.Move(path + ".tmp", path, true);
    }

    private static void TryDeleteFile(string path)
    { try { File.Delete(path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }

    /// <summary>
    /// The nonce is copied into the result so it can be matched to the originating job.
    /// </summary>
    private sealed record Intent(Guid Id, string Nonce);
}
