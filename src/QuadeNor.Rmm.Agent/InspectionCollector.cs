/*
 * Builds an InspectionSnapshot from four readers: services through WMI, processes, the uninstall
 * entries of both registry views, and the last day's System and Application events. Each reader
 * returns its list and whether it read everything; Section cuts the list to its limit, labels it
 * Available or Partial, and turns the listed exceptions into an Unavailable section, so one
 * failing reader does not lose the others. Each reader sorts before the cut, so the limit keeps
 * the first names or the largest processes. Text fields are clipped to fixed lengths.
 */
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Management;
using System.Runtime.Versioning;
using Microsoft.Win32;
using QuadeNor.Rmm.Contracts;

namespace QuadeNor.Rmm.Agent;

/// <summary>
/// A bounded look at services, processes, installed software and the last day's warnings and errors.
/// Limits and text lengths are those of InspectionValidation.Valid.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class InspectionCollector
{
    private const int MaxServices = 1000, MaxProcesses = 500, MaxSoftware = 1000, MaxEvents = 200;

    public InspectionSnapshot Capture() => new(
        Section(Services, MaxServices), Section(Processes, MaxProcesses),
        Section(Software, MaxSoftware), Section(Events, MaxEvents));

    /// <summary>Runs one reader: "Partial" when cut to its limit or partly unreadable, "Unavailable" when it fails.</summary>
    private static CollectedSection<T> Section<T>(Func<(List<T> Items, bool Complete)> read, int limit)
    {
        try
        {
            var (items, complete) = read();
            // Example: 1200 services with a limit of 1000 give a Partial section holding the first
            // 1000 in name order.
            var partial = !complete || items.Count > limit;
            return new(DateTime.UtcNow, partial ? "Partial" : "Available", items.Take(limit).ToArray(),
                partial ? "Some entries were left out or could not be read." : null);
        }
        catch (Exception ex) when (ex is ManagementException or System.Runtime.InteropServices.COMException
            or UnauthorizedAccessException or EventLogException or IOException or InvalidOperationException
            or System.Security.SecurityException)
        {
            return new(DateTime.UtcNow, "Unavailable", [], "This section could not be read (" + ex.GetType().Name + ").");
        }
    }

    /// <summary>
    /// Example: Clip of a 300-character name with max 256 keeps the first 256; null becomes an
    /// empty string.
    /// </summary>
    private static string Clip(string? value, int max) => value is null ? "" : value.Length <= max ? value : value[..max];

    private static (List<ServiceInfo>, bool) Services()
    {
        using var searcher = new ManagementObjectSearcher("SELECT Name, DisplayName, State, StartMode, ProcessId FROM Win32_Service");
        using var results = searcher.Get();
        // Services without a name are dropped, and sorting ignores case so the limit cuts
        // deterministically.
        var items = results.Cast<ManagementBaseObject>()
            .Where(x => !string.IsNullOrWhiteSpace(x["Name"] as string))
            .Select(x => new ServiceInfo(Clip(x["Name"] as string, 256), Clip(x["DisplayName"] as string, 256),
                Clip(x["State"] as string, 40), Clip(x["StartMode"] as string, 40), (int)Convert.ToUInt32(x["ProcessId"] ?? 0u)))
            .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
        return (items, true);
    }

    private static (List<ProcessInfo>, bool) Processes()
    {
        var items = new List<ProcessInfo>();
        var complete = true;
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                // A process can exit or deny access between listing and reading; that marks the
                // section incomplete instead of failing it.
                try { items.Add(new(process.Id, Clip(process.ProcessName, 256), process.WorkingSet64, process.SessionId)); }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { complete = false; }
            }
        }
        return (items.OrderByDescending(x => x.MemoryBytes).ToList(), complete);
    }

    private static (List<SoftwareInfo>, bool) Software()
    {
        var items = new List<SoftwareInfo>();
        var complete = true;
        // Both the 64-bit and 32-bit registry views are read, so a product registered in both
        // appears twice with different architecture labels.
        foreach (var (view, architecture) in new[] { (RegistryView.Registry64, "64-bit"), (RegistryView.Registry32, "32-bit") })
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var uninstall = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            // A missing uninstall key makes the section Partial but the other view is still read.
            if (uninstall is null) { complete = false; continue; }
            foreach (var name in uninstall.GetSubKeyNames())
            {
                try
                {
                    using var entry = uninstall.OpenSubKey(name);
                    // Entries without a display name or flagged SystemComponent = 1 are skipped
                    // without marking the section incomplete.
                    if (entry?.GetValue("DisplayName") is not string display || string.IsNullOrWhiteSpace(display)
                        || entry.GetValue("SystemComponent") is 1) continue;
                    items.Add(new(Clip(display.Trim(), 256), Clip(entry.GetValue("DisplayVersion") as string, 256),
                        Clip(entry.GetValue("Publisher") as string, 256), architecture));
                }
                catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { complete = false; }
            }
        }
        return (items.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList(), complete);
    }

    /// <summary>Critical, Error and Warning events of the System and Application logs of the last day, newest first.</summary>
    private static (List<WindowsEventInfo>, bool) Events()
    {
        // Levels 1 to 3 are Critical, Error and Warning; 86400000 ms is 24 hours.
        const string query = "*[System[(Level=1 or Level=2 or Level=3) and TimeCreated[timediff(@SystemTime) <= 86400000]]]";
        var items = new List<WindowsEventInfo>();
        var complete = true;
        foreach (var channel in new[] { "System", "Application" })
        {
            using var reader = new EventLogReader(new EventLogQuery(channel, PathType.LogName, query) { ReverseDirection = true });
            for (var count = 0; ; count++)
            {
                using var record = reader.ReadEvent();
                if (record is null) break;
                // At most MaxEvents / 2 = 100 events per channel; a 101st record marks the section
                // Partial, while exactly 100 stays complete, so the two channels never exceed
                // Section's 200 limit.
                if (count == MaxEvents / 2) { complete = false; break; }
                items.Add(new(record.RecordId ?? 0, record.Id, channel, Clip(record.ProviderName, 256),
                    record.Level switch { 1 => "Critical", 2 => "Error", _ => "Warning" }, record.TimeCreated?.ToUniversalTime()));
            }
        }
        return (items.OrderByDescending(x => x.TimeCreatedUtc).ToList(), complete);
    }
}
