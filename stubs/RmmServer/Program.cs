// Stand-in for the QuadeNor RMM server, which is not part of this project. It keeps one tenant in
// memory and does the work of each row of "The server API" in README.md, so that the agent and the setup
// program have something to talk to on this machine; /stub/* are the operator's calls.
// Start: dotnet run --project stubs/RmmServer -- --urls http://127.0.0.1:5080
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QuadeNor.Rmm.Contracts;

var app = WebApplication.CreateBuilder(args).Build();
var tenant = Guid.NewGuid();
using var jobKey = RSA.Create(2048);
using var publisherKey = RSA.Create(2048);
var jobPublicKey = jobKey.ExportSubjectPublicKeyInfoPem();
var gate = new object();
var tokens = new HashSet<string>();
var devices = new Dictionary<Guid, Device>();

string NewToken()
{
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    lock (gate) tokens.Add(token);
    return token;
}

// The enrolled device whose credential the request carries, or null.
Device? Caller(HttpContext http)
{
    var header = http.Request.Headers.Authorization.ToString();
    if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
    var presented = Encoding.UTF8.GetBytes(header["Bearer ".Length..]);
    lock (gate) return devices.Values.FirstOrDefault(d =>
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(d.Credential), presented));
}

IResult AsDevice(HttpContext http, Func<Device, IResult> handle)
{
    var device = Caller(http);
    if (device is null) return Results.Unauthorized();
    lock (gate) return handle(device);
}

app.MapGet("/health", () => new { service = "QuadeNor RMM" });
app.MapGet("/agent/v1/update-signing-key", () => new { publicKey = jobPublicKey });

app.MapPost("/agent/v1/enroll", (EnrollRequest request) =>
{
    lock (gate)
    {
        if (!tokens.Remove(request.Token)) return Results.Unauthorized();
        var device = new Device(Guid.NewGuid(), request.ComputerName, Convert.ToHexString(RandomNumberGenerator.GetBytes(32)));
        devices[device.Id] = device;
        return Results.Ok(new EnrollResponse(device.Id, tenant, device.Credential, jobPublicKey));
    }
});

app.MapPost("/agent/v1/presence", (HttpContext http, PresenceRequest presence) =>
    AsDevice(http, d => { d.Presence = presence; return Results.Ok(); }));

app.MapPost("/agent/v1/heartbeat", (HttpContext http, HeartbeatRequest heartbeat) =>
    AsDevice(http, d => { d.Heartbeat = heartbeat; return Results.Ok(new HeartbeatResponse(DateTime.UtcNow, 60)); }));

app.MapGet("/agent/v1/jobs", (HttpContext http) => AsDevice(http, d => Results.Ok(d.Jobs.Values
    .Where(j => j.Result is null && j.Payload.ExpiresUtc > DateTime.UtcNow).Select(j => j.Signed).ToArray())));

app.MapPost("/agent/v1/jobs/{jobId:guid}/result", (HttpContext http, Guid jobId, JsonElement result) => AsDevice(http, d =>
{
    if (!d.Jobs.TryGetValue(jobId, out var job) || !result.TryGetProperty("nonce", out var nonce)
        || nonce.GetString() != job.Payload.Nonce) return Results.NotFound();
    job.Result = result.Clone();
    if (result.TryGetProperty("encryptedCredential", out var sealedCredential) && sealedCredential.GetString() is { } text)
        job.Credential = JsonSerializer.Deserialize<RemoteCredential>(
            jobKey.Decrypt(Convert.FromBase64String(text), RSAEncryptionPadding.OaepSHA256));
    return Results.Ok();
}));

app.MapPost("/agent/v1/jobs/{jobId:guid}/agent-package", (Guid jobId, PackageRequest request) =>
{
    lock (gate)
    {
        var job = devices.Values.Select(d => d.Jobs.GetValueOrDefault(jobId)).FirstOrDefault(j => j is not null);
        return job?.PackagePath is { } path && job.Payload.Nonce == request.Nonce && job.PackageSha256 == request.Sha256
            ? Results.File(path, "application/zip") : Results.NotFound();
    }
});

