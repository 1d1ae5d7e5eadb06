/*
 * Defines remote-support command names and records for status snapshots, job results and session
 * credentials. Management separates upkeep commands from session creation and ending.
 */
namespace QuadeNor.Rmm.Contracts;

public static class RemoteCommands
{
  public const string Create="rustdesk.create_session";
  public const string End="rustdesk.end_session";
  public static readonly string[] All=
    ["rustdesk.status","rustdesk.install","rustdesk.configure","rustdesk.repair","rustdesk.get_id",
     Create,End,"rustdesk.rotate_password","rustdesk.restart","rustdesk.update","rustdesk.uninstall"];
  /// <summary>
  /// True only for values listed in All other than Create and End: "rustdesk.restart" gives true,
  /// while Create and any unlisted string give false.
  /// </summary>
  public static bool Management(string value)=>All.Contains(value)&&value is not(Create or End);
}

public record RemoteSupportStatus(bool Enabled,string Provider,string Status,string Id,string Version,string Server,
  DateTime CheckedUtc,bool Installed,bool ServiceRunning,bool ConfigurationMatches,bool? RelayReachable,
  string Note,Guid? ActiveSessionId=null);

public record RemoteJobResult(string Nonce,bool Success,string Code,RemoteSupportStatus Status,
  string? EncryptedCredential=null,DateTime? CredentialExpiresUtc=null);

public record RemoteCredential(Guid SessionId,string Password,DateTime ExpiresUtc);
