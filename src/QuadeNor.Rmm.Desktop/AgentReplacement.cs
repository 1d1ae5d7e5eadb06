/*
 * Replaces an installed agent with a prepared package and keeps enough state to roll back or
 * resume. Under an exclusive lock file in the setup workspace, it records the old services'
 * startup mode and running state, and which folders existed, in a JSON journal. It then stops the
 * services, moves the install and data folders aside, installs the package, and marks the journal
 * enrolled. FinishServices then starts or restores the services and deletes the backups and the
 * journal, while Restore moves the backups back and reapplies the recorded service settings. A
 * journal left on disk makes the next run finish first if it is enrolled, and roll back first if
 * it is not.
 */
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace QuadeNor.Rmm.Desktop;

internal static class AgentReplacement
{
    private const string Agent = "QuadeNorRmmAgent";
    private const string Updates = "QuadeNorRmmUpdates";
    private static readonly string Install = AgentInstaller.InstallPath;
    private static readonly string Data = AgentInstaller.DataPath;
    private static readonly string Workspace = Path.Combine(Path.GetDirectoryName(Install)!, "AgentSetup");
    /// <summary>
    /// Exists only between the first journal write and the end of Finish or Restore, so its
    /// presence marks an interrupted run.
    /// </summary>
    private static readonly string Journal = Path.Combine(Workspace, "replacement.json");
    private static readonly string UpdateHelper = Path.Combine(Path.GetDirectoryName(Install)!, "RmmUpdates");
    /// <summary>
    /// Folder scanned for pending upgrade-intent files before the existing installation is
    /// disturbed.
    /// </summary>
    private static readonly string UpdateJobs = Path.Combine(Path.GetDirectoryName(Data)!, "RmmUpdates", "jobs");

    internal static bool RecoveryPending => File.Exists(Journal);

    internal static async Task<string> InstallClient(
        string package,
        string url,
        string token,
        bool enableRustDesk = false)
    {
        Native.RequireAdmin();
        RequireOrdinaryPath(Workspace);
        Directory.CreateDirectory(Workspace);
        await Native.Protect(Workspace, false);
        RequireOrdinaryPath(Path.Combine(Workspace, "replacement.lock"));
        // FileShare.None makes a second concurrent setup fail to open this file, and the using
        // declaration holds the lock until the method returns. OpenOrCreate means a leftover file
        // from a crash does not block later runs.
        using var operation = new FileStream(
            Path.Combine(Workspace, "replacement.lock"),
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.None);
        RequireOrdinaryPath(Journal);
        RequireOrdinaryPath(Journal + ".new");
        CheckDirectories();
        if (File.Exists(Journal))
        {
            var pending = JsonSerializer.Deserialize<Replacement>(File.ReadAllText(Journal))
                ?? throw new IOException("The interrupted installation could not be read.");
            // An enrolled journal means the new agent already replaced the old one, so only
            // service configuration remains and there is nothing to roll back.
            if (pending.Enrolled)
            {
                await Finish(pending, package);
                return CompletedMessage(pending);
            }

            // An unenrolled journal is rolled back, and Restore deletes it, before a fresh attempt
            // starts below.
            await Restore(pending);
        }
        // Backup folders without a journal are refused rather than reused, and MoveAside's
        // Directory.Move would fail anyway if the target already existed.
        if (Directory.Exists(Backup(Install)) || Directory.Exists(Backup(Data)))
        {
            throw new IOException("Previous DaldeNia recovery files already exist. Review them before starting another installation.");
        }

        // Validate first so a mistyped update source cannot disturb a working agent.
        var origin = AgentInstaller.ValidateUrl(url);
        package = await AgentInstaller.PrepareInstall(package, origin, token);
        // A null snapshot means the service is not registered. A custom or transitional service
        // throws here, before anything has been changed.
        var agentService = await InspectService(
            Agent,
            Path.Combine(Install, "QuadeNor.Rmm.Agent.exe"),
            "NT AUTHORITY\\LocalService");
        var helperService = await InspectService(
            Updates,
            Path.Combine(UpdateHelper, "QuadeNor.Rmm.Agent.exe"),
            "LocalSystem",
            "--update-helper");
        var (remoteEnabled, updatesEnabled) = ReadFeatures();
        var state = new Replacement(
            agentService,
            helperService,
            Directory.Exists(Install),
            Directory.Exists(Data),
            remoteEnabled,
            updatesEnabled,
            EnableRustDesk: enableRustDesk);
        // Written before any service or folder changes, so a crash from here on leaves a journal
        // that Restore can act on.
        Native.WriteJson(Journal, state);
        try
        {
            // The upgrade-intent check runs inside the try, after the helper has been disabled, so
            // refusing here still passes through Restore and re-applies the helper's recorded
            // settings.
            if (state.UpdateService is not null)
            {
                await ConfigureStartup(Updates, "disabled");
                await Native.ServiceState(Updates, "STOPPED");
                RequireOrdinaryPath(UpdateJobs);
                if (Directory.Exists(UpdateJobs)
                    && Directory.EnumerateFiles(UpdateJobs, "*.upgrade-intent.json").Any())
                {
                    throw new IOException("An DaldeNia agent upgrade is in progress. Finish it before running setup.");
                }
            }
            if (state.AgentService is not null)
            {
                await ConfigureStartup(Agent, "disabled");
                await Native.ServiceState(Agent, "STOPPED");
            }
            MoveAside(Install, state.HadBinaries);
            MoveAside(Data, state.HadData);
            await AgentInstaller.InstallPrepared(
                package,
                origin,
                token,
                state.AgentService is not null,
                state.RemoteEnabled,
                state.UpdatesEnabled,
                true);
            // Persisting Enrolled before FinishServices means a crash during service setup resumes
            // forward instead of undoing a successful enrollment.
            state = state with { Enrolled = true };
            Native.WriteJson(Journal, state);
        }
        catch (Exception failure)
        {
            // If Restore throws before its last line, the journal stays on disk, so the next run
            // retries recovery.
            try
            {
                await Restore(state);
            }
            catch (Exception recovery)
            {
                throw new IOException("Setup failed and Windows could not restore the previous installation. Run setup again to retry recovery.", new AggregateException(failure, recovery));
            }
            throw new IOException(
                (state.AgentService is not null
                    ? "Setup failed. The previous agent was restored."
                    : "Setup failed. The incomplete installation was removed.")
                + " " + Program.SafeMessage(failure), failure);
        }
        // Outside the try because a failure here must not roll back an enrolled agent. Finish
        // reports it as resumable instead.
        await Finish(state, package);

        return CompletedMessage(state);
    }

