/*
 * Protocol version and size caps for telemetry batches; MaxBatchBytes is 512 KiB.
 */
namespace QuadeNor.Rmm.Contracts;

public static class TelemetryProtocol
{
	public const int Version = 1;
	public const int MaxObservations = 16;
	public const int MaxVolumes = 64;
	public const int MaxBatchBytes = 512 * 1024;
	public const int MaxCapabilities = 24;
}
