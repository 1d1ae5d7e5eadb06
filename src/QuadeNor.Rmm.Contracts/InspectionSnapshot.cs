/*
 * Bundles the four collected sections (services, processes, software, events) into one inspection
 * record.
 */
namespace QuadeNor.Rmm.Contracts;

public record InspectionSnapshot(
    CollectedSection<ServiceInfo> Services,
    CollectedSection<ProcessInfo> Processes,
    CollectedSection<SoftwareInfo> Software,
    CollectedSection<WindowsEventInfo> Events);