app.MapPost("/agent/telemetry", async (HttpContext http) =>
{
    var device = Caller(http);
    if (device is null) return Results.Unauthorized();
    using var body = new MemoryStream();
    var buffer = new byte[16384];
    int read;
    while ((read = await http.Request.Body.ReadAsync(buffer)) > 0)
    {
        body.Write(buffer, 0, read);
        if (body.Length > TelemetryProtocol.MaxBatchBytes) return Results.BadRequest();
    }
    TelemetryBatch? batch;
    try { batch = JsonSerializer.Deserialize<TelemetryBatch>(body.ToArray(), JsonSerializerOptions.Web); }
    catch (JsonException) { return Results.BadRequest(); }
    if (batch is not { Version: TelemetryProtocol.Version, Observations.Length: >= 1 and <= TelemetryProtocol.MaxObservations })
        return Results.BadRequest();
    lock (gate)
    {
        var committed = batch.Observations.Count(o => device.Observations.TryAdd(o.Id, o));
        return Results.Ok(new TelemetryAcknowledgement(batch.BatchId, committed, batch.Observations.Length - committed, 0));
    }
});

app.MapPost("/stub/tokens", () => new { token = NewToken() });

app.MapPost("/stub/devices/{id:guid}/jobs", (Guid id, StubJob request) =>
{
    if (!Commands.IsSupported(request.Command)) return Results.BadRequest(new { error = "Unsupported command." });
    var now = DateTime.UtcNow;
    var jobId = Guid.NewGuid();
    SignedAgentRelease? release = null;
    string? sha256 = null;
    if (request.Command == AgentUpgradeProtocol.Command)
    {
        if (!File.Exists(request.PackagePath) || request.Version is null)
            return Results.BadRequest(new { error = "Give the absolute packagePath of an existing zip and its version." });
        var bytes = File.ReadAllBytes(request.PackagePath);
        sha256 = Convert.ToHexString(SHA256.HashData(bytes));
        var manifest = JsonSerializer.Serialize(new AgentRelease(AgentUpgradeProtocol.Product, AgentUpgradeProtocol.Platform,
            request.Version, AgentUpgradeProtocol.Protocol, AgentUpgradeProtocol.UpdaterVersion, sha256, bytes.Length, now.AddDays(1)));
        release = new(manifest, Convert.ToBase64String(publisherKey.SignData(Encoding.UTF8.GetBytes(manifest),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pss)));
    }
    var payload = new JobPayload(jobId, tenant, id, request.Command, Convert.ToHexString(RandomNumberGenerator.GetBytes(16)),
        now, now.AddMinutes(10), request.Command == RemoteCommands.Create ? jobId : request.SessionId, request.Update, release);
    lock (gate)
    {
        if (!devices.TryGetValue(id, out var device)) return Results.NotFound();
        device.Jobs[jobId] = new Job(payload, JobCrypto.Sign(payload, jobKey))
        { PackagePath = request.PackagePath is null ? null : Path.GetFullPath(request.PackagePath), PackageSha256 = sha256 };
        return Results.Ok(new { jobId });
    }
});

app.MapGet("/stub/devices", () =>
{
    lock (gate) return devices.Values.Select(d => new
    {
        d.Id, d.ComputerName, d.Presence, d.Heartbeat, Observations = d.Observations.Values.OrderBy(o => o.Sequence).ToArray(),
        Jobs = d.Jobs.Values.Select(j => new { j.Payload.JobId, j.Payload.Command, j.Result, SessionPassword = j.Credential?.Password }).ToArray()
    }).ToArray();
});

app.MapGet("/stub/publisher.pem", () => Results.Text(publisherKey.ExportSubjectPublicKeyInfoPem()));

Console.WriteLine($"Enrollment token: {NewToken()}");
app.Run();

sealed class Device(Guid id, string computerName, string credential)
{
    public Guid Id { get; } = id;
    public string ComputerName { get; } = computerName;
    public string Credential { get; } = credential;
    public PresenceRequest? Presence { get; set; }
    public HeartbeatRequest? Heartbeat { get; set; }
    public Dictionary<Guid, TelemetryObservation> Observations { get; } = [];
    public Dictionary<Guid, Job> Jobs { get; } = [];
}

sealed class Job(JobPayload payload, SignedJob signed)
{
    public JobPayload Payload { get; } = payload;
    public SignedJob Signed { get; } = signed;
    public JsonElement? Result { get; set; }
    public RemoteCredential? Credential { get; set; }
    public string? PackagePath { get; init; }
    public string? PackageSha256 { get; init; }
}

record PackageRequest(string Nonce, string Sha256);
record StubJob(string Command, UpdateTarget? Update = null, Guid? SessionId = null, string? PackagePath = null, string? Version = null);
