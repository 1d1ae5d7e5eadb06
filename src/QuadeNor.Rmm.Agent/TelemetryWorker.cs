/*
 * Runs the agent's telemetry as two concurrent loops that start work once an endpoint exists.
 * Sample enqueues a batch into the endpoint's outbox each cycle, always with a metrics observation
 * and with a hardware inventory when one is due. Deliver posts the oldest queued batch and
 * acknowledges, rejects or releases it according to the response. Enrolled publishes the endpoint,
 * a device identity paired with its own outbox, and both loops poll once a second until it exists.
 * Other threads update volatile or interlocked fields (helper status, the supported flag, the
 * rejected-signature count) that Sample and Presence read.
 */
using System.Net.Http.Json;
using System.Text.Json;
using QuadeNor.Rmm.Contracts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace QuadeNor.Rmm.Agent;

public sealed class TelemetryWorker : BackgroundService
{
    readonly IHttpClientFactory clients;
    readonly InventoryCollector inventory;
    readonly WindowsMetricCollector metrics;
    readonly RemoteBrokerClient remote;
    readonly UpdateBrokerClient updates;
    readonly IConfiguration config;
    readonly AgentStateStore store;
    readonly ILogger<TelemetryWorker> logger;
    readonly int sampleSeconds;
    readonly int inventoryMinutes;
    /// <summary>
    /// Identifies this process run; every observation carries it with a sequence number that
    /// increments per observation.
    /// </summary>
    readonly Guid session = Guid.NewGuid();
    readonly bool once;
    Endpoint? endpoint;
    RemoteSupportStatus? observedHelper;
    /// <summary>
    /// Stored as 0 or 1 so the flag can be read and written with Volatile.
    /// </summary>
    int supported;
    long sequence;
    long invalidSignatures;

    public TelemetryWorker(IHttpClientFactory clients, InventoryCollector inventory, WindowsMetricCollector metrics, RemoteBrokerClient remote,
        UpdateBrokerClient updates, IConfiguration config, AgentStateStore store, ILogger<TelemetryWorker> logger)
    {
        (this.clients, this.inventory, this.metrics, this.remote, this.updates, this.config, this.store, this.logger) =
            (clients, inventory, metrics, remote, updates, config, store, logger);
        // Out-of-range settings are clamped, not rejected: a SampleSeconds of 5 becomes 15, an
        // InventoryMinutes of 2000 becomes 1440.
        sampleSeconds = Math.Clamp(config.GetValue("Telemetry:SampleSeconds", 60), 15, 900);
        inventoryMinutes = Math.Clamp(config.GetValue("Telemetry:InventoryMinutes", 30), 5, 1440);
        once = config.GetValue<bool>("Agent:Once");
    }

    public bool IsSupported => Volatile.Read(ref supported) == 1;
    public void SetSupported(bool value) => Volatile.Write(ref supported, value ? 1 : 0);
    public void ObserveHelper(RemoteSupportStatus helper) => Volatile.Write(ref observedHelper, helper);
    public void RejectedSignature() => Interlocked.Increment(ref invalidSignatures);

    public void Enrolled(EnrollResponse identity)
    {
        // Re-enrolling the same device keeps the existing outbox and its in-flight state.
        if (endpoint?.Identity.DeviceId == identity.DeviceId) return;
        var path = Path.Combine(store.DataDirectory, "telemetry", identity.DeviceId.ToString("N"));
        // Megabytes are clamped to 1..512 and converted with long arithmetic; the default 100
        // gives 104,857,600 bytes.
        var bytes = Math.Clamp(config.GetValue("Telemetry:SpoolMegabytes", 100), 1, 512) * 1024L * 1024;
        var age = TimeSpan.FromHours(Math.Clamp(config.GetValue("Telemetry:SpoolHours", 72), 1, 168));
        // Identity and outbox are published in one record, so the loops never see one without the
        // other.
        Volatile.Write(ref endpoint, new(identity, new(path, bytes, age, 10_000, TimeProvider.System)));
    }

