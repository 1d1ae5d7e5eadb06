/*
 * Runs a LocalSystem Windows service that answers one request per named-pipe connection and drives
 * a RemoteSessionEngine over RustDesk, with a matching client the agent uses to send signed jobs
 * or status-only requests. Engine state is loaded from and saved to a DPAPI-protected file. A
 * maintenance loop ticks the engine every 5 seconds and, at most once per 5 minutes, installs,
 * repairs or updates RustDesk. Pipe requests and maintenance passes take the same semaphore, so
 * only one touches the engine at a time. Requests are refused until the first maintenance tick has
 * succeeded.
 */
using System.IO;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using QuadeNor.Rmm.Contracts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace QuadeNor.Rmm.Agent;

/// <summary>
/// System-owned RustDesk helper.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RemoteBroker(IConfiguration config, ILogger<RemoteBroker> logger)
    : BackgroundService
{
    /// <summary>
    /// Single-slot lock shared by pipe requests and maintenance passes, so engine calls and state
    /// saves never overlap.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1);
    /// <summary>
    /// Set only after a maintenance Tick with the startup flag succeeds. If that Tick throws, it
    /// stays false and each pipe request fails until a later pass succeeds.
    /// </summary>
    private bool recovered;

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // The service refuses to start under any identity other than LocalSystem.
        if (!WindowsIdentity.GetCurrent().IsSystem)
            throw new InvalidOperationException("Remote helper must run as its installed LocalSystem service.");
        var dir = config["RustDesk:DataPath"]
            ?? throw new InvalidOperationException("Missing helper policy.");
        var statePath = Path.Combine(dir, "remote-state.protected");
        Directory.CreateDirectory(dir);
        // DPAPI CurrentUser scope here is the SYSTEM account. A missing file starts from an empty
        // state.
        var state = File.Exists(statePath)
            ? JsonSerializer.Deserialize<RemoteLocalState>(ProtectedData.Unprotect(
                File.ReadAllBytes(statePath), null, DataProtectionScope.CurrentUser))!
            : new RemoteLocalState();
        var provider = new RustDeskProvider(config);
        // The save callback writes to a .tmp sibling and then moves it over the real file with
        // overwrite, so an interrupted write leaves the previous state file in place.
        var engine = new RemoteSessionEngine(provider, state, () =>
        {
            File.WriteAllBytes(statePath + ".tmp", ProtectedData.Protect(
                JsonSerializer.SerializeToUtf8Bytes(state), null, DataProtectionScope.CurrentUser));
            File.Move(statePath + ".tmp", statePath, true);
        }, TimeProvider.System);
        // Maintenance starts before the first connection is accepted, and the finally block awaits
        // it, so shutdown waits for the loop to end.
        var maintenance = Maintain(engine, provider, ct);
        try
        {
        while (!ct.IsCancellationRequested)
        {
            // The ACL is rebuilt per connection. SYSTEM and Administrators get full control;
            // LocalService gets read/write only.
            var security = new PipeSecurity();
            foreach (var sid in new[] {
                WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
                security.AddAccessRule(new PipeAccessRule(
                    new SecurityIdentifier(sid, null), PipeAccessRights.FullControl,
                    System.Security.AccessControl.AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null),
                PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));
            // With a maximum of one instance and disposal at the end of each iteration, only one
            // client is served at a time.
            using var pipe = NamedPipeServerStreamAcl.Create("QuadeNor.Rmm.Remote.v1",
                PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
                32768, 32768, security);
            await pipe.WaitForConnectionAsync(ct);
            // Each request gets a 4-minute budget, which is also cancelled when the service stops.
            // The client uses the same 4 minutes.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(TimeSpan.FromMinutes(4));
            try
            {
                // The request must arrive within 3 seconds of connecting, so an idle client cannot
                // hold the only pipe instance for the full 4 minutes.
                using var readDeadline = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token);
                readDeadline.CancelAfter(TimeSpan.FromSeconds(3));
                var request = await BrokerWire.Read<RemoteBrokerRequest>(
                    pipe, readDeadline.Token);
                await gate.WaitAsync(deadline.Token);
                try
                {
                    if (!recovered) throw new IOException("Remote helper startup recovery is pending.");
                    // Requests tick with the startup flag false; only maintenance passes true.
                    await engine.Tick(false, deadline.Token);
                    // A restarted agent causes any active session to be revoked before the job
                    // runs.
                    if (request.AgentRestarted && engine.State.ActiveId is not null)
                        await engine.Revoke(deadline.Token);
                    RemoteJobResult? result = null;
                    if (request.Job is { } signed)
                    {
                        // The identity file is read for each signed job, so changes to the key,
                        // tenant or device take effect on the next request.
                        var identity = JsonSerializer.Deserialize<RemoteIdentity>(
                            await File.ReadAllTextAsync(Path.Combine(
                                config["Agent:DataPath"]!, "remote-identity.json"), deadline.Token))
                            ?? throw new InvalidDataException();
                        // The job is checked against the public key, tenant, device and current
                        // UTC time. A command outside RemoteCommands.All is then rejected as a
                        // cryptographic failure.
                        var payload = JobCrypto.Verify(signed, identity.JobPublicKey,
                            identity.TenantId, identity.DeviceId, DateTime.UtcNow);
                        if (!RemoteCommands.All.Contains(payload.Command))
                            throw new CryptographicException();
                        result = await engine.Execute(payload, identity.JobPublicKey, deadline.Token);
                    }
                    RemoteSupportStatus status;
                    // If Status fails, FailureStatus supplies a value, so a response is still
                    // written together with any job result.
                    try { status = await engine.Status(deadline.Token); }
                    catch { status = engine.FailureStatus(); }
                    await BrokerWire.Write(pipe, new RemoteBrokerResponse(status, result), deadline.Token);
                }
                finally { gate.Release(); }
            }
            catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                logger.LogWarning("Remote helper request failed ({Type}).", e.GetType().Name);
            }
        }
        }
        finally { await maintenance; }
    }

    /// <summary>
    /// Signed jobs remain the only first-connection path. Maintenance may cancel
    /// any unfinished RMM-initiated session and recover bounded local lifecycle
    /// faults, but a throw cannot end the helper while RMM continues.
    /// </summary>
    private async Task Maintain(
        RemoteSessionEngine engine, RustDeskProvider provider, CancellationToken ct)
    {
        // Stays true until a Tick succeeds, so a failed startup recovery is retried with the flag
        // on the next pass.
        var startupPending = true;
        // MinValue lets the first eligible pass check RustDesk immediately.
        var repairNotBefore = DateTime.MinValue;
        // The do-while runs one pass at once and then one per 5-second tick, until cancellation
        // ends the wait.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
        do
        {
            await gate.WaitAsync(ct);
            try
            {
                await engine.Tick(startupPending, ct);
                startupPending = false;
                recovered = true;
                // Checks run only when the device is managed and no session is active. The
                // throttle is moved before calling the provider, so a throwing check still waits:
                // a pass at 10:00 sets 10:05, and passes at 10:00:05 through 10:04:55 skip.
                if (!engine.State.Unmanaged && engine.State.ActiveId is null && DateTime.UtcNow >= repairNotBefore)
                {
                    repairNotBefore = DateTime.UtcNow.AddMinutes(5);
                    var current = await provider.Status(ct);
                    // Install takes priority over repair, and repair over update, so at most one
                    // action runs per pass. Each action is followed by Revoke.
                    if (!current.Installed && config.GetValue<bool>("RustDesk:AutoInstall"))
                    {
                        await provider.Manage("rustdesk.install", ct);
                        await engine.Revoke(ct);
                    }
                    else if (current.Installed
                        && (!current.ServiceRunning || !current.ConfigurationMatches)
                        && config.GetValue<bool>("RustDesk:AutoRepair"))
                    {
                        await provider.Manage("rustdesk.repair", ct);
                        await engine.Revoke(ct);
                    }
                    else if (current.Installed
                        && RustDeskVersion.TryParse(current.Version, out var installedVersion)
                        && RustDeskVersion.TryParse(config["RustDesk:ApprovedVersion"] ?? RustDeskProvider.ApprovedVersion, out var approvedVersion)
                        && installedVersion < approvedVersion
                        && config.GetValue<bool>("RustDesk:AutoUpdate"))
                    {
                        await provider.Manage("rustdesk.update", ct);
                        await engine.Revoke(ct);
                    }
                }
            }
            catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                logger.LogWarning(
                    "RustDesk maintenance failed ({Type}); rotation will retry.", e.GetType().Name);
            }
            finally { gate.Release(); }
        }
        while (await timer.WaitForNextTickAsync(ct));
    }
}

