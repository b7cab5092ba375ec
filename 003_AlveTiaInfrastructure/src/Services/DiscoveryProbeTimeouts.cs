/*
 * Turns a configured probe timeout into a general probe timeout and a separate SNMP walk timeout
 * that is never shorter than 2000 ms.
 */
namespace AlveTia.Infrastructure.Services;

internal readonly record struct DiscoveryProbeTimeouts(
	int EffectiveTimeoutMs,
	int SnmpWalkTimeoutMs)
{
	private const int DefaultConfiguredTimeoutMs = 1500;
	private const int MinimumEffectiveTimeoutMs = 500;
	private const int MinimumSnmpWalkTimeoutMs = 2000;

	public static DiscoveryProbeTimeouts FromConfiguredTimeout(int configuredTimeoutMs)
	{
		// Zero or negative falls back to 1500; for example, 300 is raised to 500 and its SNMP walk
		// gets 2000.
		int effectiveTimeoutMs = configuredTimeoutMs > 0
			? configuredTimeoutMs
			: DefaultConfiguredTimeoutMs;
		effectiveTimeoutMs = Math.Max(MinimumEffectiveTimeoutMs, effectiveTimeoutMs);

		int snmpWalkTimeoutMs = Math.Max(
			MinimumSnmpWalkTimeoutMs,
			effectiveTimeoutMs);

		return new DiscoveryProbeTimeouts(
			effectiveTimeoutMs,
			snmpWalkTimeoutMs);
	}
}
