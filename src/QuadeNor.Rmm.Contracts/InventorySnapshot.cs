/*
 * Machine inventory record covering identity, hardware, memory, CPU load, uptime, disks and
 * networks.
 */
namespace QuadeNor.Rmm.Contracts;

/// <summary>
/// The last four members default to null, so callers may omit them and readers must allow for their
/// absence.
/// </summary>
public record InventorySnapshot(
    string ComputerName,
    string Os,
    string OsVersion,
    string Architecture,
    string Manufacturer,
    string Model,
    string SerialNumber,
    string Cpu,
    int LogicalProcessors,
    long TotalMemoryBytes,
    long AvailableMemoryBytes,
    double? CpuPercent,
    long UptimeSeconds,
    string AgentVersion,
    DiskInfo[] Disks,
    NetworkInfo[] Networks,
    string[]? Capabilities = null,
    InspectionSnapshot? Inspection = null,
    RemoteSupportStatus? RemoteSupport = null,
    WindowsInventory? Windows = null);
