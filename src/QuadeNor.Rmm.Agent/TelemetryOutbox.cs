/*
 * Keeps telemetry batches in an on-disk queue limited by total bytes, age and file count, each
 * encrypted with DPAPI for the current user. Each batch is written to a .partial file, flushed and
 * renamed, so a crash leaves either a complete .batch file or a partial that Initialize can
 * recover. Enqueue makes room by trimming the oldest files. Peek hands out the oldest readable
 * batch and marks it in flight, and Acknowledge, Reject or Release must clear that mark before
 * Peek returns anything again. Loss counters persist in losses.json and are reported by Status,
 * and every public method serializes on one lock.
 */
using System.Security.Cryptography;
using System.Text.Json;
using QuadeNor.Rmm.Contracts;

namespace QuadeNor.Rmm.Agent;

public sealed partial class TelemetryOutbox(
    string directory,
    long maxBytes,
    TimeSpan maxAge,
    int maxFiles,
    TimeProvider clock)
{
    /// <summary>
    /// Ceiling on the encrypted size of one batch: the plain limit plus 4 KiB for what
    /// ProtectedData.Protect adds.
    /// </summary>
    const int MaxProtectedBytes = TelemetryProtocol.MaxBatchBytes + 4 * 1024;
    readonly object gate = new();
    string CountsPath => Path.Combine(directory, "losses.json");
    Losses losses = new(0, 0, 0);
    /// <summary>
    /// initialized makes the directory scan run once per instance. lossesChanged marks counters not
    /// yet persisted and stays set after a failed save, so the next SaveLosses retries.
    /// </summary>
    bool initialized, lossesChanged;
    /// <summary>
    /// Full path of the batch handed out by Peek and not yet settled; Trim never deletes it.
    /// </summary>
    string? inFlight;

    public bool Enqueue(TelemetryBatch batch)
    {
        lock (gate) {
        string? temporary = null;
        try {
            Initialize();
            var plain = JsonSerializer.SerializeToUtf8Bytes(batch);
            // The size check runs on the plaintext before encrypting, and an oversized batch is
            // counted as dropped, not retried.
            if (plain.Length > TelemetryProtocol.MaxBatchBytes) return DropIncoming(batch);
            var bytes = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
            if (bytes.Length > maxBytes || bytes.Length > MaxProtectedBytes) return DropIncoming(batch);
            // Trim must fit the new file's bytes plus one more file; if deleting every eligible
            // older file still can't meet the limits, the incoming batch is the one dropped.
            if (!Trim(bytes.Length, 1)) return DropIncoming(batch);
            // The 19-digit zero-padded tick prefix makes ordinal name order match enqueue time,
            // which Files and Trim's age check rely on; the batch id keeps names unique within one
            // tick.
            var final = Path.Combine(directory, $"{clock.GetUtcNow().UtcTicks:D19}-{batch.BatchId:N}.batch");
            temporary = final + ".partial";
            WriteDurable(temporary, bytes);
            File.Move(temporary, final);
            SaveLosses();
            return true;
        }
        catch (Exception ex) when (IsDiskFailure(ex)) {
            if (temporary is not null) TryDelete(temporary);
            return DropIncoming(batch);
        }
        }
    }

    public QueuedTelemetry? Peek()
    {
        lock (gate) {
        try {
            Initialize();
            if (inFlight is not null) return null;
            // Expired or over-limit files are removed before anything is handed out, so an
            // aged-out batch is never delivered.
            Trim(0, 0);
            foreach (var file in Files()) {
                var batch = ReadOrQuarantine(file);
                if (batch is null) continue;
                inFlight = file.FullName;
                SaveLosses();
                return new(file.FullName, batch);
            }
            SaveLosses();
        }
        catch (Exception ex) when (IsDiskFailure(ex)) {
        }
        return null;
        }
    }

    public bool Acknowledge(QueuedTelemetry item, TelemetryAcknowledgement receipt)
    {
        lock (gate) {
        // Only the current in-flight item can be acknowledged, and only when the receipt covers
        // its batch.
        if (inFlight != item.Path || !receipt.Covers(item.Batch)) return false;
        // If the delete fails the item stays in flight, and Peek keeps returning null until it is
        // released.
        if (!TryDelete(item.Path)) return false;
        inFlight = null;
        losses = losses with { Rejected = losses.Rejected + receipt.OutsideRetention };
        // losses.json is rewritten only when the receipt reports observations outside retention.
        lossesChanged |= receipt.OutsideRetention > 0;
        SaveLosses();
        return true;
        }
    }

    public bool Reject(QueuedTelemetry item)
    {
        lock (gate) {
        if (inFlight != item.Path || !TryDelete(item.Path)) return false;
        inFlight = null;
        // Without a receipt, every observation in the batch is counted as rejected.
        losses = losses with { Rejected = losses.Rejected + item.Batch.Observations.Length };
        lossesChanged = true;
        SaveLosses();
        return true;
        }
    }

    public void Release(QueuedTelemetry item)
    {
        // Clears the mark without deleting, so the next Peek hands out the same file again.
        lock (gate) if (inFlight == item.Path) inFlight = null;
    }

    public TelemetryQueueStatus Status(long invalidSignatures, int sampleSeconds)
    {
        lock (gate) {
        try {
            Initialize();
            var files = Files();
            return new(files.Length, files.Sum(x => x.Length), losses.Dropped, losses.Corrupt, losses.Rejected, invalidSignatures, sampleSeconds);
        } catch (Exception ex) when (IsDiskFailure(ex)) {
            // On disk failure the persisted counters are still reported, with a zero-length queue.
            return new(0, 0, losses.Dropped, losses.Corrupt, losses.Rejected, invalidSignatures, sampleSeconds);
        }
        }
    }

    FileInfo[] Files() => new DirectoryInfo(directory).EnumerateFiles("*.batch").OrderBy(x => x.Name, StringComparer.Ordinal).ToArray();

    void Initialize()
    {
        if (initialized) return;
        Directory.CreateDirectory(directory);
        if (File.Exists(CountsPath)) {
            try {
                var value = JsonSerializer.Deserialize<Losses>(File.ReadAllBytes(CountsPath));
                // Negative stored counters are clamped to zero; unparseable JSON leaves all three
                // at zero.
                if (value is not null) losses = new(Math.Max(0, value.Dropped), Math.Max(0, value.Corrupt), Math.Max(0, value.Rejected));
            } catch (JsonException) { }
        }
        // A partial whose final file exists is a leftover and is deleted; otherwise it is promoted
        // if it reads as a batch.
        foreach (var partial in new DirectoryInfo(directory).EnumerateFiles("*.batch.partial")) {
            var final = Path.ChangeExtension(partial.FullName, null);
            if (File.Exists(final)) TryDelete(partial.FullName);
            else if (ReadOrQuarantine(partial) is not null) File.Move(partial.FullName, final);
        }
        // Set only after recovery completes, so a disk failure part-way makes the next call repeat
        // the scan.
        initialized = true;
    }

    bool Trim(long incomingBytes, int incomingFiles)
    {
        var files = Files();
        var bytes = files.Sum(x => x.Length) + incomingBytes;
        var count = files.Length + incomingFiles;
        var expired = (clock.GetUtcNow() - maxAge).UtcTicks;
        foreach (var file in files) {
            if (file.FullName == inFlight) continue;
            // Files are visited oldest first. Each is removed when expired or while any limit is
            // exceeded: with maxFiles 10_000, 10_000 files and one incoming, count starts at
            // 10_001 and one deletion brings it to 10_000.
            if (long.TryParse(file.Name.AsSpan(0, Math.Min(19, file.Name.Length)), out var ticks) && ticks < expired || bytes > maxBytes || count > maxFiles) {
                var length = file.Length;
                var batch = ReadOrQuarantine(file);
                if (batch is not null) {
                    if (!TryDelete(file.FullName)) continue;
                    losses = losses with { Dropped = losses.Dropped + batch.Observations.Length };
                    lossesChanged = true;
                }
                else if (File.Exists(file.FullName)) continue;
                bytes -= length; count--;
            }
        }
        return bytes <= maxBytes && count <= maxFiles;
    }

    bool DropIncoming(TelemetryBatch batch)
    {
        losses = losses with { Dropped = losses.Dropped + batch.Observations.Length };
        lossesChanged = true;
        SaveLosses();
        return false;
    }

    void SaveLosses()
    {
        if (!lossesChanged) return;
        try {
            // Write-then-replace leaves losses.json either old or new, never half-written.
            WriteDurable(CountsPath + ".tmp", JsonSerializer.SerializeToUtf8Bytes(losses));
            File.Move(CountsPath + ".tmp", CountsPath, true);
            lossesChanged = false;
        } catch (Exception ex) when (IsDiskFailure(ex)) {
        }
    }

    static void WriteDurable(string path, byte[] bytes)
    {
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        stream.Write(bytes);
        // Flush(true) pushes the bytes through to disk before the caller renames the file.
        stream.Flush(true);
    }

    static bool TryDelete(string path)
    {
        try { File.Delete(path); return true; }
        catch (Exception ex) when (IsDiskFailure(ex)) { return false; }
    }

    static bool IsDiskFailure(Exception error) => error is IOException or UnauthorizedAccessException or CryptographicException;

    sealed record Losses(long Dropped, long Corrupt, long Rejected);
}