    public PresenceRequest Presence(RemoteSupportStatus helper)
    {
        ObserveHelper(helper);
        var rejected = Interlocked.Read(ref invalidSignatures);
        // Before enrollment the queue reads as zero, but the rejected-signature count is still
        // reported.
        var queue = Volatile.Read(ref endpoint)?.Outbox.Status(rejected, sampleSeconds) ??
            new TelemetryQueueStatus(0, 0, 0, 0, 0, rejected, sampleSeconds);
        return new(TelemetryProtocol.Version, InventoryCollector.Version, Capabilities(), helper, queue, session);
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        if (once) return;
        // Cancellation is swallowed only when it comes from shutdown.
        try { await Task.WhenAll(Sample(ct), Deliver(ct)); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }

    async Task Sample(CancellationToken ct)
    {
        long? lastInventory = null;
        while (!ct.IsCancellationRequested) {
            var active = Volatile.Read(ref endpoint);
            if (active is null) {
                await Task.Delay(1000, ct);
                continue;
            }
            var now = DateTimeOffset.UtcNow;
            var items = new List<TelemetryObservation>(2);
            var helper = Volatile.Read(ref observedHelper);
            // A helper status counts only if it was checked within the last three minutes;
            // otherwise null is passed, or NotEnabled when remote support is off.
            var helperStatus = !remote.Enabled ? "NotEnabled" : helper is not null &&
                helper.CheckedUtc >= now.UtcDateTime.AddMinutes(-3) ? helper.Status : null;
            items.Add(new(Guid.NewGuid(), session, ++sequence, now, metrics.Capture(helperStatus), null));
            var currentTimestamp = TimeProvider.System.GetTimestamp();
            if (lastInventory is null || TimeProvider.System.GetElapsedTime(lastInventory.Value, currentTimestamp) >= TimeSpan.FromMinutes(inventoryMinutes)) {
                try {
                    var snapshot = inventory.Capture() with { Capabilities = Capabilities() };
                    items.Add(new(Guid.NewGuid(), session, ++sequence, DateTimeOffset.UtcNow, null, snapshot));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Net.NetworkInformation.NetworkInformationException or
                    System.Management.ManagementException or System.Runtime.InteropServices.COMException or System.Security.SecurityException) {
                    logger.LogWarning("Periodic hardware inventory was unavailable ({Type}).", ex.GetType().Name);
                }
            }
            if (active.Outbox.Enqueue(new(TelemetryProtocol.Version, Guid.NewGuid(), items.ToArray()))) {
                // The inventory clock advances only when a batch containing the inventory was
                // actually stored.
                if (items.Count == 2) lastInventory = currentTimestamp;
            }
            else logger.LogWarning("A telemetry batch could not be retained within the local outbox limits.");
            var elapsed = TimeProvider.System.GetElapsedTime(currentTimestamp);
            var wait = TimeSpan.FromSeconds(sampleSeconds) - elapsed;
            // With sampleSeconds 60 and a 2.5 s cycle the wait is 57.5 s; a cycle longer than the
            // interval waits 1 s.
            await Task.Delay(wait > TimeSpan.Zero ? wait : TimeSpan.FromSeconds(1), ct);
        }
    }

    async Task Deliver(CancellationToken ct)
    {
        using var http = clients.CreateClient("server");
        // A timeout surfaces as OperationCanceledException while ct is not cancelled, which the
        // catch below treats as a delivery failure.
        http.Timeout = TimeSpan.FromSeconds(20);
        var failures = 0;
        while (!ct.IsCancellationRequested) {
            var active = Volatile.Read(ref endpoint);
            if (active is null) { await Task.Delay(1000, ct); continue; }
            var item = active.Outbox.Peek();
            // sampleSeconds is at least 15, so an empty queue is polled every 5 seconds.
            if (item is null) { await Task.Delay(TimeSpan.FromSeconds(Math.Min(5, sampleSeconds)), ct); continue; }
            try {
                // Set on every attempt because Enrolled may have replaced the endpoint and its
                // credential.
                http.DefaultRequestHeaders.Authorization = new("Bearer", active.Identity.Credential);
                using var response = await http.PostAsJsonAsync("agent/telemetry", item.Batch, ApiJson.Options, ct);
                if (response.StatusCode == System.Net.HttpStatusCode.BadRequest) {
                    // A 400 deletes the batch as rejected instead of retrying it, with no backoff;
                    // if Reject fails, Release lets the batch be peeked again.
                    if (!active.Outbox.Reject(item)) active.Outbox.Release(item);
                    continue;
                }
                response.EnsureSuccessStatusCode();
                var receipt = await response.Content.ReadFromJsonAsync<TelemetryAcknowledgement>(ApiJson.Options, ct);
                // A receipt for another batch goes through the failure path: released and retried
                // with backoff.
                if (receipt is null || receipt.BatchId != item.Batch.BatchId) throw new HttpRequestException("The relay receipt was malformed.");
                // Success resets the backoff and moves straight to the next batch.
                if (active.Outbox.Acknowledge(item, receipt)) { failures = 0; continue; }
                active.Outbox.Release(item);
            }
            catch (Exception ex) when (ex is HttpRequestException or TimeoutException or JsonException or IOException ||
                ex is OperationCanceledException && !ct.IsCancellationRequested) {
                active.Outbox.Release(item);
                failures = Math.Min(8, failures + 1);
            }
            // Waits 2^failures seconds: 1 s with none, 8 s after three failures, 256 s at the cap
            // of 8, below the 300 limit.
            await Task.Delay(TimeSpan.FromSeconds(Math.Min(300, 1 << failures)), ct);
        }
    }

    internal string[] Capabilities()
    {
        // These three commands are always advertised; the rest depend on the remote and update
        // brokers.
        var values = new List<string> { Commands.Refresh, Commands.Inspect, MaintenanceCommands.System };
        values.AddRange(remote.Enabled ? RemoteCommands.All : []);
        values.AddRange(updates.Available ? [UpdateCommands.Scan, UpdateCommands.Install] : []);
        values.AddRange(updates.SupportsRestart ? [MaintenanceCommands.Reboot] : []);
        values.AddRange(updates.SupportsAgentUpgrade ? [AgentUpgradeProtocol.Command] : []);
        return values.ToArray();
    }

    sealed record Endpoint(EnrollResponse Identity, TelemetryOutbox Outbox);
}
