/*
 * Checks how the energy scope map turns zone parent links and device zone assignments into several
 * sets: per-root device sets, the site's device set, unzoned devices, and devices set aside
 * because an ancestor zone has a meter of its own.
 */
using AlveTia.Core.Helpers;

namespace AlveTia.Tests.Core;

public class EnergyScopeMapTests
{
    [Fact]
    public void Build_UsesAMeteredZonesOwnDevicesAndLeavesItsChildrenOutOfTheSite()
    {
        // Zone 1 has its own meter (device 10) and a child zone 2 with device 20; zone 3 has no
        // meter and a child zone 4 with device 40; device 99 has no zone.
        var zones = new[]
        {
            new EnergyZoneNode(1, null),
            new EnergyZoneNode(2, 1),
            new EnergyZoneNode(3, null),
            new EnergyZoneNode(4, 3),
        };
        var devices = new[]
        {
            new EnergyDeviceNode(10, 1),
            new EnergyDeviceNode(20, 2),
            new EnergyDeviceNode(40, 4),
            new EnergyDeviceNode(99, null),
        };

        var map = EnergyScopeMap.Build(zones, devices);

        // Zone 1 has a device of its own, so only device 10 counts for it, even though child zone
        // 2 holds device 20.
        Assert.Equal(new[] { 10 }, map.DeviceIdsFor(1));
        // Zone 3 has no device, so it takes device 40 from child zone 4, while AttributedZoneFor
        // still names zone 4 as that device's zone.
        Assert.Equal(new[] { 40 }, map.DeviceIdsFor(3));
        Assert.Equal(new[] { 1, 3 }, map.RootZoneIds);
        Assert.Equal(new[] { 99 }, map.UnzonedDeviceIds);
        Assert.Equal(new[] { 10, 40, 99 }, map.SiteDeviceIds.OrderBy(id => id));
        // Device 20 sits under metered zone 1, so it counts neither for a root nor for the site.
        Assert.Equal(new[] { 20 }, map.SupersededDeviceIds);
        Assert.True(map.IsDirectlyMetered(1));
        Assert.False(map.IsDirectlyMetered(3));
        Assert.Equal(4, map.AttributedZoneFor(40));
    }

    [Fact]
    public void Build_TreatsADanglingParentAsARootAndADeviceInAnUnknownZoneAsUnzoned()
    {
        var map = EnergyScopeMap.Build(
            new[] { new EnergyZoneNode(5, 404) },
            new[] { new EnergyDeviceNode(1, 5), new EnergyDeviceNode(2, 777) });

        // Parent 404 is not in the zone list, so zone 5 counts as a root. Zone 777 is unknown, so
        // device 2 is unzoned yet still part of the site.
        Assert.Equal(new[] { 5 }, map.RootZoneIds);
        Assert.Equal(new[] { 2 }, map.UnzonedDeviceIds);
        Assert.Equal(new[] { 1, 2 }, map.SiteDeviceIds);
    }

    [Fact]
    public void Build_StopsAtACycleInTheParentLinks()
    {
        var map = EnergyScopeMap.Build(
            new[] { new EnergyZoneNode(1, 2), new EnergyZoneNode(2, 1) },
            new[] { new EnergyDeviceNode(7, 2) });

        // Zones 1 and 2 name each other as parent, so neither is a root. Still, the build returns,
        // and device 7 in zone 2 is reported for zone 1.
        Assert.Equal(new[] { 7 }, map.DeviceIdsFor(1));
        Assert.Empty(map.RootZoneIds);
    }
}
