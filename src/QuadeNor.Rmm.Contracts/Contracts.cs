/*
 * Defines the messages and samples exchanged for remote support and device metrics, along with
 * helpers for the remote-support link. The helpers check ID format, make random passwords, encrypt
 * a credential with an RSA public key, and decide whether a reported support status is acceptable.
 */
using System;

namespace QuadeNor.Rmm.Contracts;

public record RemoteBrokerRequest(SignedJob? Job = null, bool AgentRestarted = false);
public record RemoteBrokerResponse(RemoteSupportStatus Status, RemoteJobResult? Result = null);
public record RemoteIdentity(Guid DeviceId, Guid TenantId, string JobPublicKey);
public static class RemoteProtocol
{
    public const string Server = "remote.example";
    public const string PublicKey = "YOUR_REMOTE_SERVER_PUBLIC_KEY";
    public const string InstallerUrl = "https://downloads.example/files/rust-host=remote.example,key=YOUR_REMOTE_SERVER_PUBLIC_KEY.exe";
    /// <summary>
    /// A null ID fails, and only 6 to 32 letters, digits, underscores or hyphens pass.
    /// </summary>
    public static bool ValidId(string? id) => id != null && System.Text.RegularExpressions.Regex.IsMatch(id, "^[A-Za-z0-9_-]{6,32}$");
    /// <summary>
    /// Twelve random bytes become 24 uppercase hex characters.
    /// </summary>
    public static string Password() => Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(12));
    public static string Seal(RemoteCredential credential, string pem)
    {
        using var rsa = System.Security.Cryptography.RSA.Create();
        rsa.ImportFromPem(pem);
        // The credential's JSON is encrypted in a single RSA OAEP-SHA256 block, so its size is
        // bounded by the key size.
        return Convert.ToBase64String(rsa.Encrypt(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(credential),
            System.Security.Cryptography.RSAEncryptionPadding.OaepSHA256));
    }
    /// <summary>
    /// A null Id or Version is accepted. CheckedUtc must fall between one day ago and five minutes
    /// ahead of now.
    /// </summary>
    public static bool Valid(RemoteSupportStatus s) =>
        s.Provider == "RustDesk" && s.Server == Server && (s.Id is null || ValidId(s.Id)) &&
        (s.Version?.Length ?? 0) <= 80 && s.Status.Length <= 64 && s.Note.Length <= 500 &&
        s.CheckedUtc <= DateTime.UtcNow.AddMinutes(5) && s.CheckedUtc >= DateTime.UtcNow.AddDays(-1);
}
// FreePercent is FreeBytes/TotalBytes·100 and is computed.
public sealed record VolumeSample(string Id, string Mount, long TotalBytes, long FreeBytes, bool StableId)
{
    /// <summary>
    /// With TotalBytes of 0, the double division yields infinity or NaN rather than throwing.
    /// </summary>
    public double FreePercent => 100.0 * FreeBytes / TotalBytes;
}
public sealed record MetricSample(double? CpuPercent, long? TotalMemoryBytes, long? AvailableMemoryBytes,
    long? UptimeSeconds, VolumeSample[] Volumes, bool VolumeCoverageComplete, string HelperStatus);
public sealed record WindowsInventory(string? Build, string? Edition, DateTimeOffset? BootUtc, string? BiosVersion,
    bool? RestartPending, string? SystemVolumeEncryption, bool? DefenderRealtime);
