/*
 * Runs remote-support jobs for the agent against an installed RustDesk, with at most one active
 * session recorded in a persisted RemoteLocalState. RemoteSessionEngine checks each job against
 * that state, then calls the provider to set a fresh password, manage the install or report
 * status. It stores each result under its JobId, so a repeated job gets the stored answer, and it
 * calls the save callback after each state change. Tick revokes a recorded session at startup or
 * once it expires. RustDeskProvider does the work by running the RustDesk executable with
 * arguments and controlling its Windows service, and RustDeskVersion parses the version strings it
 * compares.
 */
namespace QuadeNor.Rmm.Agent;
using QuadeNor.Rmm.Contracts;

public sealed class RemoteSessionEngine(RemoteSupportProvider provider,RemoteLocalState state,Action save,TimeProvider clock){
 /// <summary>
 /// In-memory monotonic start and length of the active session, set only by Create, so Tick can
 /// also end a session by elapsed time and not by the wall clock alone.
 /// </summary>
 long started; TimeSpan remaining;
 public RemoteLocalState State{get{return state;}}
 /// <summary>
 /// Sets a newly generated password that is never returned, so any password already handed out
 /// stops working; ActiveId is cleared only after that succeeds, so a failed rotation leaves the
 /// session recorded.
 /// </summary>
 public async Task Revoke(CancellationToken ct){await provider.SetPassword(RemoteProtocol.Password(),ct);state.ActiveId=null;save();}
 public async Task Tick(bool startup,CancellationToken ct){
  // At startup any recorded session is revoked. Otherwise a session ends when the wall clock
  // reaches ExpiresUtc or the monotonic elapsed time reaches the stored span. When no session is
  // recorded, startup still rotates the password if RustDesk is managed and installed.
  if(state.ActiveId!=null&&(startup||clock.GetUtcNow().UtcDateTime>=state.ExpiresUtc||clock.GetElapsedTime(started)>=remaining))await Revoke(ct);
  else if(startup&&!state.Unmanaged&&(await provider.Status(ct)).Installed)await Revoke(ct);
 }
 public async Task<RemoteJobResult> Execute(JobPayload job,string publicKey,CancellationToken ct){
  // A repeated JobId returns the stored result, except that a repeated Create whose session is no
  // longer active reports SessionRevoked with current status.
  if(state.Results.TryGetValue(job.JobId,out var saved))return job.Command==RemoteCommands.Create&&job.RemoteSessionId!=state.ActiveId?new(job.Nonce,false,"SessionRevoked",await Status(ct),null,null):saved.Result;
  RemoteJobResult result;
  try{
   if(job.Command==RemoteCommands.Create){
    // Create is refused when RustDesk is unmanaged, when a session already exists, or unless the
    // session id equals the job id.
    if(state.Unmanaged||job.RemoteSessionId==null||job.RemoteSessionId!=job.JobId||state.ActiveId!=null)throw new RemoteOperationException("SessionBusy");
    if((await Status(ct)).Status!="Healthy")throw new RemoteOperationException("NotHealthy");
    // Sessions last 30 minutes from job creation: created 10:00 gives 10:30, so the job fails with
    // Expired if it is handled at 10:30 or later.
    var expires=job.CreatedUtc.AddMinutes(30);if(expires<=clock.GetUtcNow().UtcDateTime)throw new RemoteOperationException("Expired");
    // The session is saved before the password changes, so if the agent stops here, the next
    // startup Tick revokes it.
    state.ActiveId=job.RemoteSessionId;state.ExpiresUtc=expires;started=clock.GetTimestamp();remaining=expires-clock.GetUtcNow().UtcDateTime;save();
    var password=RemoteProtocol.Password();await provider.SetPassword(password,ct);
    // The password leaves the engine only sealed with the caller's public key.
    result=new RemoteJobResult(job.Nonce,true,"Ready",await Status(ct),RemoteProtocol.Seal(new(state.ActiveId.Value,password,expires),publicKey),expires);
   }
   else if(job.Command==RemoteCommands.End){
    // End with no active session still succeeds as Revoked, so repeating it is harmless.
    if(state.ActiveId!=null&&state.ActiveId!=job.RemoteSessionId)throw new RemoteOperationException("WrongSession");
    if(state.ActiveId!=null)await Revoke(ct);
    result=new RemoteJobResult(job.Nonce,true,"Revoked",await Status(ct),null,null);
   }
   else{
    // Management commands are refused while a session is active.
    if(state.ActiveId!=null)throw new RemoteOperationException("SessionBusy");
    // The Unmanaged flag is saved before the provider runs, so it keeps its new value even if the
    // command then fails.
    if(job.Command=="rustdesk.uninstall"){state.Unmanaged=true;save();}
    else if(job.Command is "rustdesk.install" or "rustdesk.repair"){state.Unmanaged=false;save();}
    // rotate_password never reaches the provider; it is a plain revoke.
    if(job.Command=="rustdesk.rotate_password")await Revoke(ct);else await provider.Manage(job.Command,ct);
    // Rotates the password after commands that may reinstall or reconfigure RustDesk.
    if(job.Command is "rustdesk.install" or "rustdesk.configure" or "rustdesk.repair" or "rustdesk.update")await Revoke(ct);
    result=new RemoteJobResult(job.Nonce,true,"Completed",await Status(ct),null,null);
   }
  }catch(Exception ex) when(ex is not OperationCanceledException){result=new(job.Nonce,false,ex is RemoteOperationException op?op.Message:"OperationFailed",FailureStatus(),null,null);}
  // Failures are stored too, so a retried JobId returns the same failure.
  state.Results[job.JobId]=new(job.ExpiresUtc,result);
  // Drops stored results whose job expiry is more than a day in the past, for example expiry
  // Monday 09:00 is removed on any call after Tuesday 09:00.
  foreach(var id in state.Results.Where(x=>x.Value.ExpiresUtc<clock.GetUtcNow().UtcDateTime.AddDays(-1)).Select(x=>x.Key).ToArray()) state.Results.Remove(id);
  save();return result;
 }
 /// <summary>
 /// Overlays the engine's session and managed flag onto the provider's status.
 /// </summary>
 public async Task<RemoteSupportStatus> Status(CancellationToken ct){return(await provider.Status(ct))with{ActiveSessionId=state.ActiveId,Enabled=!state.Unmanaged};}
 /// <summary>
 /// Built without calling the provider, because the failure may lie there; it reports
 /// RotationFailed while a session is recorded, otherwise CheckFailed.
 /// </summary>
 public RemoteSupportStatus FailureStatus(){return new(!state.Unmanaged,"RustDesk",state.ActiveId==null?"CheckFailed":"RotationFailed",null,null,"relay.support.example",clock.GetUtcNow().UtcDateTime,false,false,false,null,"Remote-support operation could not be verified. Check the helper service and RustDesk policy.",state.ActiveId);}
}

