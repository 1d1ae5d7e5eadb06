/*
 * Takes periodic samples of CPU, memory, uptime and fixed volumes. CPU load is the busy share of
 * the time between this reading and the previous one, so an instance's first Capture has no CPU
 * value; the previous reading is shared state guarded by gate, so concurrent calls update it one
 * at a time. Memory is null when GlobalMemoryStatusEx fails, and volumes are capped at
 * TelemetryProtocol.MaxVolumes with a flag telling whether every fixed volume fit.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using QuadeNor.Rmm.Contracts;

namespace QuadeNor.Rmm.Agent;

/// <summary>Periodic metric samples: CPU over the time since the previous sample, memory, uptime and fixed volumes.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsMetricCollector
{
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatus
    {
        /// <summary>
        /// Length has to hold the struct's size before GlobalMemoryStatusEx is called, which
        /// Capture sets.
        /// </summary>
        public uint Length, MemoryLoad;
        public ulong TotalPhysical, AvailablePhysical, TotalPageFile, AvailablePageFile, TotalVirtual, AvailableVirtual, AvailableExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetVolumeNameForVolumeMountPointW(string mountPoint, StringBuilder volumeName, int length);

    private readonly object gate = new();
    private (long Idle, long Busy)? previous;

    public MetricSample Capture(string? helperStatus)
    {
        double? cpu = null;
        if (GetSystemTimes(out var idle, out var kernel, out var user))
        {
            // Kernel time includes idle time.
            var busy = kernel + user - idle;
            lock (gate)
            {
                // Example: previous idle 1000 and busy 3000, now idle 1600 and busy 3400; total
                // elapsed is 1000, busy elapsed 400, so CPU is 40.0. A zero or negative elapsed
                // total leaves CPU null.
                if (previous is { } last && busy + idle - last.Busy - last.Idle > 0)
                    cpu = Math.Round(100.0 * (busy - last.Busy) / (busy + idle - last.Busy - last.Idle), 1);
                // The reading is stored even when no CPU value came out, so the next sample
                // measures from here.
                previous = (idle, busy);
            }
        }
        var memory = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
        var memoryRead = GlobalMemoryStatusEx(ref memory);
        var drives = DriveInfo.GetDrives().Where(x => x.DriveType == DriveType.Fixed && x.IsReady).ToArray();
        // Volumes past the cap are dropped, and the sample's flag says whether all fixed drives
        // fit.
        var volumes = drives.Take(TelemetryProtocol.MaxVolumes).Select(Volume).ToArray();
        return new MetricSample(cpu, memoryRead ? (long)memory.TotalPhysical : null, memoryRead ? (long)memory.AvailablePhysical : null,
            Environment.TickCount64 / 1000, volumes, drives.Length <= TelemetryProtocol.MaxVolumes, helperStatus!);
    }

    /// <summary>A volume under its Windows volume GUID path where Windows gives one, else under its mount.</summary>
    private static VolumeSample Volume(DriveInfo drive)
    {
        var name = new StringBuilder(64);
        // Falls back to the mount name, such as C:\, when Windows gives no volume GUID path; the
        // last field says which was used.
        var stable = GetVolumeNameForVolumeMountPointW(drive.Name, name, name.Capacity);
        return new VolumeSample(stable ? name.ToString() : drive.Name, drive.Name, drive.TotalSize, drive.AvailableFreeSpace, stable);
    }
}