/// <summary>
/// Opens a new pipe connection for each call.
/// </summary>
public sealed class RemoteBrokerClient(IConfiguration config)
{
    public bool Enabled => config.GetValue<bool>("RustDesk:Enabled");

    public async Task<RemoteBrokerResponse> Send(
        SignedJob? signed, CancellationToken ct, bool agentRestarted = false)
    {
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(TimeSpan.FromMinutes(4));
            using var pipe = new NamedPipeClientStream(".", "QuadeNor.Rmm.Remote.v1",
                PipeDirection.InOut, PipeOptions.Asynchronous);
            // Waits at most 2000 ms to connect. The BrokerPeer check runs before the request is
            // written.
            await pipe.ConnectAsync(2000, deadline.Token);
            BrokerPeer.Verify(pipe, "QuadeNorRmmRemote");
            await BrokerWire.Write(pipe, new RemoteBrokerRequest(signed, agentRestarted), deadline.Token);
            return await BrokerWire.Read<RemoteBrokerResponse>(pipe, deadline.Token);
        }
        catch (Exception e) when (e is InvalidOperationException or UnauthorizedAccessException
            or System.ComponentModel.Win32Exception)
        {
            throw new IOException("Remote helper is unavailable or failed peer verification.");
        }
    }

    public async Task<RemoteSupportStatus> Status(CancellationToken ct)
    {
        // When disabled, returns NotEnabled without contacting the pipe.
        if (!Enabled) return new(false, "RustDesk", "NotEnabled", null, null,
            "rustdesk.remote-host.example", DateTime.UtcNow, false, false, false, null,
            "Enable the Windows remote-support helper to manage RustDesk.", null);
        // A null job makes a status-only request.
        try { return (await Send(null, ct)).Status; }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return new(true, "RustDesk", "HelperUnavailable", null, null,
                "rustdesk.remote-host.example", DateTime.UtcNow, false, false, false, null,
                "The remote-support helper is unavailable. Check QuadeNorRmmRemote service.", null);
        }
    }
}

/// <summary>
/// Broker state serialized into the protected file after engine changes.
/// </summary>
public sealed class RemoteLocalState
{
    public Guid? ActiveId { get; set; }
    public DateTime ExpiresUtc { get; set; }
    /// <summary>True after a local override until an RMM session re-enables management.</summary>
    public bool Unmanaged { get; set; }
    /// <summary>
    /// Saved job results keyed by Guid, each carrying its own expiry.
    /// </summary>
    public Dictionary<Guid, RemoteSavedResult> Results { get; set; } = [];
}
public record RemoteSavedResult(
    DateTime ExpiresUtc, RemoteJobResult Result);
