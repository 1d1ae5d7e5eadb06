using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace QuadeNor.Rmm.Desktop;

/// <summary>The Windows calls of the setup program: elevation, system tools, services, folder ACLs and package files.</summary>
internal static class Native
{
    /// <summary>
    /// Output is standard output followed by standard error.
    /// </summary>
    internal sealed record RunResult(int Code, string Output);

    public static void RequireAdmin()
    {
        using var identity = WindowsIdentity.GetCurrent();
        if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
            throw new UnauthorizedAccessException("Run setup as an administrator.");
    }

    public static string SystemTool(string name) => Path.Combine(Environment.SystemDirectory, name);

    /// <summary>Runs a tool with an argument vector and answers its exit code and its standard output and error.</summary>
    public static async Task<RunResult> Run(string tool, string[] arguments, string? input = null, string? workingDirectory = null, int timeoutSeconds = 120)
    {
        var start = new ProcessStartInfo(tool)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            RedirectStandardInput = input is not null, WorkingDirectory = workingDirectory ?? Environment.SystemDirectory
        };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new IOException(Path.GetFileName(tool) + " did not start.");
        if (input is not null) { await process.StandardInput.WriteAsync(input); process.StandardInput.Close(); }
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
        // Both streams are read while waiting, so a full pipe cannot stall the child before it
        // exits.
        var output = process.StandardOutput.ReadToEndAsync(timeout.Token);
        var errors = process.StandardError.ReadToEndAsync(timeout.Token);
        try { await process.WaitForExitAsync(timeout.Token); }
        catch (OperationCanceledException)
        {
            process.Kill(true);
            throw new TimeoutException(Path.GetFileName(tool) + " did not finish in time.");
        }
        return new RunResult(process.ExitCode, (await output) + (await errors));
    }

    /// <summary>Runs a tool and throws when it exits with a failure.</summary>
    public static async Task Checked(string tool, params string[] arguments)
    {
        var result = await Run(tool, arguments);
        // The message names the tool, its first argument, the exit code and the output, for
        // example "sc.exe config failed (...)".
        if (result.Code != 0)
            throw new InvalidOperationException($"{Path.GetFileName(tool)} {arguments.FirstOrDefault()} failed ({result.Code}): {result.Output.Trim()}");
    }

    public static async Task<bool> ServiceExists(string name)
    {
        var result = await Run(SystemTool("sc.exe"), ["query", name]);
        // Any other code throws, so a query failure such as missing rights is not mistaken for
        // absence.
        return result.Code switch
        {
            0 => true,
            1060 => false, // ERROR_SERVICE_DOES_NOT_EXIST
            _ => throw new InvalidOperationException($"Windows could not query service {name} ({result.Code}).")
        };
    }

    /// <summary>Starts or stops a service with sc.exe and waits until it is RUNNING or STOPPED.</summary>
    public static async Task ServiceState(string name, string state)
    {
        // sc.exe state codes: 1 stopped, 4 running, 7 paused; read by number as AgentReplacement does.
        var wanted = state switch { "RUNNING" => "4", "STOPPED" => "1", _ => throw new ArgumentException("Unsupported service state " + state + ".") };
        // The start or stop request is sent at most once; later passes only poll. 120 passes at
        // 500 ms give about a minute plus query time.
        var requested = false;
        for (var attempt = 0; attempt < 120; attempt++)
        {
            var query = await Run(SystemTool("sc.exe"), ["query", name]);
            var current = Regex.Match(query.Output, @"(?m)^\s*[^:\r\n]+:\s*([1-7])\s").Groups[1].Value;
            if (query.Code != 0 || current.Length == 0) throw new InvalidOperationException($"Windows could not query service {name} ({query.Code}).");
            if (current == wanted) return;
            // Start is requested only from stopped. Stop is requested from running or paused.
            // Pending states are left to settle.
            if (!requested && (wanted == "4" ? current == "1" : current is "4" or "7"))
            {
                await Checked(SystemTool("sc.exe"), wanted == "4" ? "start" : "stop", name);
                requested = true;
            }
            await Task.Delay(500);
        }
        throw new TimeoutException($"Service {name} did not reach {state}.");
    }

    /// <summary>
    /// Replaces the folder's access list: full control for SYSTEM and Administrators, and modify for
    /// LocalService, the agent's account, where the agent writes into the folder.
    /// </summary>
    public static Task Protect(string path, bool agentWrites)
    {
        // Rules apply to the folder, its subfolders and its files.
        const InheritanceFlags inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        var security = new DirectorySecurity();
        // Inheritance from the parent is blocked and inherited rules are not copied, so only the
        // rules added below apply.
        security.SetAccessRuleProtection(true, false);
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                inherit, PropagationFlags.None, AccessControlType.Allow));
        if (agentWrites)
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null),
                FileSystemRights.Modify, inherit, PropagationFlags.None, AccessControlType.Allow));
        new DirectoryInfo(path).SetAccessControl(security);
        // The work is synchronous; the Task only fits awaiting callers.
        return Task.CompletedTask;
    }

    /// <summary>Copies a package folder over another, replacing files; keepSettings leaves the destination's own appsettings*.json.</summary>
    public static void CopyPackage(string source, string destination, bool keepSettings)
    {
        source = Path.GetFullPath(source);
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(source, file);
            var target = Path.Combine(destination, relative);
            // Only top-level files matching appsettings*.json that already exist are kept. A
            // settings file in a subfolder, or one new to the destination, is copied.
            if (keepSettings && relative == Path.GetFileName(relative)
                && Regex.IsMatch(relative, @"^appsettings.*\.json$", RegexOptions.IgnoreCase) && File.Exists(target)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
        }
    }

    /// <summary>Writes indented JSON whole beside the target, then moves it into place.</summary>
    public static void WriteJson<T>(string path, T value)
    {
        // The .tmp file sits beside the target, so the move stays on one volume and overwrites any
        // existing file. An interrupted write leaves the old file and a stray .tmp.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(path + ".tmp", path, true);
    }
}