    /// <summary>
    /// For example, an existing agent with the remote-support option set yields "The agent was
    /// replaced and enrolled. RustDesk setup started."
    /// </summary>
    private static string CompletedMessage(Replacement state)
    {
        return (state.AgentService is null
            ? "The agent is installed and enrolled."
            : "The agent was replaced and enrolled.")
            + (state.EnableRustDesk ? " RustDesk setup started." : "");
    }

    private static async Task Finish(Replacement state, string package)
    {
        try
        {
            await FinishServices(state, package);
        }
        catch (Exception failure)
        {
            throw new IOException("The new agent enrolled. Select Resume setup to finish configuring Windows services. " + Program.SafeMessage(failure), failure);
        }
    }

    /// <summary>
    /// The agent is set to auto and started first. The helper is then stopped while the new
    /// enrollment identity is copied into its folder, and afterwards it is returned to its recorded
    /// state. The backups and the journal are removed last, so any earlier failure leaves an
    /// enrolled journal to resume from.
    /// </summary>
    private static async Task FinishServices(Replacement state, string package)
    {
        await ConfigureStartup(Agent, "auto");
        await Native.ServiceState(Agent, "RUNNING");
        if (state.UpdateService is { } previousService)
        {
            var enrollment = Path.Combine(Data, "remote-identity.json");
            var identity = Path.Combine(UpdateHelper, "update-identity.json");
            RequireOrdinaryPath(enrollment);
            RequireOrdinaryPath(identity);
            RequireOrdinaryPath(identity + ".new");
            await ConfigureStartup(Updates, "disabled");
            await Native.ServiceState(Updates, "STOPPED");
            // Copies the enrollment written by the new agent's data folder into the helper's
            // identity file, going through WriteJson.
            using var document = JsonDocument.Parse(File.ReadAllText(enrollment));
            Native.WriteJson(identity, document.RootElement);
            await RestoreService(Updates, previousService);
        }
        if (state.EnableRustDesk)
        {
            var helperPath = Path.Combine(Path.GetDirectoryName(Install)!, "RmmRemote");
            RequireOrdinaryPath(helperPath);
            RequireOrdinaryPath(Path.Combine(Path.GetDirectoryName(Data)!, "RmmRemote"));
            var helper = await InspectService(
                "QuadeNorRmmRemote",
                Path.Combine(helperPath, "QuadeNor.Rmm.Agent.exe"),
                "LocalSystem",
                "--remote-helper");
            // The second argument tells whether the remote helper service is already registered
            // with the standard settings.
            await AgentInstaller.EnableRemoteSupport(package, helper is not null);
        }

        // Remove old bytes only after Windows has accepted the replacement service.
        DeleteTree(Backup(Install));
        DeleteTree(Backup(Data));
        File.Delete(Journal);
    }

