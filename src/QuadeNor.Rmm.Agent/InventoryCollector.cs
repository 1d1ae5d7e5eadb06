/*
 * Captures one inventory: First runs a WMI query and returns its first instance or throws
 * ManagementException, and Capture combines those with drive, network and Environment values. The
 * system, BIOS, OS and CPU queries are not guarded, so if one fails the whole capture throws. The
 * optional Windows facts go through Read, which turns the listed exceptions into null. LastBoot
 * and Version are static so other code can use them without a capture.
 */
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using QuadeNor.Rmm.Contracts;

namespace QuadeNor.Rmm.Agent;

/// <summary>Hardware and Windows inventory from WMI, the registry and the network stack.</summary>
[SupportedOSPlatform("windows")]
public sealed class InventoryCollector
{
    /// <summary>The agent's own three-part version.</summary>
    public static string Version { get; } = typeof(InventoryCollector).Assembly.GetName().Version!.ToString(3);

    /// <summary>When Windows last started, from Win32_OperatingSystem.</summary>
    public static DateTimeOffset LastBoot() => Boot(First("Win32_OperatingSystem", "LastBootUpTime"));

    public InventorySnapshot Capture()
    {
        var system = First("Win32_ComputerSystem", "Manufacturer, Model");
        var bios = First("Win32_BIOS", "SerialNumber, SMBIOSBIOSVersion");
        var os = First("Win32_OperatingSystem", "Caption, BuildNumber, LastBootUpTime, TotalVisibleMemorySize, FreePhysicalMemory");
        var cpu = First("Win32_Processor", "Name, LoadPercentage");
        // Only fixed drives that are ready are listed, since TotalSize throws on a drive that is
        // not ready.
        var disks = DriveInfo.GetDrives().Where(x => x.DriveType == DriveType.Fixed && x.IsReady)
            .Select(x => new DiskInfo(x.Name, x.TotalSize, x.AvailableFreeSpace)).ToArray();
        // Adapters that are up, except loopback, with every unicast address as text.
        var networks = NetworkInterface.GetAllNetworkInterfaces()
            .Where(x => x.OperationalStatus == OperationalStatus.Up && x.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(x => new NetworkInfo(x.Name, x.GetIPProperties().UnicastAddresses.Select(a => a.Address.ToString()).ToArray()))
            .ToArray();
        var windows = new WindowsInventory(
            os["BuildNumber"] as string,
            os["Caption"] as string,
            Read(() => (DateTimeOffset?)Boot(os)),
            bios["SMBIOSBIOSVersion"] as string,
            Read(RestartPending),
            Read(SystemVolumeEncryption),
            Read(() => (bool?)First("MSFT_MpComputerStatus", "RealTimeProtectionEnabled", @"root\Microsoft\Windows\Defender")["RealTimeProtectionEnabled"]));
        return new InventorySnapshot(
            Environment.MachineName, "Windows", Environment.OSVersion.Version.ToString(),
            RuntimeInformation.OSArchitecture.ToString(),
            system["Manufacturer"] as string ?? "", system["Model"] as string ?? "", bios["SerialNumber"] as string ?? "",
            cpu["Name"] as string ?? "", Environment.ProcessorCount,
            Convert.ToInt64(os["TotalVisibleMemorySize"]) * 1024, Convert.ToInt64(os["FreePhysicalMemory"]) * 1024,
            cpu["LoadPercentage"] is { } load ? Convert.ToDouble(load) : null,
            Environment.TickCount64 / 1000, Version, disks, networks, Windows: windows);
    }

    private static ManagementBaseObject First(string wmiClass, string properties, string scope = @"root\cimv2")
    {
        using var searcher = new ManagementObjectSearcher(scope, $"SELECT {properties} FROM {wmiClass}");
        using var results = searcher.Get();
        return results.Cast<ManagementBaseObject>().FirstOrDefault()
            ?? throw new ManagementException(wmiClass + " returned no instance.");
    }

    /// <summary>
    /// WMI gives a DMTF date string; it becomes a local DateTime and is then expressed as UTC.
    /// </summary>
    private static DateTimeOffset Boot(ManagementBaseObject os) =>
        new DateTimeOffset(ManagementDateTimeConverter.ToDateTime((string)os["LastBootUpTime"])).ToUniversalTime();

    private static bool? RestartPending()
    {
        using var servicing = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending");
        using var update = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
        // Either servicing key present means a restart is pending; with both absent the answer is
        // false.
        return servicing is not null || update is not null;
    }

    /// <summary>BitLocker protection of the system volume: "On", "Off" or "Unknown".</summary>
    private static string? SystemVolumeEncryption()
    {
        // Example: a system directory of C:\Windows\System32 gives the root C:\ and then the drive
        // C:, as the volume's DriveLetter holds it.
        var drive = Path.GetPathRoot(Environment.SystemDirectory)!.TrimEnd('\\');
        // The WHERE clause rides on the class name because First places it straight after FROM.
        var volume = First("Win32_EncryptableVolume WHERE DriveLetter = '" + drive + "'", "ProtectionStatus",
            @"root\CIMV2\Security\MicrosoftVolumeEncryption");
        // ProtectionStatus 0 means off and 1 on; any other value is reported as Unknown.
        return Convert.ToUInt32(volume["ProtectionStatus"]) switch { 0 => "Off", 1 => "On", _ => "Unknown" };
    }

    /// <summary>One optional Windows fact, null where this account or this edition cannot read it.</summary>
    private static T? Read<T>(Func<T?> read)
    {
        try { return read(); }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException
            or System.Security.SecurityException or IOException or InvalidCastException or FormatException or ArgumentException) { return default; }
    }
}
