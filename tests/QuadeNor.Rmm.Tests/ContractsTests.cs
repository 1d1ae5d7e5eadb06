/*
 * xUnit tests for the contracts library. They cover job signing and verification, sealing of
 * remote-support credentials, remote status and ID checks, and agent release manifest
 * verification. They also cover the rules for inspection snapshots, update targets, telemetry
 * acknowledgements and command names. Most tests build a known-good value from a small factory,
 * check that it is accepted, then derive variants with `with` expressions and assert that each one
 * is refused. Job and credential checks refuse by throwing CryptographicException; the other
 * checks return false.
 */
using System.Security.Cryptography;
using System.Text.Json;
using QuadeNor.Rmm.Contracts;

namespace QuadeNor.Rmm.Tests;

public class JobCryptoTests
{
    /// <summary>
    /// Verify takes the expected tenant and device as arguments. Passing a different Guid there
    /// than the one signed into the payload simulates a retargeted job.
    /// </summary>
    static readonly Guid Tenant = Guid.NewGuid(), Device = Guid.NewGuid();
    /// <summary>
    /// Captured once, so the payload's creation and expiry times and the clock handed to Verify
    /// share one instant. The default window runs from Now to Now plus 5 minutes.
    /// </summary>
    static readonly DateTime Now = DateTime.UtcNow;
    /// <summary>
    /// This is an instance field, and xUnit constructs the class per test, so each test signs with
    /// its own fresh 2048-bit key.
    /// </summary>
    readonly RSA key = RSA.Create(2048);

    /// <summary>
    /// With no arguments, this gives a payload that Verify accepts. Each optional parameter lets a
    /// refusal case change exactly one field, and each call gets a fresh Guid as its first
    /// argument.
    /// </summary>
    JobPayload Payload(string command = Commands.Refresh, string nonce = "n-1", DateTime? created = null, DateTime? expires = null) =>
        new(Guid.NewGuid(), Tenant, Device, command, nonce, created ?? Now, expires ?? Now.AddMinutes(5));

    [Fact]
    public void SignThenVerifyGivesBackThePayload()
    {
        // Attaching a valid Windows update target makes the round trip cover the optional field
        // too. Assert.Equal then relies on record value equality of the whole payload.
        var payload = Payload() with { Update = new UpdateTarget("Windows", Guid.NewGuid().ToString(), 1) };
        // Verify receives only the public key as SPKI PEM, so the signature is checked with the
        // public half alone.
        var verified = JobCrypto.Verify(JobCrypto.Sign(payload, key), key.ExportSubjectPublicKeyInfoPem(), Tenant, Device, Now);
        Assert.Equal(payload, verified);
    }

    [Fact]
    public void VerifyRefusesForgedRetargetedAndStaleJobs()
    {
        var pem = key.ExportSubjectPublicKeyInfoPem();
        var signed = JobCrypto.Sign(Payload(), key);
        // Rewrites the nonce inside the serialized payload text but keeps the old signature, so
        // the signed bytes no longer match.
        var changed = signed with { Payload = signed.Payload.Replace("n-1", "n-2") };
        using var other = RSA.Create(2048);
        // The rows are: tampered text, a foreign key, wrong tenant, wrong device, expiry exactly
        // at Now (so the boundary itself is expired), creation 3 minutes in the future, an
        // unsupported command, and a whitespace-only nonce.
        var cases = new (SignedJob Job, Guid Tenant, Guid Device)[]
        {
            (changed, Tenant, Device),
            (JobCrypto.Sign(Payload(), other), Tenant, Device),
            (signed, Guid.NewGuid(), Device),
            (signed, Tenant, Guid.NewGuid()),
            (JobCrypto.Sign(Payload(expires: Now), key), Tenant, Device),
            (JobCrypto.Sign(Payload(created: Now.AddMinutes(3)), key), Tenant, Device),
            (JobCrypto.Sign(Payload(command: "shell.exec"), key), Tenant, Device),
            (JobCrypto.Sign(Payload(nonce: " "), key), Tenant, Device),
        };
        // Every row must throw; returning null or a default would fail the test.
        foreach (var (job, tenant, device) in cases)
            Assert.Throws<CryptographicException>(() => JobCrypto.Verify(job, pem, tenant, device, Now));
    }
}

