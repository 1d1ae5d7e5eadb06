/*
 * A LocalSystem Windows service accepts signed update jobs from the agent over a named pipe,
 * verifies them against a locally installed identity, and runs scans, installs, reboots or agent
 * upgrades; the agent side probes and sends through the client class. ExecuteAsync serves one
 * connection per loop pass: it checks the peer, reads a Request, verifies and routes the job, then
 * writes an UpdateBrokerResponse. The `active` task field is shared by the upgrade and install
 * paths and gates reboots, so only one long-running operation starts at a time. Install and scan
 * jobs are journaled by job id under the data path, so a retried job returns its stored result
 * instead of running twice.
 */
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using QuadeNor.Rmm.Contracts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace QuadeNor.Rmm.Agent;

/// <summary>Privileged Windows Update executor. Devices reject unsigned or retargeted requests before any WUA/MSI action.</summary>
public sealed class UpdateBroker : BackgroundService
{
    /// <summary>
    /// Service is the name the client checks the pipe's server process against; Pipe is the pipe
    /// name both sides open.
    /// </summary>
    internal const string Service = "QuadeNorRmmUpdates", Pipe = "QuadeNor.Rmm.Updates.v1";
    /// <summary>
    /// A null Job is a probe: the broker only records the agent version and reports its
    /// capabilities.
    /// </summary>
    internal sealed record Request(SignedJob? Job, string? AgentVersion = null);

    private IConfiguration config;
    private ILogger<UpdateBroker> log;
    /// <summary>
    /// Holds the single background upgrade or install task; it is read and replaced only on the
    /// accept loop.
    /// </summary>
    private Task? active;
    /// <summary>
    /// A null Result means the job was started but its outcome was never saved.
    /// </summary>
    private sealed record Journal(DateTime Expires, UpdateJobResult? Result);

