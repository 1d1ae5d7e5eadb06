namespace QuadeNor.Rmm.Agent;using QuadeNor.Rmm.Contracts;public sealed record QueuedTelemetry(string Path,TelemetryBatch Batch);