public class RemoteProtocolTests
{
    /// <summary>
    /// Builds a status that Valid accepts: provider RustDesk, the protocol's own Server constant, a
    /// recent check time and an empty note.
    /// </summary>
    static RemoteSupportStatus Status() => new(true, "RustDesk", "Healthy", "123456789", "1.4.8", RemoteProtocol.Server,
        DateTime.UtcNow, true, true, true, true, "");

    [Fact]
    public void SealOpensWithThePrivateKeyToTheSameCredential()
    {
        using var key = RSA.Create(2048);
        var credential = new RemoteCredential(Guid.NewGuid(), RemoteProtocol.Password(), DateTime.UtcNow.AddMinutes(30));
        var sealedText = RemoteProtocol.Seal(credential, key.ExportSubjectPublicKeyInfoPem());
        // Opens the sealed text by hand: base64-decode, RSA-OAEP-SHA256 decrypt, then deserialize
        // the JSON. This pins Seal's wire format to that exact sequence.
        var opened = JsonSerializer.Deserialize<RemoteCredential>(key.Decrypt(Convert.FromBase64String(sealedText), RSAEncryptionPadding.OaepSHA256));
        Assert.Equal(credential, opened);
    }

    [Fact]
    public void ValidAndValidIdRefuseWhatTheyCheck()
    {
        Assert.True(RemoteProtocol.Valid(Status()));
        // Valid treats a null Id as acceptable, while ValidId itself rejects null (see below).
        Assert.True(RemoteProtocol.Valid(Status() with { Id = null! }));
        // Each variant breaks one rule: another provider or server, an ID containing a space,
        // over-long version (81), status (65) or note (501), a check time 10 minutes ahead, or one
        // 2 days old.
        foreach (var status in new[]
        {
            Status() with { Provider = "TeamViewer" }, Status() with { Server = "other.example" }, Status() with { Id = "12 34" },
            Status() with { Version = new string('1', 81) }, Status() with { Status = new string('x', 65) },
            Status() with { Note = new string('x', 501) }, Status() with { CheckedUtc = DateTime.UtcNow.AddMinutes(10) },
            Status() with { CheckedUtc = DateTime.UtcNow.AddDays(-2) },
        })
            Assert.False(RemoteProtocol.Valid(status));
        // Letters, digits, underscore and hyphen pass. A 5-character ID, a 33-character ID and one
        // containing '!' are refused.
        Assert.True(RemoteProtocol.ValidId("abc_DEF-12"));
        foreach (var id in new[] { null, "12345", new string('1', 33), "1234567!" })
            Assert.False(RemoteProtocol.ValidId(id));
    }
}

public class AgentUpgradeProtocolTests
{
    static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;
    /// <summary>
    /// Static, so one publisher key is shared by every test in this class.
    /// </summary>
    static readonly RSA Publisher = RSA.Create(2048);

    /// <summary>
    /// Valid release: SHA-256 as 64 uppercase 'A' hex digits, 1000 bytes, expiring one day after
    /// Now.
    /// </summary>
    static AgentRelease Release() => new(AgentUpgradeProtocol.Product, AgentUpgradeProtocol.Platform, "1.2.0",
        AgentUpgradeProtocol.Protocol, "0.9.0", new string('A', 64), 1000, Now.AddDays(1));

    /// <summary>
    /// Signs the UTF-8 bytes of the manifest JSON with SHA-256 and PSS padding. Verify must check
    /// exactly that scheme over the exact transmitted string.
    /// </summary>
    static SignedAgentRelease Sign(AgentRelease release, RSA key)
    {
        var manifest = JsonSerializer.Serialize(release);
        return new(manifest, Convert.ToBase64String(key.SignData(System.Text.Encoding.UTF8.GetBytes(manifest),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pss)));
    }

