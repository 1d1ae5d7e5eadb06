/*
 * Names the maintenance command strings: one reboot and four PowerShell diagnostic queries.
 * Includes accepts exactly these five strings, and IsDiagnostic picks out only the four queries.
 */
namespace QuadeNor.Rmm.Contracts;

public static class MaintenanceCommands
{
    public const string Reboot = "system.reboot";
    public const string System = "powershell.system";
    public const string Services = "powershell.services";
    public const string Processes = "powershell.processes";
    public const string Volumes = "powershell.volumes";
    public const int RebootNoticeSeconds = 60;

    public static bool IsDiagnostic(string command) => command
        is System or Services or Processes or Volumes;

    public static bool Includes(string command) => command == Reboot || IsDiagnostic(command);
}
