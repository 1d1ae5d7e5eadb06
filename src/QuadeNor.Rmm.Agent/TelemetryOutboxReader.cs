using System.Security.Cryptography;
using System.Text.Json;
using QuadeNor.Rmm.Contracts;

namespace QuadeNor.Rmm.Agent;

public sealed partial class TelemetryOutbox
{
    /// <summary>
    /// Reads one protected batch file. A file that cannot be unprotected, parsed or is not a batch of this
    /// protocol is deleted and counted as corrupt; a file that cannot be read for now stays. Both answer null.
    /// </summary>
    TelemetryBatch? ReadOrQuarantine(FileInfo file)
    {
        byte[]? bytes = null;
        try {
            file.Refresh();
            // An oversized file is not read, so bytes stays null and it is deleted as corrupt.
            if (file.Length <= MaxProtectedBytes) bytes = File.ReadAllBytes(file.FullName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            return null;
        }
        try {
            var batch = bytes is null ? null : JsonSerializer.Deserialize<TelemetryBatch>(
                ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser));
            // The version must match and there must be 1 to MaxObservations observations.
            if (batch is { Version: TelemetryProtocol.Version, Observations.Length: >= 1 and <= TelemetryProtocol.MaxObservations })
                return batch;
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException) {
        }
        // A file is counted only when it is actually deleted, so one that lingers is not counted
        // twice.
        if (TryDelete(file.FullName)) {
            losses = losses with { Corrupt = losses.Corrupt + 1 };
            lossesChanged = true;
        }
        return null;
    }
}
