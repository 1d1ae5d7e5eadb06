/*
 * Runs the agent's background loop: about once a minute it enrolls while the saved state has no
 * identity, then sets the bearer credential, tells the remote helper once that the agent
 * restarted, and runs a round. A round probes the update helper, sends presence and inventory,
 * fetches signed jobs, verifies each one and posts each answer. Remote-support, update, reboot and
 * upgrade jobs go to helpers. Other jobs run here, and their results are kept in state.Completed
 * so a repeated job answers from that record. refusedToken and restartAnnounced live only in
 * memory and carry over from one loop to the next.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using QuadeNor.Rmm.Contracts;

namespace QuadeNor.Rmm.Agent;

/// <summary>Enrollment, the reporting round and the signed jobs (README.md, "The server API").</summary>
public partial class AgentWorker
{
    /// <summary>
    /// Upper bound on the diagnostic text returned to the server; Diagnose reads one character more
    /// than this so it can tell that output was cut.
    /// </summary>
    private const int MaxDiagnosticChars = 16 * 1024;

    /// <summary>The fixed, read-only PowerShell view of each diagnostic command.</summary>
    private static readonly Dictionary<string, string> Diagnostics = new()
    {
        [MaintenanceCommands.System] = "Get-CimInstance Win32_OperatingSystem | Format-List Caption,Version,BuildNumber,LastBootUpTime,TotalVisibleMemorySize,FreePhysicalMemory | Out-String -Width 200",
        [MaintenanceCommands.Services] = "Get-Service | Sort-Object Status,Name | Format-Table -AutoSize Status,StartType,Name,DisplayName | Out-String -Width 200",
        [MaintenanceCommands.Processes] = "Get-Process | Sort-Object WorkingSet64 -Descending | Select-Object -First 60 | Format-Table -AutoSize Id,ProcessName,SessionId,CPU,WorkingSet64 | Out-String -Width 200",
        [MaintenanceCommands.Volumes] = "Get-Volume | Sort-Object DriveLetter | Format-Table -AutoSize DriveLetter,FileSystemLabel,FileSystem,HealthStatus,SizeRemaining,Size | Out-String -Width 200",
    };

    /// <summary>
    /// The token the server answered 401 or 403 to; held only in memory, so a new agent process
    /// sends the same file content once more.
    /// </summary>
    private string? refusedToken;
    /// <summary>
    /// Set only after the remote helper took the restart notice, so a failed notice is tried again
    /// on the next loop.
    /// </summary>
    private bool restartAnnounced;

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        var client = clients.CreateClient("server");
        var state = store.Load();
        while (!ct.IsCancellationRequested)
        {
            // Any failure in enrollment or the round is logged and retried after the delay; the
            // filter lets cancellation rethrow only when the service itself is stopping, while an
            // HttpClient timeout, which arrives as a cancellation with ct not cancelled, is logged
            // like any other failure.
            try
            {
                if (state.Identity is null) await Enroll(client, state, ct);
                if (state.Identity is { } identity)
                {
                    telemetry.Enrolled(identity);
                    // Set on each pass because enrollment may have produced the identity during
                    // this very pass, and the same client is reused across passes.
                    client.DefaultRequestHeaders.Authorization = new("Bearer", identity.Credential);
                    await AnnounceRestart(ct);
                    await Round(client, state, identity, ct);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                logger.LogWarning("Agent round failed ({Type}); retrying in a minute.", ex.GetType().Name);
            }
            // With Agent:Once the service stops after a single pass, whether that pass succeeded
            // or failed.
            if (config.GetValue<bool>("Agent:Once")) { lifetime.StopApplication(); return; }
            await Task.Delay(TimeSpan.FromSeconds(60), ct);
        }
    }

    /// <summary>Exchanges the one-time token that the setup program wrote for the device identity, then retires the token.</summary>
    private async Task Enroll(HttpClient client, AgentState state, CancellationToken ct)
    {
        var tokenPath = config["Agent:EnrollmentTokenPath"] ?? Path.Combine(store.DataDirectory, "enrollment.token");
        // Without a token file nothing happens; the state keeps no identity, so ExecuteAsync skips
        // the round and looks again on the next pass.
        if (!File.Exists(tokenPath)) { logger.LogInformation("Waiting for an enrollment token at {Path}.", tokenPath); return; }
        var token = (await File.ReadAllTextAsync(tokenPath, ct)).Trim();
        // The refused token is not sent again until the file holds different text.
        if (token == refusedToken) return;
        using var response = await client.PostAsJsonAsync("/agent/v1/enroll", new EnrollRequest(token, Environment.MachineName), ct);
        // Only 401 and 403 retire the token; any other error status throws just below and the same
        // token is tried on the next pass.
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
        {
            refusedToken = token;
            logger.LogError("The server refused the enrollment token. It is not sent again; supply a fresh token.");
            return;
        }
        response.EnsureSuccessStatusCode();
        state.Identity = await response.Content.ReadFromJsonAsync<EnrollResponse>(ct)
            ?? throw new InvalidDataException("The enrollment answer was empty.");
        // The identity is saved before the token file is deleted, so if deletion fails the device
        // is still enrolled and Enroll is not entered again.
        store.Save(state);
        File.Delete(tokenPath);
        logger.LogInformation("Enrolled as device {DeviceId}.", state.Identity.DeviceId);
    }

    /// <summary>Tells the remote helper once that the agent restarted, so that it revokes a session that outlived the agent.</summary>
    private async Task AnnounceRestart(CancellationToken ct)
    {
        if (restartAnnounced || !remote.Enabled) return;
        // The flag is set only once Send returns; helper failures are logged here, and anything
        // else propagates to the loop's handler.
        try { await remote.Send(null, ct, agentRestarted: true); restartAnnounced = true; }
        catch (Exception ex) when (HelperFailure(ex, ct))
        {
            logger.LogWarning("The remote helper could not be told of the agent restart ({Type}).", ex.GetType().Name);
        }
    }

    private async Task Round(HttpClient client, AgentState state, EnrollResponse identity, CancellationToken ct)
    {
        // Presence and inventory go up before jobs are fetched, so a refresh or inspect job
        // reports a second time within the same round.
        await updates.Probe(ct);
        await SendPresence(client, ct);
        await Report(client, ct);
        // A null JSON body counts as no jobs.
        var jobs = await client.GetFromJsonAsync<SignedJob[]>("/agent/v1/jobs", ct) ?? [];
        foreach (var signed in jobs)
        {
            JobPayload job;
            // Verification takes the identity's job key, tenant and device and the current UTC
            // time; a job that fails it is counted and skipped, and no result is posted for it.
            try { job = JobCrypto.Verify(signed, identity.JobPublicKey, identity.TenantId, identity.DeviceId, DateTime.UtcNow); }
            catch (Exception ex) when (ex is CryptographicException or FormatException or JsonException or ArgumentException)
            {
                telemetry.RejectedSignature();
                logger.LogWarning("A job failed signature or scope verification and was discarded ({Type}).", ex.GetType().Name);
                continue;
            }
            var result = await Execute(client, state, signed, job, ct);
            // A null answer means a helper is still working on the job, so nothing is posted for
            // it in this round.
            if (result is null) continue;
            using var response = await client.PostAsJsonAsync($"/agent/v1/jobs/{job.JobId:D}/result", result, ct);
            // A failed post throws, ending the round and leaving later jobs for the next round; a
            // local job's result is already stored, so running it again returns the same answer.
            response.EnsureSuccessStatusCode();
        }
    }

    /// <summary>Runs one verified job and answers its result, or null when a helper is still working on it.</summary>
    private async Task<object?> Execute(HttpClient client, AgentState state, SignedJob signed, JobPayload job, CancellationToken ct)
    {
        // Helper jobs are routed before the state.Completed lookup, so repeats of them are not
        // answered from this agent's record.
        if (RemoteCommands.All.Contains(job.Command))
        {
            if (!remote.Enabled) return new JobResultRequest(job.Nonce, false, "Remote support is not enabled on this device.");
            try { return (await remote.Send(signed, ct)).Result; }
            catch (Exception ex) when (HelperFailure(ex, ct))
            { return new JobResultRequest(job.Nonce, false, "The remote-support helper is not reachable."); }
        }
        if (UpdateCommands.Includes(job.Command) || job.Command is MaintenanceCommands.Reboot or AgentUpgradeProtocol.Command)
        {
            if (!updates.Available) return new JobResultRequest(job.Nonce, false, "The update helper is not enabled or not reachable.");
            try { return (await updates.Send(signed, ct)).Result; }
            catch (Exception ex) when (HelperFailure(ex, ct))
            { return new JobResultRequest(job.Nonce, false, "The update helper is not reachable."); }
        }
        // A local job already run returns its stored result without running again.
        if (state.Completed.TryGetValue(job.JobId, out var completed)) return completed.Result;
        JobResultRequest result;
        if (job.Command == Commands.Refresh)
        {
            await Report(client, ct);
            result = new(job.Nonce, true, "Inventory reported.");
        }
        else if (job.Command == Commands.Inspect)
        {
            await Report(client, ct, inspection.Capture());
            result = new(job.Nonce, true, "Inventory and inspection reported.");
        }
        else if (MaintenanceCommands.IsDiagnostic(job.Command)) result = await Diagnose(job, ct);
        else result = new(job.Nonce, false, "This agent does not run " + job.Command + ".");
        // Both refusals and successes are recorded with the job's expiry and saved before the
        // answer leaves.
        state.Completed[job.JobId] = new(job.ExpiresUtc, result);
        store.Save(state);
        return result;
    }

    /// <summary>Runs the command's fixed read-only PowerShell view, bounded in time and in output.</summary>
    private async Task<JobResultRequest> Diagnose(JobPayload job, CancellationToken ct)
    {
        // Windows PowerShell is started from the system directory by its full path, not looked up
        // on PATH.
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"))
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
        // The script text comes only from the fixed Diagnostics table, looked up by the job's
        // command.
        foreach (var argument in new[] { "-NoLogo", "-NoProfile", "-NonInteractive", "-Command", Diagnostics[job.Command] })
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new IOException("PowerShell did not start.");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One 60-second budget covers both reading the output and waiting for exit.
        timeout.CancelAfter(TimeSpan.FromSeconds(60));
        // Example: with a cap of 16384 the buffer holds 16385; once it fills, reading stops, the
        // process is killed in finally, and the answer is the first 16384 characters plus a
        // truncation note, marked successful.
        var output = new char[MaxDiagnosticChars + 1];
        var length = 0;
        try
        {
            int read;
            while (length < output.Length && (read = await process.StandardOutput.ReadAsync(output.AsMemory(length), timeout.Token)) > 0)
                length += read;
            // The exit wait only happens when output ended before the buffer filled.
            if (length < output.Length) await process.WaitForExitAsync(timeout.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new(job.Nonce, false, "The diagnostic command did not finish within 60 seconds.");
        }
        finally { if (!process.HasExited) process.Kill(true); }
        if (length > MaxDiagnosticChars) return new(job.Nonce, true, new string(output, 0, MaxDiagnosticChars) + "\n[output truncated]");
        // Success follows PowerShell's exit code, and the full captured text is returned.
        return new(job.Nonce, process.ExitCode == 0, new string(output, 0, length));
    }

    /// <summary>
    /// Decides which exceptions mean a helper is unreachable; a cancellation counts as such only
    /// when the agent itself is not stopping, for example a helper timeout.
    /// </summary>
    private static bool HelperFailure(Exception ex, CancellationToken ct) =>
        ex is IOException or TimeoutException or UnauthorizedAccessException or InvalidDataException or JsonException
            or System.ComponentModel.Win32Exception
        || ex is OperationCanceledException && !ct.IsCancellationRequested;
}
