/*
 * Checks a named pipe's peer by process id: it asks the pipe for the process id at the other end
 * and compares it with the id the service control manager reports for a running service. Verify
 * serves the connecting side, checking a helper service, and throws on mismatch; VerifyAgent
 * serves the listening side, checking the agent service, and returns a bool. A stopped or missing
 * service yields 0, and a zero peer id is refused before the comparison.
 */
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace QuadeNor.Rmm.Agent;

/// <summary>Checks that the process at the other end of a helper pipe is the running Windows service expected there.</summary>
[SupportedOSPlatform("windows")]
internal static class BrokerPeer
{
    private const string AgentService = "QuadeNorRmmAgent";

    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatusProcess
    {
        /// <summary>
        /// Field order matches the Win32 SERVICE_STATUS_PROCESS layout, which QueryServiceStatusEx
        /// fills when asked with level 0.
        /// </summary>
        public uint ServiceType, CurrentState, ControlsAccepted, Win32ExitCode, ServiceSpecificExitCode,
            CheckPoint, WaitHint, ProcessId, ServiceFlags;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint processId);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint processId);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenSCManagerW(string? machine, string? database, uint access);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenServiceW(IntPtr manager, string name, uint access);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatusEx(IntPtr service, int level, out ServiceStatusProcess status, int size, out int needed);
    [DllImport("advapi32.dll")]
    private static extern bool CloseServiceHandle(IntPtr handle);

    public static void Verify(NamedPipeClientStream pipe, string service)
    {
        // Any failure fails the check: the pipe query failing, a zero id, or an id that differs
        // from the service's current process.
        if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var process) || process == 0 || process != ServiceProcess(service))
            throw new UnauthorizedAccessException("The helper pipe is not served by the " + service + " service.");
    }

    public static bool VerifyAgent(NamedPipeServerStream pipe) =>
        GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var process) && process != 0 && process == ServiceProcess(AgentService);

    /// <summary>The process id of a running service from the service control manager, or 0.</summary>
    private static uint ServiceProcess(string name)
    {
        // The Win32 values SC_MANAGER_CONNECT, SERVICE_QUERY_STATUS and SERVICE_RUNNING; only
        // connect and query rights are requested.
        const uint connect = 0x0001, queryStatus = 0x0004, running = 4;
        var manager = OpenSCManagerW(null, null, connect);
        if (manager == IntPtr.Zero) return 0;
        try
        {
            var service = OpenServiceW(manager, name, queryStatus);
            if (service == IntPtr.Zero) return 0;
            try
            {
                // A service in any state other than running gives 0, which never matches a peer
                // id.
                return QueryServiceStatusEx(service, 0, out var status, Marshal.SizeOf<ServiceStatusProcess>(), out _)
                    && status.CurrentState == running ? status.ProcessId : 0;
            }
            finally { CloseServiceHandle(service); }
        }
        finally { CloseServiceHandle(manager); }
    }
}
