namespace QuadeNor.Rmm.Contracts;

/// <summary>
/// Command kinds raised by the datto-winget-management extension module.
/// Update execution stays outside the agent's core dispatch switch: these
/// kinds travel through the generic command envelope, are recognized by the
/// datto-winget-management command route, and are invisible to agents that
/// predate it.
/// </summary>
/// <remarks>
/// Wire values are deliberately the same literals declared in the extension
/// manifest's commands list (datto-winget-management-1.0.json).
/// </remarks>
public static class UpdateCommands
{
    /// <summary>Gather upgradable third-party packages and submit the sanitized result.</summary>
    public const string Scan = "updates.scan";

    /// <summary>Execute the vendor-approved install arguments for one identified package.</summary>
    public const string Install = "updates.install";

    /// <summary>True for exactly the command kinds this module owns.</summary>
    public static bool Includes(string command) => command is Scan or Install;
}
