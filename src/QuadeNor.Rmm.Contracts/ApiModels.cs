/*
 * Declares immutable records for a heartbeat request with telemetry off by default, its timed
 * reply, and a job payload.
 */
namespace QuadeNor.Rmm.Contracts;

public record HeartbeatRequest(InventorySnapshot Inventory, bool TelemetryEnabled = false);
public record HeartbeatResponse(DateTime ServerUtc, int IntervalSeconds);
/// <summary>
/// Trailing members default to null, so a plain job needs only identifiers, command, nonce and
/// times.
/// </summary>
public record JobPayload(
    Guid JobId,
    Guid TenantId,
    Guid DeviceId,
    string Command,
    string Nonce,
    DateTime CreatedUtc,
    DateTime ExpiresUtc,
    Guid? RemoteSessionId = null,
    UpdateTarget? Update = null,
    SignedAgentRelease? AgentRelease = null);