    public UpdateBroker(IConfiguration config, ILogger<UpdateBroker> logger) { this.config = config; log = logger; }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        if (!WindowsIdentity.GetCurrent().IsSystem) throw new InvalidOperationException("The update helper requires its installed Windows service account.");
        var data = Path.GetFullPath(config["Updates:DataPath"] ?? throw new InvalidOperationException("Missing update helper data path."));
        // The job public key, tenant id and device id used to verify every job come from this
        // local file, never from the request.
        var identity = JsonSerializer.Deserialize<RemoteIdentity>(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "update-identity.json")))
            ?? throw new InvalidDataException("Update helper signing identity is missing.");

        // LocalSystem owns the pipe; the exact NT SERVICE principal used by the agent may connect for I/O.
        var acl = new PipeSecurity();
        acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        // Translate throws if the agent's service account does not exist, so the service stops
        // before any pipe is opened.
        acl.AddAccessRule(new PipeAccessRule((SecurityIdentifier)new NTAccount("NT SERVICE\\QuadeNorRmmAgent").Translate(typeof(SecurityIdentifier)), PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));
        var journal = Path.Combine(data, "jobs");
        Directory.CreateDirectory(journal);
        var msi = new MsiUpdates(Path.Combine(data, "catalog"));
        var power = new RebootOperation(journal, InventoryCollector.LastBoot, RebootOperation.ScheduleWindowsRestart, TimeProvider.System);
        var upgrade = new AgentUpgrade(journal, Path.Combine(AppContext.BaseDirectory, "agent-release-publisher.pem"), log);
        // Runs once before the first connection is accepted.
        upgrade.Recover();

        while (!ct.IsCancellationRequested)
        {
            // A fresh single-instance pipe each pass; `using` disposes it when the pass ends,
            // including after `continue`.
            using var server = NamedPipeServerStreamAcl.Create(Pipe, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous, 32768, 32768, acl);
            await server.WaitForConnectionAsync(ct);
            using var io = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 4-second limit covers only the read and write, not background work started
            // during this request.
            io.CancelAfter(TimeSpan.FromSeconds(4));
            try
            {
                // An unverified peer is disconnected without any response.
                if (!BrokerPeer.VerifyAgent(server)) continue;
                var request = await BrokerWire.Read<Request>(server, io.Token, 32768);
                // Called for every request, probes included.
                upgrade.Observe(request.AgentVersion);
                UpdateJobResult? immediate = null;
                if (request.Job is not null)
                {
                    var job = JobCrypto.Verify(request.Job, identity.JobPublicKey, identity.TenantId, identity.DeviceId, DateTime.UtcNow);
                    if (job.Command == AgentUpgradeProtocol.Command && job.AgentRelease is not null && job.Update is null
                        && !job.RemoteSessionId.HasValue)
                    {
                        // A stored upgrade result is returned at once; otherwise the upgrade
                        // starts only when no other task is running, and either way the reply
                        // carries a null result the agent must ask for again.
                        if ((immediate = upgrade.Read(job.JobId)) is null && (active is null || active.IsCompleted))
                            active = Task.Run(() => upgrade.Execute(job, ct), CancellationToken.None);
                    }
                    else if (job.Command == MaintenanceCommands.Reboot && job.Update is null && !job.RemoteSessionId.HasValue)
                    {
                        // The reboot runs inline only while no upgrade or install is in progress;
                        // otherwise the reply carries no result.
                        if (active is null || active.IsCompleted) immediate = power.Run(job);
                    }
                    else if (UpdateCommands.Includes(job.Command) && (job.Command == UpdateCommands.Scan ? job.Update is null : job.Update?.IsValid() == true))
                    {
                        immediate = Handle(job, journal, msi, ct);
                    }
                    else throw new CryptographicException("Invalid signed update request.");
                }
                await BrokerWire.Write(server, new UpdateBrokerResponse(immediate, true, upgrade.Enabled), io.Token, BrokerWire.DefaultMaxBytes);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                log.LogWarning("Update helper request failed ({Type}).", ex.GetType().Name);
            }
        }
    }

    /// <summary>Starts each command at most once and returns its durable result on retry.</summary>
    private UpdateJobResult? Handle(JobPayload job, string journal, MsiUpdates msi, CancellationToken ct)
    {
        // No journal entry is written while busy, so a later retry of the same job starts it
        // normally.
        if (active is { IsCompleted: false }) return null;        // One install at a time.
        var file = Path.Combine(journal, job.JobId.ToString("N") + ".json");
        if (File.Exists(file))
        {
            var existing = JsonSerializer.Deserialize<Journal>(File.ReadAllBytes(file)) ?? throw new InvalidDataException();
            // An entry with no result means the helper stopped mid-job; it reports Interrupted
            // rather than rerunning the install.
            return existing.Result ?? new UpdateJobResult(job.Nonce, job.Command == UpdateCommands.Scan ? FailedScan() : null,
                new UpdateOutcome("Interrupted", "The update helper restarted before confirming the result. Check current update state before retrying.", null));
        }

        // Pruning runs only when a new job starts and deletes at most 32 entries older than two
        // days per call.
        foreach (var stale in new DirectoryInfo(journal).EnumerateFiles("*.json")
            .Where(static x => x.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-2)).Take(32)) stale.Delete();
        // The placeholder is saved before work starts, so a restart during an install yields
        // Interrupted instead of a second install.
        Save(file, new Journal(job.ExpiresUtc, null));
        active = Task.Run(async () => {
            try
            {
                // If Execute throws, the placeholder stays, and later retries of this job report
                // Interrupted.
                Save(file, new Journal(job.ExpiresUtc, await Execute(job, msi, ct)));
            }
            catch (Exception ex) { log.LogWarning("Could not confirm update job {JobId} ({Type}).", job.JobId, ex.GetType().Name); }
        }, CancellationToken.None);
        // Null tells the agent the job was accepted but has no result yet; resending the same job
        // returns the journaled result once saved.
        return null;
    }

    private static async Task<UpdateJobResult> Execute(JobPayload job, MsiUpdates msi, CancellationToken ct)
    {
        // An Install whose provider is "MSI" goes to the catalog installer; any other provider
        // goes to Windows Update.
        var outcome = job.Command switch
        {
            UpdateCommands.Scan => null,
            UpdateCommands.Install when job.Update!.Provider == "MSI" => await msi.Install(job.Update, job.ExpiresUtc, ct),
            UpdateCommands.Install => WindowsUpdates.Install(job.Update!, job.ExpiresUtc),
            _ => throw new CryptographicException("Unsupported update command.")
        };
        return job.Command == UpdateCommands.Scan ? Scan(job.Nonce, msi)
            : new UpdateJobResult(job.Nonce, null, outcome!);
    }

    private static UpdateJobResult Scan(string nonce, MsiUpdates msi)
    {
        // Both sources start pessimistic or empty and are filled only by successful scans.
        var sourceState = "Available"; var msiState = "Unavailable"; UpdateItem[] updates = []; UpdateItem[] software = [];
        var truncated = false;
        int? code = null;
        // A COM failure marks Windows Update unavailable and keeps its HResult as the reported
        // code.
        try { (updates, truncated) = WindowsUpdates.Scan(); } catch (COMException ex) { sourceState = "Unavailable"; code = ex.HResult; }
        // A listed MSI failure leaves msiState "Unavailable" and sets the code only if Windows
        // Update did not already set one.
        try { (software, msiState) = msi.Scan(); } catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException) { code ??= ex.HResult; }
        // For example, Windows Update succeeding while MSI stays "Unavailable" gives ScanFailed,
        // with whatever items were found still returned.
        var status = sourceState == "Available" && msiState != "Unavailable" ? "Scanned" : "ScanFailed";
        return new UpdateJobResult(nonce, new UpdateScan(DateTimeOffset.UtcNow, sourceState, msiState, WindowsUpdates.RestartPending(), [.. updates, .. software], truncated),
            new UpdateOutcome(status, status == "Scanned" ? "Update check complete." : "One or more update sources could not be checked.", code));
    }

    /// <summary>
    /// Restart state is reported as null because nothing was checked.
    /// </summary>
    private static UpdateScan FailedScan() => new(DateTimeOffset.UtcNow, "Unavailable", "Unavailable", null, [], false);

    private static void Save(string file, Journal record)
    {
        // Writing a temporary file, flushing it to disk, then replacing the target means a reader
        // sees either the old or the new complete record.
        using (var output = new FileStream(file + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(output, record);
            output.Flush(true);
        }
        File.Move(file + ".tmp", file, true);
    }
}

