/*
 * Records for an update broker's reply: a job result carries a scan of update items plus an
 * outcome, and each item's target checks its own identifier.
 */
using System;
using System.Linq;

namespace QuadeNor.Rmm.Contracts;

public record UpdateTarget(string Provider, string Id, int Revision)
{
	/// <summary>
	/// Windows needs a nonzero hyphenated GUID and positive revision; MSI needs exactly 64
	/// uppercase hex characters and revision zero; null Id or any other provider fails.
	/// </summary>
	public bool IsValid() => Provider switch
	{
		"Windows" =>
			Guid.TryParseExact(Id, "D", out var parsed)
			&& parsed != Guid.Empty
			&& Revision > 0,
		"MSI" =>
			Id is { Length: 64 }
			&& Id.All(char.IsAsciiHexDigit)
			&& Id == Id.ToUpperInvariant()
			&& Revision == 0,
		_ => false
	};
}

public record UpdateItem(
	UpdateTarget Target,
	string Title,
	string? Reference,
	string? InstalledVersion,
	string? AvailableVersion,
	string State);

public record UpdateScan(
	DateTimeOffset ObservedUtc,
	string WindowsStatus,
	string SoftwareStatus,
	bool? RestartPending,
	UpdateItem[] Items,
	bool Truncated);

public record UpdateOutcome(
	string Stage,
	string Message,
	int? Code = null,
	bool? RestartRequired = null);

public record UpdateJobResult(
	string Nonce,
	UpdateScan Scan,
	UpdateOutcome Outcome);

public record UpdateBrokerResponse(
	UpdateJobResult Result,
	bool SupportsRestart = false,
	bool SupportsAgentUpgrade = false);