    /// <summary>
    /// Works for both a fresh install and a replacement. It stops whatever agent service is
    /// present, and it deletes that service only if none existed before the attempt.
    /// </summary>
    private static async Task Restore(Replacement state)
    {
        // Stop the failed attempt so no replacement process keeps locks or starts later.
        if (await Native.ServiceExists(Agent))
        {
            await ConfigureStartup(Agent, "disabled");
            await Native.ServiceState(Agent, "STOPPED");
            if (state.AgentService is null)
            {
                await Native.Checked(Native.SystemTool("sc.exe"), "delete", Agent);
            }
        }
        RestorePath(Install, state.HadBinaries);
        RestorePath(Data, state.HadData);
        // The helper is restored before the agent, and each is restored only if it had been
        // recorded.
        if (state.UpdateService is { } helperService)
        {
            await RestoreService(Updates, helperService);
        }
        if (state.AgentService is { } agentService)
        {
            await RestoreService(Agent, agentService);
        }
        File.Delete(Journal);
    }

    /// <summary>
    /// A missing settings file means both features are treated as off. A feature counts as enabled
    /// only when its Enabled value is the JSON literal true, so a string such as "true" reads as
    /// false.
    /// </summary>
    private static (bool RemoteEnabled, bool UpdatesEnabled) ReadFeatures()
    {
        var settings = Path.Combine(Install, "appsettings.json");
        RequireOrdinaryPath(settings);
        if (!File.Exists(settings))
        {
            return (false, false);
        }

        using var input = JsonDocument.Parse(File.ReadAllText(settings));
        var root = input.RootElement;
        bool Enabled(string section) => root.TryGetProperty(section, out var value)
            && value.TryGetProperty("Enabled", out var enabled)
            && enabled.ValueKind == JsonValueKind.True;
        // The new data folder is always the standard one, so keeping a custom DataPath would
        // orphan enrollment data.
        if (root.TryGetProperty("Agent", out var agent)
            && agent.TryGetProperty("DataPath", out var configuredPath)
            && configuredPath.GetString() is { } configuredValue
            && !SamePath(configuredValue, Data))
        {
            throw new IOException("Setup supports the standard DaldeNia enrollment folder. This computer uses a custom folder.");
        }

        return (Enabled("RustDesk"), Enabled("Updates"));
    }

    private static async Task<ServiceSnapshot?> InspectService(
        string name,
        string executable,
        string account,
        string? arguments = null)
    {
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
            $@"SYSTEM\CurrentControlSet\Services\{name}");
        if (key is null)
        {
            return null;
        }
        // With executable C:\A\x.exe and arguments --update-helper, both "\"C:\A\x.exe\"
        // --update-helper" and "C:\A\x.exe --update-helper" are accepted, compared without case.
        var value = key.GetValue("ImagePath") as string ?? "";
        var quoted = $"\"{executable}\"";
        var suffix = arguments is null ? "" : $" {arguments}";
        if ((!value.Equals(quoted + suffix, StringComparison.OrdinalIgnoreCase)
                && !value.Equals(executable + suffix, StringComparison.OrdinalIgnoreCase))
            || !string.Equals(
                key.GetValue("ObjectName") as string,
                account,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("Setup supports standard DaldeNia services. Windows service " + name + " has custom settings.");
        }
        // The registry Start values are 2 for automatic (delayed when DelayedAutoStart is 1), 3
        // for manual and 4 for disabled. Boot and system starts (0 and 1) fall through to the
        // error.
        var startup = key.GetValue("Start") switch
        {
            2 when key.GetValue("DelayedAutoStart") is 1
                => "delayed-auto",
            2 => "auto",
            3 => "demand",
            4 => "disabled",
            _ => throw new IOException("Unknown startup setting for " + name + "."),
        };
        var queried = await Native.Run(Native.SystemTool("sc.exe"), ["query", name]);
        // Captures the first "label : digit" line whose single digit is followed by whitespace. A
        // two-digit TYPE such as 10 does not match, so the STATE line's code is the one captured.
        var matched = System.Text.RegularExpressions.Regex.Match(
            queried.Output,
            @"(?m)^\s*[^:\r\n]+:\s*([1-7])\s");
        // Refuse a service that is already changing state. Re-enabling that cannot be safely
        // reconstructed, and stopping it first is not a harmless diagnostic inspection.
        if (queried.Code != 0 || matched.Groups[1].Value is not ("1" or "4"))
        {
            throw new IOException("Wait for " + name + " to finish starting or stopping, then run setup again.");
        }
        // Only the stopped (1) and running (4) state codes reach this point, so WasRunning is true
        // exactly for 4.
        return new ServiceSnapshot(
            startup,
            matched.Groups[1].Value == "4");
    }