/// <summary>
/// The message is the short code that Execute copies into the failed result.
/// </summary>
public class RemoteOperationException(string code):Exception(code);

public sealed class RustDeskProvider(Microsoft.Extensions.Configuration.IConfiguration config):RemoteSupportProvider{
 /// <summary>
 /// The executable path is fixed under Program Files; Status and Install test this path to decide
 /// whether RustDesk is installed.
 /// </summary>
 public const string ApprovedHash="F0053229FA2A2459C8B86F326C3E7423018A72F010F9758DC21BE171B112D1B2";readonly string executable=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"RustDesk","rustdesk.exe");
 public const string ApprovedVersion="1.4.8";
 /// <summary>
 /// Settings that Configure writes and that Status and Configure read back to confirm.
 /// </summary>
 static readonly Dictionary<string,string> Options=new(){["custom-rendezvous-server"]="relay.support.example",["key"]="RUSTDESK_SERVER_KEY_PLACEHOLDER",["relay-server"]="relay.support.example",["verification-method"]="use-permanent-password"};
 /// <summary>
 /// A missing service throws InvalidOperationException, which is reported as not running.
 /// </summary>
 static bool Running(){try{using var s=new System.ServiceProcess.ServiceController("RustDesk");return s.Status==System.ServiceProcess.ServiceControllerStatus.Running;}catch(InvalidOperationException){return false;}}
 /// <summary>
 /// Runs a program and returns its trimmed standard output.
 /// </summary>
 async Task<string> Run(string path,CancellationToken ct,params string[] args){
  if(!File.Exists(path))throw new RemoteOperationException("NotInstalled");
  var start=new System.Diagnostics.ProcessStartInfo(path){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,WorkingDirectory=Path.GetDirectoryName(path)};
  foreach(var a in args)start.ArgumentList.Add(a);
  // A silent install gets 120 seconds, any other call 20.
  using var process=System.Diagnostics.Process.Start(start)??throw new RemoteOperationException("StartFailed");using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromSeconds(args.Contains("--silent-install")?120:20));
  // Both output streams are read while the process runs, so a full pipe cannot block it.
  var stdout=process.StandardOutput.ReadToEndAsync(timeout.Token);var stderr=process.StandardError.ReadToEndAsync(timeout.Token);
  // Any wait failure kills the process tree; caller cancellation is rethrown as cancellation, and
  // anything else becomes CommandTimeout.
  try{await process.WaitForExitAsync(timeout.Token);}catch{if(!process.HasExited)process.Kill(true);ct.ThrowIfCancellationRequested();throw new RemoteOperationException("CommandTimeout");}
  // A nonzero exit code or more than 32768 characters of output counts as failure.
  var value=(await stdout).Trim();await stderr;if(process.ExitCode!=0||value.Length>32768)throw new RemoteOperationException("CommandFailed");return value;
 }
 public async Task<RemoteSupportStatus> Status(CancellationToken ct){
  var installed=File.Exists(executable);var running=Running();string? id=null;bool matches=false;bool? reachable=null;var version=installed?System.Diagnostics.FileVersionInfo.GetVersionInfo(executable).ProductVersion:null;
  var result=!installed?"NotInstalled":!running?"ServiceStopped":"Healthy";
  // Checks run in order: options, then id, then a 3-second TCP connect, which is marked
  // unreachable only when the caller did not cancel. The first failure picks the result, for
  // example matching options and a valid id with a failed connect give CannotReachServer. A
  // healthy install older than the approved version becomes UpgradeRequired, and any command
  // failure becomes CheckFailed.
  if(installed&&running){try{matches=true;foreach(var entry in Options)if(await Run(executable,ct,"--option",entry.Key)!=entry.Value)matches=false;var raw=await Run(executable,ct,"--get-id");id=RemoteProtocol.ValidId(raw)?raw:null;using var tcp=new System.Net.Sockets.TcpClient();using var deadline=CancellationTokenSource.CreateLinkedTokenSource(ct);deadline.CancelAfter(TimeSpan.FromSeconds(3));try{await tcp.ConnectAsync("relay.support.example",21117,deadline.Token);reachable=true;}catch(Exception ex) when(ex is System.Net.Sockets.SocketException||ex is OperationCanceledException&&!ct.IsCancellationRequested){reachable=false;}result=!matches?"ConfigurationError":id==null?"MissingId":reachable==false?"CannotReachServer":"Healthy";if(result=="Healthy"&&RustDeskVersion.TryParse(version,out var installedVersion)){if(RustDeskVersion.TryParse(config["RustDesk:ApprovedVersion"]??ApprovedVersion,out var approved)&&installedVersion<approved)result="UpgradeRequired";}}catch(RemoteOperationException){matches=false;result="CheckFailed";}}
  return new(true,"RustDesk",result,id,version,"relay.support.example",DateTime.UtcNow,installed,running,matches,reachable,"Relay check is TCP reachability only. A running service does not confirm an active remote connection.",null);
 }
 /// <summary>
 /// A stopped service is restarted first; only the exact output Done! counts as accepted.
 /// </summary>
 public async Task SetPassword(string password,CancellationToken ct){if(File.Exists(executable)&&!Running())await Restart(ct);if(await Run(executable,ct,"--password",password)!="Done!")throw new RemoteOperationException("PasswordChangeRejected");}
 public async Task Manage(string command,CancellationToken ct){
  switch(command){
   case "rustdesk.status" or "rustdesk.get_id":break;
   case "rustdesk.update" or "rustdesk.install":await Install(ct);await Configure(ct);break;
   case "rustdesk.configure":await Configure(ct);break;
   // Repair installs if missing, restarts, and on a configuration failure reinstalls once and
   // configures again.
   case "rustdesk.repair":if(!File.Exists(executable))await Install(ct);await Restart(ct);try{await Configure(ct);}catch(RemoteOperationException){await Install(ct);await Configure(ct);}break;
   case "rustdesk.restart":await Restart(ct);break;
   // Success is judged by the file and service being gone, not by the command's output.
   case "rustdesk.uninstall":await Run(executable,ct,"--uninstall");if(File.Exists(executable)||Running())throw new RemoteOperationException("UninstallUnconfirmed");break;
   default:throw new RemoteOperationException("UnsupportedCommand");
  }
 }
 /// <summary>
 /// Every option is written, then all are read back; any mismatch fails the whole step.
 /// </summary>
 async Task Configure(CancellationToken ct){if(!Running())await Restart(ct);foreach(var o in Options)await Run(executable,ct,"--option",o.Key,o.Value);foreach(var entry in Options)if(await Run(executable,ct,"--option",entry.Key)!=entry.Value)throw new RemoteOperationException("ConfigurationRejected");}
 /// <summary>
 /// Blocks synchronously up to 20 seconds for each transition; a timeout throws the service
 /// controller's own exception, not RemoteOperationException.
 /// </summary>
 public Task Restart(CancellationToken ct){ct.ThrowIfCancellationRequested();using var service=new System.ServiceProcess.ServiceController("RustDesk");if(service.Status!=System.ServiceProcess.ServiceControllerStatus.Stopped){service.Stop();service.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped,TimeSpan.FromSeconds(20));}service.Start();service.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running,TimeSpan.FromSeconds(20));return Task.CompletedTask;}
 async Task Install(CancellationToken ct){
  // Refuses to install when the installed version is newer than the approved one or either version
  // is unreadable.
  if(File.Exists(executable))RustDeskVersion.AssertNoDowngrade(System.Diagnostics.FileVersionInfo.GetVersionInfo(executable).ProductVersion,config["RustDesk:ApprovedVersion"]??ApprovedVersion);
  var expected=config["RustDesk:InstallerSha256"]??ApprovedHash;if(expected.Length!=64||!expected.All(Uri.IsHexDigit))throw new RemoteOperationException("PackageHashRequired");
  var dataPath=config["RustDesk:DataPath"]??throw new RemoteOperationException("MissingPolicy");Directory.CreateDirectory(dataPath);
  // Redirects are disabled, so only the fixed download address is fetched.
  var package=Path.Combine(dataPath,"rustdesk-approved.exe");using var handler=new HttpClientHandler{AllowAutoRedirect=false};using var http=new HttpClient(handler){Timeout=TimeSpan.FromMinutes(3)};
  using var response=await http.GetAsync("https://downloads.support.example/files/rust-host=relay.support.example,key=RUSTDESK_SERVER_KEY_PLACEHOLDER.exe",HttpCompletionOption.ResponseHeadersRead,ct);response.EnsureSuccessStatusCode();
  using var stream=await response.Content.ReadAsStreamAsync(ct);
  using(var file=new FileStream(package,FileMode.Create,FileAccess.Write,FileShare.None)){
   // Aborts once the download passes 100 MiB (104857600 bytes).
   var buffer=new byte[65536];long total=0;int read;while((read=await stream.ReadAsync(buffer,ct))>0){total+=read;if(total>104857600)throw new RemoteOperationException("PackageTooLarge");await file.WriteAsync(buffer.AsMemory(0,read),ct);}
  }
  using(var file=File.OpenRead(package))if(!Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(file,ct)).Equals(expected,StringComparison.OrdinalIgnoreCase))throw new RemoteOperationException("PackageHashMismatch");
  // The product version must equal the approved string exactly, not just parse to the same value.
  if(System.Diagnostics.FileVersionInfo.GetVersionInfo(package).ProductVersion!=(config["RustDesk:ApprovedVersion"]??ApprovedVersion))throw new RemoteOperationException("PackageVersionMismatch");
  await Run(package,ct,"--silent-install");if(!File.Exists(executable))throw new RemoteOperationException("InstallationUnconfirmed");if(!Running())await Restart(ct);
 }
}

public static class RustDeskVersion{
 /// <summary>
 /// Ignores anything after the first + or -, so 1.4.8-beta parses as 1.4.8; on failure the out
 /// value is 0.0.
 /// </summary>
 public static bool TryParse(string? value,out Version version){version=new(0,0);if(String.IsNullOrWhiteSpace(value))return false;if(!Version.TryParse(value.Trim().Split('+','-')[0],out var parsed))return false;version=parsed;return true;}
 /// <summary>
 /// Throws when the installed version is newer than the approved one, because installing the
 /// approved package would downgrade.
 /// </summary>
 public static void AssertNoDowngrade(string? installed,string approved){if(!TryParse(installed,out var current)||!TryParse(approved,out var minimum))throw new RemoteOperationException("UnknownVersionBlocked");if(current>minimum)throw new RemoteOperationException("DowngradeBlocked");}
}