    [Fact]
    public void VerifyAcceptsAReleaseSignedByThePublisher()
    {
        Assert.Equal(Release(), AgentUpgradeProtocol.Verify(Sign(Release(), Publisher), Publisher.ExportSubjectPublicKeyInfoPem(), Now));
    }

    [Fact]
    public void VerifyRefusesBadSignaturesSmallKeysAndEachManifestField()
    {
        var pem = Publisher.ExportSubjectPublicKeyInfoPem();
        var good = Sign(Release(), Publisher);
        // Changing the version after signing must break the signature.
        Assert.Throws<CryptographicException>(() => AgentUpgradeProtocol.Verify(good with { Manifest = good.Manifest.Replace("1.2.0", "1.3.0") }, pem, Now));
        using var small = RSA.Create(1024);
        // A 1024-bit key is refused even though its signature matches, so Verify enforces a key
        // size.
        Assert.Throws<CryptographicException>(() => AgentUpgradeProtocol.Verify(Sign(Release(), small), small.ExportSubjectPublicKeyInfoPem(), Now));
        // Every variant is properly signed, so only field rules can reject it. Versions need three
        // parts, MinimumUpdater must parse, and the hash must be 64 uppercase hex digits. Bytes
        // must be above 0 and at most MaxArchiveBytes, and expiry must be after Now but not 91
        // days ahead.
        foreach (var release in new[]
        {
            Release() with { Product = "Other.Agent" }, Release() with { Platform = "linux-x64" }, Release() with { Protocol = 2 },
            Release() with { Version = "1.2" }, Release() with { Version = "1.2.0.1" }, Release() with { MinimumUpdater = "next" },
            Release() with { Sha256 = new string('a', 64) }, Release() with { Sha256 = new string('A', 63) },
            Release() with { Bytes = 0 }, Release() with { Bytes = AgentUpgradeProtocol.MaxArchiveBytes + 1 },
            Release() with { ExpiresUtc = Now }, Release() with { ExpiresUtc = Now.AddDays(91) },
        })
            Assert.Throws<CryptographicException>(() => AgentUpgradeProtocol.Verify(Sign(release, Publisher), pem, Now));
    }
}

public class ContractRuleTests
{
    /// <summary>
    /// Every section built here is stamped now with status "Available", which passes the section
    /// checks.
    /// </summary>
    static CollectedSection<T> Section<T>(params T[] items) => new(DateTime.UtcNow, "Available", items);

    static InspectionSnapshot Inspection() => new(
        Section(new ServiceInfo("Spooler", "Print Spooler", "Running", "Auto", 1200)),
        Section(new ProcessInfo(4, "System", 1024, 0)),
        Section(new SoftwareInfo("7-Zip", "24.08", "Igor Pavlov", "64-bit")),
        Section(new WindowsEventInfo(10, 7031, "System", "Service Control Manager", "Error", DateTime.UtcNow)));

    [Fact]
    public void InspectionValidationChecksSectionsAndItems()
    {
        Assert.True(InspectionValidation.Valid(Inspection()));
        var good = Inspection();
        // Each case breaks one rule. Null snapshot; Unknown or Unavailable status; a 2-day-old
        // section; a 1001-char note; 1001 items; a blank service name; a negative process ID. Also
        // an ARM64 architecture, a Security log, an Information level, and an event time an hour
        // ahead.
        foreach (var snapshot in new[]
        {
            null,
            good with { Services = good.Services with { Status = "Unknown" } },
            good with { Services = good.Services with { Status = "Unavailable" } },
            good with { Services = good.Services with { CollectedUtc = DateTime.UtcNow.AddDays(-2) } },
            good with { Services = good.Services with { Note = new string('x', 1001) } },
            good with { Services = Section(Enumerable.Repeat(good.Services.Items[0], 1001).ToArray()) },
            good with { Services = Section(new ServiceInfo(" ", "", "Running", "Auto", 1)) },
            good with { Processes = Section(new ProcessInfo(-1, "x", 0, 0)) },
            good with { Software = Section(new SoftwareInfo("x", "1", "p", "ARM64")) },
            good with { Events = Section(new WindowsEventInfo(1, 1, "Security", "p", "Error", null)) },
            good with { Events = Section(new WindowsEventInfo(1, 1, "System", "p", "Information", null)) },
            good with { Events = Section(new WindowsEventInfo(1, 1, "System", "p", "Error", DateTime.UtcNow.AddHours(1))) },
        })
            Assert.False(InspectionValidation.Valid(snapshot));
    }

