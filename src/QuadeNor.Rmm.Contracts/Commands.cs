/*
 * Names the two inventory commands and decides which command strings are supported.
 */
namespace QuadeNor.Rmm.Contracts;

public static class Commands
{
    public const string Refresh = "inventory.refresh";
    public const string Inspect = "inventory.inspect";

    /// <summary>
    /// The two inventory names match by exact, case-sensitive equality; the other groups answer
    /// through their own lookups.
    /// </summary>
    public static bool IsSupported(string command) =>
        command == Refresh
        || command == Inspect
        || RemoteCommands.All.Contains(command)
        || UpdateCommands.Includes(command)
        || MaintenanceCommands.Includes(command)
        || command == AgentUpgradeProtocol.Command;
}