    private static Task ConfigureStartup(string service, string startup)
        => Native.Checked(Native.SystemTool("sc.exe"), "config", service, "start=", startup);

    /// <summary>
    /// Windows will not start a disabled service. A snapshot that was running while disabled is
    /// therefore set to demand, started, and then disabled again, which reproduces both recorded
    /// facts.
    /// </summary>
    private static async Task RestoreService(string name, ServiceSnapshot snapshot)
    {
        if (snapshot.WasRunning && snapshot.Startup == "disabled")
        {
            await ConfigureStartup(name, "demand");
        }
        else
        {
            await ConfigureStartup(name, snapshot.Startup);
        }
        if (snapshot.WasRunning)
        {
            await Native.ServiceState(name, "RUNNING");
            if (snapshot.Startup == "disabled")
            {
                await ConfigureStartup(name, "disabled");
            }
        }
    }

    private static void CheckDirectories()
    {
        // Also rejects a reparse point at any of these roots or their ancestors before the first
        // journal read.
        var allowed = new[] { Install, Data, Backup(Install), Backup(Data), UpdateHelper };
        foreach (var path in allowed)
        {
            RequireOrdinaryPath(path);
        }
    }

    /// <summary>
    /// For example, C:\Agent becomes C:\Agent.setup-previous, beside the original.
    /// </summary>
    private static string Backup(string path)
    {
        return path + ".setup-previous";
    }

    /// <summary>
    /// Missing folders are not moved, and RestorePath uses the recorded flag to tell them apart
    /// from folders that were moved.
    /// </summary>
    private static void MoveAside(string path, bool exists)
    {
        RequireOrdinaryPath(path);
        RequireOrdinaryPath(Backup(path));
        if (exists)
        {
            // Keep old files outside the final location until trusted replacement succeeds.
            Directory.Move(path, Backup(path));
        }
    }

    /// <summary>
    /// If a backup exists, whatever the failed attempt left is deleted and the backup is moved
    /// back. With no backup and no original folder, the new folder is removed. With no backup but
    /// an original folder, the folder was never moved, so it is left alone.
    /// </summary>
    private static void RestorePath(string path, bool originallyPresent)
    {
        RequireOrdinaryPath(Backup(path));
        if (Directory.Exists(Backup(path)))
        {
            DeleteTree(path);
            Directory.Move(Backup(path), path);
        }
        else if (!originallyPresent)
        {
            DeleteTree(path);
        }
    }

    private static void DeleteTree(string path)
    {
        // Limits recursive deletion to exactly these four roots, so a computed path can never
        // delete anything else.
        var allowed = new[] { Install, Backup(Install), Data, Backup(Data) };
        if (!allowed.Any(known => SamePath(path, known)))
        {
            throw new IOException("The cleanup target is outside the agent installation.");
        }
        RequireOrdinaryPath(path);
        if (Directory.Exists(path))
        {
            Directory.Delete(path, true);
        }
    }

    /// <summary>
    /// Both sides are resolved to full paths and lose any trailing separator before a
    /// case-insensitive compare, so "C:\Agent\" matches "c:\agent".
    /// </summary>
    private static bool SamePath(string left, string right)
        => Path.TrimEndingDirectorySeparator(Path.GetFullPath(left))
            .Equals(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(right)),
                StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Walks from the full path up to the drive root and refuses a reparse point at any level.
    /// Components that do not exist yet are skipped, so paths about to be created still pass.
    /// </summary>
    private static void RequireOrdinaryPath(string path)
    {
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
        {
            try
            {
                if (File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))
                {
                    throw new IOException("DaldeNia setup paths must be ordinary Windows directories and files.");
                }
            }
            catch (FileNotFoundException)
            {
            }
            catch (DirectoryNotFoundException)
            {
            }
        }
    }

    /// <summary>
    /// Startup holds one of the sc.exe start= values produced by InspectService, so it can be
    /// passed back to sc.exe unchanged.
    /// </summary>
    private sealed record ServiceSnapshot(string Startup, bool WasRunning);

    /// <summary>
    /// The journal's content. A null snapshot means that service did not exist, and Restore deletes
    /// or skips it on that basis.
    /// </summary>
    private sealed record Replacement(
        ServiceSnapshot? AgentService,
        ServiceSnapshot? UpdateService,
        bool HadBinaries,
        bool HadData,
        bool RemoteEnabled,
        bool UpdatesEnabled,
        bool Enrolled = false,
        bool EnableRustDesk = false);
}