    [Fact]
    public void UpdateTargetIsValidForWindowsAndMsiTargets()
    {
        // "D" is the hyphenated 36-character form; the "B" (braced) form is refused below.
        var id = Guid.NewGuid().ToString("D");
        // A Windows target needs a non-empty D-form Guid and a nonzero number. An MSI target needs
        // 64 uppercase hex digits and zero. Any other kind, such as winget, is refused.
        Assert.True(new UpdateTarget("Windows", id, 200).IsValid());
        Assert.True(new UpdateTarget("MSI", new string('F', 64), 0).IsValid());
        foreach (var target in new[]
        {
            new UpdateTarget("Windows", Guid.Empty.ToString("D"), 1), new UpdateTarget("Windows", id, 0),
            new UpdateTarget("Windows", Guid.NewGuid().ToString("B"), 1), new UpdateTarget("MSI", new string('f', 64), 0),
            new UpdateTarget("MSI", new string('F', 63), 0), new UpdateTarget("MSI", new string('F', 64), 1),
            new UpdateTarget("winget", id, 1),
        })
            Assert.False(target.IsValid());
    }

    [Fact]
    public void AcknowledgementCoversOnlyEveryObservationOfItsBatch()
    {
        var session = Guid.NewGuid();
        // Batch of three observations in one session with sequence numbers 1 to 3.
        var batch = new TelemetryBatch(TelemetryProtocol.Version, Guid.NewGuid(),
            Enumerable.Range(1, 3).Select(i => new TelemetryObservation(Guid.NewGuid(), session, i, DateTimeOffset.UtcNow)).ToArray());
        // The ID must match, and the three counts must sum to the batch's observation count
        // without any being negative. For example, 1+1+1=3 covers, 2+0+0=2 falls short, and
        // 4-1+0=3 fails on the negative count.
        Assert.True(new TelemetryAcknowledgement(batch.BatchId, 1, 1, 1).Covers(batch));
        Assert.False(new TelemetryAcknowledgement(Guid.NewGuid(), 3, 0, 0).Covers(batch));
        Assert.False(new TelemetryAcknowledgement(batch.BatchId, 2, 0, 0).Covers(batch));
        Assert.False(new TelemetryAcknowledgement(batch.BatchId, 4, -1, 0).Covers(batch));
    }

    [Fact]
    public void CommandsAreSupportedExactlyAndManagementExcludesSessions()
    {
        // The literal "rustdesk.status" must be supported even though no constant is used for it
        // here.
        foreach (var command in new[] { Commands.Refresh, Commands.Inspect, RemoteCommands.Create, "rustdesk.status",
            UpdateCommands.Scan, UpdateCommands.Install, MaintenanceCommands.Reboot, MaintenanceCommands.Volumes, AgentUpgradeProtocol.Command })
            Assert.True(Commands.IsSupported(command));
        // Being an MSI update target kind does not make "updates.msi" a supported command.
        Assert.False(Commands.IsSupported("updates.msi"));
        Assert.False(Commands.IsSupported("powershell.run"));
        // Password rotation counts as management; session create and end do not, nor does an
        // unknown rustdesk command.
        Assert.True(RemoteCommands.Management("rustdesk.rotate_password"));
        Assert.False(RemoteCommands.Management(RemoteCommands.Create));
        Assert.False(RemoteCommands.Management(RemoteCommands.End));
        Assert.False(RemoteCommands.Management("rustdesk.shell"));
    }
}
