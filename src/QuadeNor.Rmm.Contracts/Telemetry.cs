namespace QuadeNor.Rmm.Contracts;

// The observation contract. Every reading shares one identity and one clock:
// sequence numbers are assigned at observation and carry only in the order of
// collection within a session, and timestamps are always the agent's observation
// time, so an offline backlog that drains later keeps its original meaning. The
// shapes hold only what the agent collected from itself; operating system, OEM
// utility, and application data remain evidence of exactly the kinds named here.

/// <summary>One observation: metrics, inventory, or a heartbeat with neither.</summary>
/// <param name="Id">An agent-chosen identity. Replaying an observation — a retried upload after a lost acknowledgement — must reuse the same identity so the backend can discard the duplicate.</param>
/// <param name="SessionId">The agent session that assigned the sequence. A restart begins a new session.</param>
/// <param name="Sequence">The gap-free, increasing order of collection within the session, counted across every kind of observation the agent makes. A missing or duplicated sequence number is exactly what a delivery report detects.</param>
/// <param name="ObservedUtc">The agent's observation time, carried unchanged through throttling, disk queueing, backlog, and upload.</param>
/// <param name="Metrics">Present when the observation carries metric samples.</param>
/// <param name="Inventory">Present when the observation carries an inventory snapshot. Either, both, or neither (a heartbeat) may be present.</param>
public sealed record TelemetryObservation(
    Guid Id,
    Guid SessionId,
    long Sequence,
    DateTimeOffset ObservedUtc,
    MetricSample? Metrics = null,
    InventorySnapshot? Inventory = null);

/// <summary>A signed, versioned upload of up to sixteen ordered observations.</summary>
/// <param name="Version">Shared version rule: the backend rejects versions it does not know.</param>
/// <param name="BatchId">An agent-chosen identity replayed exactly on every retry, so a lost acknowledgement cannot double-commit the batch.</param>
/// <param name="Observations">Up to sixteen observations in collection order. Retention does not depend on this ordering: every observation names its own session and sequence, and the backend indexes that pair, not the array position.</param>
public sealed record TelemetryBatch(
    int Version,
    Guid BatchId,
    TelemetryObservation[] Observations);

/// <summary>What the backend committed for one batch.</summary>
/// <remarks>
/// "Correlated" means the backend located the existing asset this evidence belongs
/// to. It does not mean operating system, OEM utility, and application identifiers
/// are merged into one fact: those remain distinct source-backed evidence items
/// through the asset aggregation.
/// </remarks>
/// <param name="BatchId">The batch these counts describe, echoed so a retry is matched to its own upload.</param>
/// <param name="Committed">Observations stored, including ones beyond the latest-values cut-off but inside the session's retention window.</param>
/// <param name="Duplicate">Observations the backend already held — a replayed observation identity, answered without storing a second copy.</param>
/// <param name="OutsideRetention">Observations whose sequence falls below retained history for newly reported sessions. Well formed, but not evidence to keep; counted so the agent's next delivery report shows the gap. Applies from the first observation of a new session only -- a retried lost-acknowledgement upload (the same observation identity) that falls below retention is Duplicate, not OutsideRetention, and still acknowledged -- so a failed storage write remains retryable rather than being acknowledged away as too old to retain.</param>
public sealed record TelemetryAcknowledgement(
    Guid BatchId,
    int Committed,
    int Duplicate,
    int OutsideRetention)
{
    /// <summary>True when the counts account for every observation the batch carried.</summary>
    public bool Covers(TelemetryBatch batch) =>
        BatchId == batch.BatchId
        && Committed is >= 0 and <= TelemetryProtocol.MaxObservations
        && Duplicate is >= 0 and <= TelemetryProtocol.MaxObservations
        && OutsideRetention is >= 0 and <= TelemetryProtocol.MaxObservations
        && Committed + Duplicate + OutsideRetention == batch.Observations.Length;
}

/// <summary>The agent's own delivery self-report — never a backend-measured figure.</summary>
/// <param name="Queued">WAL depth at the sample.</param>
/// <param name="Bytes">WAL size at the sample.</param>
/// <param name="Dropped">Oldest-first drops -- and sent-but-unacknowledged discards after a safety deadline (force replay abandons a backlog that outstayed it) -- since agent start.</param>
/// <param name="Corrupt">Corrupt WAL files discarded since agent start.</param>
/// <param name="Rejected">Uploads the backend refused (version, batch, or payload limits) since agent start.</param>
/// <param name="InvalidSignatures">Signature rejections (which can never succeed and are discarded) since agent start.</param>
/// <param name="SampleSeconds">The agent's sample window; lets the backend compute rates.</param>
public sealed record TelemetryQueueStatus(
    int Queued,
    long Bytes,
    long Dropped,
    long Corrupt,
    long Rejected,
    long InvalidSignatures,
    int SampleSeconds);

/// <summary>The agent's presence update.</summary>
/// <param name="TelemetryVersion">The envelope/contract version the agent speaks; the backend advertises what it will accept.</param>
/// <param name="Capabilities">Extensions loaded at agent start, stable for the session. Absent
/// extensions send nothing rather than unsupported.</param>
/// <param name="SessionId">The agent's observation session — new at start, stable afterwards — so the backend can tell the active backlog session from completed restart sessions when latest-values cut-offs apply.</param>
public sealed record PresenceRequest(
    int TelemetryVersion,
    string AgentVersion,
    string[] Capabilities,
    RemoteSupportStatus RemoteSupport,
    TelemetryQueueStatus Queue,
    Guid SessionId);
