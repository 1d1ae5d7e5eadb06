/*
 * Records for one installed-software entry and one Windows event, whose creation time may be
 * absent.
 */
namespace QuadeNor.Rmm.Contracts;

public record SoftwareInfo(string Name, string Version, string Publisher, string Architecture);

public record WindowsEventInfo(long RecordId, int EventId, string Channel, string Provider, string Level, DateTime? TimeCreatedUtc);
