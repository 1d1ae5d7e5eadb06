namespace QuadeNor.Rmm.Agent;
public sealed class AgentState
{
    public Contracts.EnrollResponse? Identity { get; set; }
    public Dictionary<Guid, CompletedJob> Completed { get; set; } = [];
}
public record CompletedJob(DateTime ExpiresUtc, Contracts.JobResultRequest Result);
public class AgentStateStore
{
    readonly string path;
    public string DataDirectory=>Path.GetDirectoryName(path)!;
    public AgentStateStore(Microsoft.Extensions.Configuration.IConfiguration config){var dir=config["Agent:DataPath"]??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"QuadeNor","RMM");Directory.CreateDirectory(dir);path=Path.Combine(dir,"identity.protected");}
    /// <summary>
    /// A missing file gives an empty state.
    /// </summary>
    public AgentState Load()=>File.Exists(path)?System.Text.Json.JsonSerializer.Deserialize<AgentState>(System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(path),null,System.Security.Cryptography.DataProtectionScope.CurrentUser))??throw new InvalidDataException("Invalid agent identity."):new AgentState();
    public void Save(AgentState state)
    {
        if(state.Identity is {} identity)
        {
            var remote=Path.Combine(Path.GetDirectoryName(path)!,"remote-identity.json");
            // This copy is unencrypted. It is skipped when Identity is null, which leaves any
            // earlier file in place.
            File.WriteAllText(remote+".tmp",System.Text.Json.JsonSerializer.Serialize(new Contracts.RemoteIdentity(identity.DeviceId,identity.TenantId,identity.JobPublicKey)));
            File.Move(remote+".tmp",remote,true);
        }
        // Keeps completed jobs until one day after ExpiresUtc, then removes them from the caller's
        // state.
        foreach(var id in state.Completed.Where(x=>x.Value.ExpiresUtc<DateTime.UtcNow.AddDays(-1)).Select(x=>x.Key).ToArray())state.Completed.Remove(id);
        // CurrentUser scope means only the same Windows user can Load this. Writing to a temp file
        // and then moving it leaves the old file intact if writing fails.
        var bytes=System.Security.Cryptography.ProtectedData.Protect(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(state),null,System.Security.Cryptography.DataProtectionScope.CurrentUser);File.WriteAllBytes(path+".tmp",bytes);File.Move(path+".tmp",path,true);
    }
}
