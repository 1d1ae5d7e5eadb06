/*
 * Defines the signed release manifest for agent upgrades and the checks that turn a signed
 * envelope into an AgentRelease. Verify first checks the RSA-PSS signature over the raw manifest
 * text, and only then parses the JSON and holds its fields to the protocol constants.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace QuadeNor.Rmm.Contracts;

public record AgentRelease(
    string Product,
    string Platform,
    string Version,
    int Protocol,
    string MinimumUpdater,
    string Sha256,
    long Bytes,
    DateTimeOffset ExpiresUtc);

public record SignedAgentRelease(string Manifest, string Signature);

public static class AgentUpgradeProtocol
{
    public const string Command = "agent.upgrade";
    public const string Product = "AxRMM.Agent";
    public const string Platform = "win-x64";
    public const string UpdaterVersion = "0.9.0";
    public const int Protocol = 1;
    public const long MaxArchiveBytes = 150L * 1024 * 1024;
    public const long MaxExpandedBytes = 400L * 1024 * 1024;

    public static bool ValidVersion(string text) =>
        Version.TryParse(text, out var version) && version.Build >= 0 &&
        version.Revision < 0 && version.ToString(3) == text;

    public static AgentRelease Verify(SignedAgentRelease signed, string publisher, DateTimeOffset now)
    {
        if (signed.Manifest is not { Length: > 0 and <= 2048 } || signed.Signature is not { Length: > 0 and <= 2048 })
            throw new CryptographicException("Invalid release envelope.");
        using var rsa = RSA.Create();
        rsa.ImportFromPem(publisher);
        // The signature covers the exact UTF-8 bytes of the manifest string, so nothing is parsed
        // before it is authenticated; keys under 2048 bits are refused even if the signature
        // matches.
        if (rsa.KeySize < 2048 || !rsa.VerifyData(Encoding.UTF8.GetBytes(signed.Manifest),
            Convert.FromBase64String(signed.Signature), HashAlgorithmName.SHA256,
            RSASignaturePadding.Pss))
            throw new CryptographicException("Untrusted agent release.");
        var release = JsonSerializer.Deserialize<AgentRelease>(signed.Manifest) ??
            throw new JsonException();
        // Sha256 must be 64 uppercase hex characters, and the expiry must fall after now but no
        // more than 90 days ahead.
        if (release.Product != Product || release.Platform != Platform ||
            release.Protocol != Protocol || !ValidVersion(release.Version) ||
            !ValidVersion(release.MinimumUpdater) || release.Sha256 is not { Length: 64 } ||
            release.Sha256.Any(c => !char.IsAsciiHexDigit(c) || char.IsAsciiLetterLower(c)) ||
            release.Bytes is < 1 or > MaxArchiveBytes ||
            release.ExpiresUtc <= now || release.ExpiresUtc > now.AddDays(90))
            throw new CryptographicException("Release metadata is outside the supported range.");
        return release;
    }
}
