/*
 * Counts hits, timeouts and exceptions per probe name in concurrent, case-insensitive
 * dictionaries, and renders each set of counts as one summary string sorted by name, so recording
 * and formatting can happen from parallel probes.
 */
using System.Collections.Concurrent;

namespace AlveTia.Infrastructure.Services;

internal sealed class DiscoveryScanTelemetry
{
	private readonly ConcurrentDictionary<string, int> _hits = new(StringComparer.OrdinalIgnoreCase);
	private readonly ConcurrentDictionary<string, int> _timeouts = new(StringComparer.OrdinalIgnoreCase);
	private readonly ConcurrentDictionary<string, int> _exceptions = new(StringComparer.OrdinalIgnoreCase);

	public void RecordHit(string probeName)
	{
		// AddOrUpdate starts an unseen name at 1 and otherwise increments it; under contention the
		// update lambda may be run again.
		_hits.AddOrUpdate(probeName, 1, static (_, current) => current + 1);
	}

	public void RecordTimeout(string probeName)
	{
		_timeouts.AddOrUpdate(probeName, 1, static (_, current) => current + 1);
	}

	public void RecordException(string probeName)
	{
		_exceptions.AddOrUpdate(probeName, 1, static (_, current) => current + 1);
	}

	public string FormatHits()
	{
		return Format(_hits);
	}

	public string FormatTimeouts()
	{
		return Format(_timeouts);
	}

	public string FormatExceptions()
	{
		return Format(_exceptions);
	}

	private static string Format(ConcurrentDictionary<string, int> counts)
	{
		// An empty set gives "none"; otherwise the output looks like "icmp:3, snmp:1", ordered by
		// name ignoring case.
		if (counts.IsEmpty)
		{
			return "none";
		}

		return string.Join(
			", ",
			counts
				.OrderBy(static entry => entry.Key, StringComparer.OrdinalIgnoreCase)
				.Select(static entry => $"{entry.Key}:{entry.Value}"));
	}
}
