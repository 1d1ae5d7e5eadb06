/*
 * The shown part of the hosted background service holds its injected dependencies and two
 * reporting calls to the server. SendPresence posts presence data built from the remote-support
 * status and records on telemetry whether the server supports that endpoint. Report captures an
 * inventory snapshot, adds any inspection data, the remote status and the capabilities, and posts
 * it as a heartbeat along with the presence-support flag.
 */
using System.Net.Http.Json;
using QuadeNor.Rmm.Contracts;
using Microsoft.Extensions.Hosting;

namespace QuadeNor.Rmm.Agent;

public partial class AgentWorker : BackgroundService
{
    private readonly IHttpClientFactory clients;
    private readonly AgentStateStore store;
    private readonly InventoryCollector inventory;
    private readonly InspectionCollector inspection;
    private readonly RemoteBrokerClient remote;
    private readonly TelemetryWorker telemetry;
    private readonly UpdateBrokerClient updates;
    private readonly IConfiguration config;
    private readonly IHostApplicationLifetime lifetime;
    private readonly ILogger<AgentWorker> logger;

    public AgentWorker(IHttpClientFactory clients, AgentStateStore store, InventoryCollector inventory,
        InspectionCollector inspection, RemoteBrokerClient remote, TelemetryWorker telemetry,
        UpdateBrokerClient updates, IConfiguration config, IHostApplicationLifetime lifetime, ILogger<AgentWorker> logger)
    {
        this.clients = clients;
        this.store = store;
        this.inventory = inventory;
        this.inspection = inspection;
        this.remote = remote;
        this.telemetry = telemetry;
        this.updates = updates;
        this.config = config;
        this.lifetime = lifetime;
        this.logger = logger;
    }

    private async Task<bool> SendPresence(HttpClient client, CancellationToken ct)
    {
        using var response = await client.PostAsJsonAsync(
            "/agent/v1/presence", telemetry.Presence(await remote.Status(ct)), ct);
        // A 404 or 405 means the server lacks the presence endpoint; it is recorded as unsupported
        // and reported as false instead of throwing, while any other error status throws.
        if (response.StatusCode is System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.MethodNotAllowed)
        { telemetry.SetSupported(false); return false; }
        response.EnsureSuccessStatusCode();
        telemetry.SetSupported(true);
        return true;
    }

    private async Task Report(HttpClient client, CancellationToken ct, InspectionSnapshot? inspectionSnapshot = null)
    {
        var remoteStatus = await remote.Status(ct);
        // The captured inventory is copied with these three fields replaced; inspection stays null
        // unless the caller passes a snapshot.
        InventorySnapshot snapshot = inventory.Capture() with
        {
            Inspection = inspectionSnapshot,
            RemoteSupport = remoteStatus,
            Capabilities = telemetry.Capabilities()
        };
        // The same remote status used in the snapshot is handed to telemetry, so both describe one
        // reading.
        telemetry.ObserveHelper(remoteStatus);
        using var response = await client.PostAsJsonAsync(
            "/agent/v1/heartbeat", new HeartbeatRequest(snapshot, telemetry.IsSupported), ct);
        response.EnsureSuccessStatusCode();
    }
}
