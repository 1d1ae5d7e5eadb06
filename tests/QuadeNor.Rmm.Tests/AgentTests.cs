/*
 * Unit tests for the agent's parts. They cover BrokerWire framing, RebootOperation's journal
 * across instances, the checks in AgentUpgrade.Extract, the session rules of RemoteSessionEngine
 * under a fake clock, RustDeskVersion parsing and MsiUpdates catalog validation. Classes that
 * touch the disk create a temporary folder per instance and delete it in Dispose. xUnit builds a
 * new instance for each test, so no files pass between tests.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Time.Testing;
using QuadeNor.Rmm.Agent;
using QuadeNor.Rmm.Contracts;

namespace QuadeNor.Rmm.Tests;

public class BrokerWireTests
{
    [Fact]
    public async Task CarriesEachMessageAcrossAStreamAndBack()
    {
        using var stream = new MemoryStream();
        var request = new RemoteBrokerRequest(new SignedJob("payload", "signature"), true);
        // Two messages are written back to back. The reads must return them in order, so each read
        // has to stop at the end of its own message.
        await BrokerWire.Write(stream, request, CancellationToken.None);
        await BrokerWire.Write(stream, new RemoteBrokerRequest(), CancellationToken.None);
        stream.Position = 0;
        Assert.Equal(request, await BrokerWire.Read<RemoteBrokerRequest>(stream, CancellationToken.None));
        Assert.Equal(new RemoteBrokerRequest(), await BrokerWire.Read<RemoteBrokerRequest>(stream, CancellationToken.None));
    }

    [Fact]
    public async Task RefusesOverLongAndTruncatedMessages()
    {
        // The 200-character payload goes over the 100-byte limit given to both Write and Read, so
        // each side must refuse it on its own.
        var request = new RemoteBrokerRequest(new SignedJob(new string('x', 200), "signature"));
        await Assert.ThrowsAsync<InvalidDataException>(() => BrokerWire.Write(new MemoryStream(), request, CancellationToken.None, 100));
        using var stream = new MemoryStream();
        await BrokerWire.Write(stream, request, CancellationToken.None);
        stream.Position = 0;
        await Assert.ThrowsAsync<InvalidDataException>(() => BrokerWire.Read<RemoteBrokerRequest>(stream, CancellationToken.None, 100));
        // Dropping the last 10 bytes cuts the message short. ThrowsAnyAsync also accepts
        // subclasses of IOException such as EndOfStreamException.
        using var truncated = new MemoryStream(stream.ToArray()[..^10]);
        await Assert.ThrowsAnyAsync<IOException>(() => BrokerWire.Read<RemoteBrokerRequest>(truncated, CancellationToken.None));
    }
}

public sealed class RebootOperationTests : IDisposable
{
    readonly string journal = Directory.CreateTempSubdirectory("reboot-").FullName;
    readonly FakeTimeProvider clock = new(DateTimeOffset.UtcNow);
    /// <summary>
    /// Boot time starts five hours back and is mutable, so a test simulates a restart by moving it
    /// to now.
    /// </summary>
    DateTimeOffset boot = DateTimeOffset.UtcNow.AddHours(-5);
    readonly List<int> scheduled = [];

    public void Dispose() => Directory.Delete(journal, true);

    /// <summary>
    /// Every job shares the nonce "n-1", so the nonce echoed by a repeated run can be checked.
    /// </summary>
    static JobPayload Job() => new(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), MaintenanceCommands.Reboot, "n-1",
        DateTime.UtcNow, DateTime.UtcNow.AddMinutes(5));

    [Fact]
    public void SchedulesOnceAndAnswersRestartedAfterALaterBoot()
    {
        // The scheduler delegate is scheduled.Add, so the list records each notice length the
        // operation requests.
        var power = new RebootOperation(journal, () => boot, scheduled.Add, clock);
        var job = Job();
        Assert.Equal("RestartScheduled", power.Run(job).Outcome.Stage);
        Assert.Equal([MaintenanceCommands.RebootNoticeSeconds], scheduled);
        // A second run of the same job with the same boot time reports the schedule again and
        // requests no new restart.
        var again = power.Run(job);
        Assert.Equal("RestartScheduled", again.Outcome.Stage);
        Assert.Equal("n-1", again.Nonce);
        Assert.Single(scheduled);
        boot = DateTimeOffset.UtcNow;
        // A fresh instance over the same journal folder, with a later boot time, answers
        // Restarted. The state therefore comes from the journal on disk, not from memory.
        Assert.Equal("Restarted", new RebootOperation(journal, () => boot, scheduled.Add, clock).Run(job).Outcome.Stage);
        Assert.Single(scheduled);
    }

    [Fact]
    public void AnswersASchedulingFailureWithoutRetrying()
    {
        var attempts = 0;
        // This scheduler always throws and counts its calls.
        var power = new RebootOperation(journal, () => boot, _ => { attempts++; throw new IOException("refused"); }, clock);
        var job = Job();
        Assert.Equal("RestartFailed", power.Run(job).Outcome.Stage);
        boot = DateTimeOffset.UtcNow;
        // After the failure, even a later boot still gives RestartFailed, and the attempt count
        // stays at 1.
        Assert.Equal("RestartFailed", power.Run(job).Outcome.Stage);
        Assert.Equal(1, attempts);
    }
}

public sealed class AgentUpgradeExtractTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("upgrade-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>A release zip holding the agent's own assembly and the files the updater requires, changed by the test.</summary>
    string Package(Action<ZipArchive>? change = null, params string[] leaveOut)
    {
        var path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".zip");
        using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            var files = new Dictionary<string, byte[]>
            {
                ["QuadeNor.Rmm.Agent.dll"] = File.ReadAllBytes(typeof(InventoryCollector).Assembly.Location),
                ["QuadeNor.Rmm.Agent.exe"] = [1], ["hostfxr.dll"] = [1], ["coreclr.dll"] = [1],
                ["QuadeNor.Rmm.Agent.deps.json"] = "{}"u8.ToArray(), ["QuadeNor.Rmm.Agent.runtimeconfig.json"] = "{}"u8.ToArray(),
            };
            // Files named in leaveOut are skipped first; the change callback then adds extra
            // entries to the finished archive.
            foreach (var (name, bytes) in files.Where(x => !leaveOut.Contains(x.Key)))
                using (var stream = archive.CreateEntry(name).Open()) stream.Write(bytes);
            change?.Invoke(archive);
        }
        return path;
    }

    string Target() => Path.Combine(folder, Guid.NewGuid().ToString("N"));

    [Fact]
    public void AcceptsACompletePackageOfTheAgentsOwnAssembly()
    {
        var target = Target();
        AgentUpgrade.Extract(Package(), target, InventoryCollector.Version);
        Assert.True(File.Exists(Path.Combine(target, "QuadeNor.Rmm.Agent.exe")));
    }

    [Fact]
    public void RefusesUnsafeNamesLinksMissingFilesAndAnotherVersion()
    {
        // In order: a name that climbs out of the target, an entry in a subfolder, a script, an
        // entry whose external attributes mark it as a link, and a package without coreclr.dll.
        var packages = new[]
        {
            Package(a => a.CreateEntry("../evil.dll")),
            Package(a => a.CreateEntry("runtimes/evil.dll")),
            Package(a => a.CreateEntry("setup.ps1")),
            Package(a => a.CreateEntry("linked.dll").ExternalAttributes = unchecked((int)0xA1FF0000)),
            Package(null, "coreclr.dll"),
        };
        foreach (var package in packages)
            Assert.Throws<InvalidDataException>(() => AgentUpgrade.Extract(package, Target(), InventoryCollector.Version));
        Assert.Throws<InvalidDataException>(() => AgentUpgrade.Extract(Package(), Target(), "9.9.9"));
    }
}

public class RemoteSessionEngineTests
{
    /// <summary>
    /// The fake provider always reports itself healthy, keeps the last password it was given and
    /// counts how many times the password was set.
    /// </summary>
    sealed class Provider : RemoteSupportProvider
    {
        public string? Password;
        public int PasswordChanges;
        public Task<RemoteSupportStatus> Status(CancellationToken ct) => Task.FromResult(new RemoteSupportStatus(true, "RustDesk",
            "Healthy", "123456789", "1.4.8", "relay.support.example", DateTime.UtcNow, true, true, true, true, ""));
        public Task Manage(string command, CancellationToken ct) => Task.CompletedTask;
        public Task SetPassword(string password, CancellationToken ct) { Password = password; PasswordChanges++; return Task.CompletedTask; }
    }

    readonly Provider provider = new();
    readonly RemoteLocalState state = new();
    readonly FakeTimeProvider clock = new(DateTimeOffset.UtcNow);
    readonly RSA key = RSA.Create(2048);
    readonly RemoteSessionEngine engine;

    /// <summary>
    /// The callback passed to the engine does nothing here.
    /// </summary>
    public RemoteSessionEngineTests() => engine = new(provider, state, () => { }, clock);

    JobPayload Job(string command, Guid? session = null)
    {
        var id = Guid.NewGuid();
        var now = clock.GetUtcNow().UtcDateTime;
        // A Create job uses its own JobId as the session id; any other command carries the session
        // it was given.
        return new(id, Guid.NewGuid(), Guid.NewGuid(), command, "n-" + id, now, now.AddMinutes(5),
            command == RemoteCommands.Create ? id : session);
    }

    /// <summary>
    /// The engine encrypts credentials for this PEM public key, and the test decrypts them with the
    /// matching private key.
    /// </summary>
    Task<RemoteJobResult> Execute(JobPayload job) => engine.Execute(job, key.ExportSubjectPublicKeyInfoPem(), CancellationToken.None);

    [Fact]
    public async Task CreateSessionSetsAPasswordThatOnlyTheJobKeyOpens()
    {
        var job = Job(RemoteCommands.Create);
        var result = await Execute(job);
        Assert.Equal(("Ready", true, job.JobId), (result.Code, result.Success, state.ActiveId));
        var credential = JsonSerializer.Deserialize<RemoteCredential>(
            key.Decrypt(Convert.FromBase64String(result.EncryptedCredential!), RSAEncryptionPadding.OaepSHA256))!;
        Assert.Equal((job.JobId, provider.Password), (credential.SessionId, credential.Password));
        // The credential expires 30 minutes after the job's CreatedUtc, not after the moment it
        // runs.
        Assert.Equal(job.CreatedUtc.AddMinutes(30), credential.ExpiresUtc);
        // Repeating the job returns the same stored result object and does not set the password
        // again.
        Assert.Same(result, await Execute(job));
        Assert.Equal(1, provider.PasswordChanges);
    }

    [Fact]
    public async Task OneSessionAtATimeAndEndOnlyTheActiveOne()
    {
        var first = Job(RemoteCommands.Create);
        await Execute(first);
        Assert.Equal("SessionBusy", (await Execute(Job(RemoteCommands.Create))).Code);
        // A different command is also refused while a session is active.
        Assert.Equal("SessionBusy", (await Execute(Job("rustdesk.restart"))).Code);
        Assert.Equal("WrongSession", (await Execute(Job(RemoteCommands.End, Guid.NewGuid()))).Code);
        var password = provider.Password;
        var end = await Execute(Job(RemoteCommands.End, first.JobId));
        Assert.Equal(("Revoked", true), (end.Code, end.Success));
        Assert.Null(state.ActiveId);
        // Ending the session sets a new password.
        Assert.NotEqual(password, provider.Password);
        // After the session ends, running the create job again answers SessionRevoked instead of
        // its earlier Ready result.
        Assert.Equal("SessionRevoked", (await Execute(first)).Code);
    }

    [Fact]
    public async Task TickRevokesAfterExpiryAndAtStartup()
    {
        await Execute(Job(RemoteCommands.Create));
        // Before expiry, a tick with false keeps the session.
        await engine.Tick(false, CancellationToken.None);
        Assert.NotNull(state.ActiveId);
        clock.Advance(TimeSpan.FromMinutes(31));
        // 31 minutes is past the 30-minute life. The count of 2 is one change at create plus one
        // at revoke.
        await engine.Tick(false, CancellationToken.None);
        Assert.Null(state.ActiveId);
        Assert.Equal(2, provider.PasswordChanges);

        clock.Advance(TimeSpan.FromMinutes(1));
        await Execute(Job(RemoteCommands.Create));
        // A tick with true revokes the session even before expiry. The count of 4 adds the second
        // create and this revoke.
        await engine.Tick(true, CancellationToken.None);
        Assert.Null(state.ActiveId);
        Assert.Equal(4, provider.PasswordChanges);
    }

    [Fact]
    public async Task AShutdownDuringAToolCommandIsNotKeptAsTheJobsResult()
    {
        // RustDeskProvider runs the tool from Program Files; this one runs until it is killed.
        var tool = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RustDesk", "rustdesk.exe");
        // The fake tool is a shell script with its execute bit set, and SetUnixFileMode throws on
        // Windows, so this test needs a Unix-like system.
        Directory.CreateDirectory(Path.GetDirectoryName(tool)!);
        File.WriteAllText(tool, "#!/bin/sh\nexec sleep 30\n");
        File.SetUnixFileMode(tool, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        try
        {
            var rustDesk = new RemoteSessionEngine(new RustDeskProvider(new ConfigurationBuilder().Build()), state, () => { }, clock);
            // Cancellation fires after 500 ms, while the script is still sleeping for 30 seconds.
            using var shutdown = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
                rustDesk.Execute(Job("rustdesk.uninstall"), key.ExportSubjectPublicKeyInfoPem(), shutdown.Token));
            // The cancelled command left no entry in the stored results.
            Assert.Empty(state.Results);
        }
        finally { Directory.Delete(Path.GetDirectoryName(tool)!, true); }
    }
}

public class RustDeskVersionTests
{
    [Fact]
    public void ParsesBuildSuffixesAndBlocksDowngradesAndUnknownVersions()
    {
        // Surrounding spaces and the "+62" build suffix are dropped before parsing.
        Assert.True(RustDeskVersion.TryParse(" 1.4.8+62 ", out var version));
        Assert.Equal(new Version(1, 4, 8), version);
        Assert.False(RustDeskVersion.TryParse("nightly", out _));
        RustDeskVersion.AssertNoDowngrade("1.4.7", "1.4.8");
        // The first argument is the installed version and the second the new one. A "-beta" suffix
        // on an equal version is not treated as a downgrade.
        RustDeskVersion.AssertNoDowngrade("1.4.8-beta", "1.4.8");
        Assert.Equal("DowngradeBlocked", Assert.Throws<RemoteOperationException>(() => RustDeskVersion.AssertNoDowngrade("1.5.0", "1.4.8")).Message);
        Assert.Equal("UnknownVersionBlocked", Assert.Throws<RemoteOperationException>(() => RustDeskVersion.AssertNoDowngrade(null, "1.4.8")).Message);
    }
}

public sealed class MsiCatalogTests : IDisposable
{
    readonly string catalog = Directory.CreateTempSubdirectory("catalog-").FullName;

    public void Dispose() => Directory.Delete(catalog, true);

    /// <summary>
    /// By default each entry has a random upgrade code, a three-part version and a fixed uppercase
    /// publisher hash.
    /// </summary>
    static object Entry(string sha256, Guid? upgradeCode = null, string version = "2.0.0") => new
    {
        title = "Tool", upgradeCode = upgradeCode ?? Guid.NewGuid(), version, sha256, publisherSha256 = new string('B', 64)
    };

    [Fact]
    public async Task AnswersWithoutACatalogAndRefusesReleasesItDoesNotHold()
    {
        var msi = new MsiUpdates(catalog);
        // An empty folder has no catalog.json, so Scan reports NoCatalog in its second item
        // instead of throwing.
        Assert.Equal("NoCatalog", msi.Scan().Item2);
        // A hash that no catalog holds is blocked before any install is attempted.
        var outcome = await msi.Install(new UpdateTarget("MSI", new string('C', 64), 0), DateTime.UtcNow.AddMinutes(5), CancellationToken.None);
        Assert.Equal("Blocked", outcome.Stage);
    }

    [Fact]
    public void RefusesInvalidOrConflictingCatalogs()
    {
        var code = Guid.NewGuid();
        // In order: a lowercase hash, a two-part version, an empty upgrade code, two entries
        // sharing one upgrade code, a repeated hash, and eleven entries that have distinct
        // uppercase hashes.
        foreach (var entries in new[]
        {
            new[] { Entry(new string('a', 64)) },
            new[] { Entry(new string('A', 64), version: "2.0") },
            new[] { Entry(new string('A', 64), Guid.Empty) },
            new[] { Entry(new string('A', 64), code), Entry(new string('D', 64), code) },
            new[] { Entry(new string('A', 64)), Entry(new string('A', 64)) },
            Enumerable.Range(0, 11).Select(i => Entry(i.ToString("X2").PadLeft(64, 'E'))).ToArray(),
        })
        {
            // Each case overwrites the same catalog.json and is read by a new MsiUpdates, so no
            // case depends on the one before.
            File.WriteAllText(Path.Combine(catalog, "catalog.json"), JsonSerializer.Serialize(entries));
            Assert.Throws<InvalidDataException>(() => new MsiUpdates(catalog).Scan());
        }
    }
}