/// <summary>Agent-side connector: verifies the installed helper before any request crosses the pipe.</summary>
public sealed class UpdateBrokerClient(IConfiguration config)
{
    public bool Available { get; private set; }
    public bool SupportsRestart { get; private set; }
    public bool SupportsAgentUpgrade { get; private set; }

    public async Task Probe(CancellationToken ct)
    {
        // When disabled, the pipe is never contacted and all flags stay false.
        if (!config.GetValue("Updates:Enabled", false)) return;
        try { var response = await Send(null, ct); SupportsRestart = response.SupportsRestart; SupportsAgentUpgrade = response.SupportsAgentUpgrade; Available = true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or TimeoutException or OperationCanceledException && !ct.IsCancellationRequested)
        { Available = false; SupportsRestart = false; SupportsAgentUpgrade = false; }
    }

    public async Task<UpdateBrokerResponse> Send(SignedJob? job, CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One 5-second deadline covers connect, verification, write and read; connecting alone is
        // also capped at 2000 ms.
        deadline.CancelAfter(TimeSpan.FromSeconds(5));
        // Identification level lets the helper identify the agent but not impersonate it.
        using var pipe = new NamedPipeClientStream(".", UpdateBroker.Pipe, PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
        await pipe.ConnectAsync(2000, deadline.Token);
        // The server is verified before the signed job is written to the pipe.
        BrokerPeer.Verify(pipe, UpdateBroker.Service);
        await BrokerWire.Write(pipe, new UpdateBroker.Request(job, InventoryCollector.Version), deadline.Token, 32768);
        return await BrokerWire.Read<UpdateBrokerResponse>(pipe, deadline.Token, BrokerWire.DefaultMaxBytes);
    }
}
