/*
 * Builds a read-only view of a zone tree in which each zone resolves to the devices that account
 * for its energy. Build links parents to children and resolves each known zone once. A zone with
 * devices of its own reports only those, and a zone without any reports the union of its
 * children's resolved devices. Site scope is the root zones plus devices with no known zone, and
 * every other device is listed as superseded.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlveTia.Core.Helpers;

/// <summary>
/// Resolves the effective device scope for every zone in a site's hierarchy tree.
/// </summary>
public sealed class EnergyScopeMap
{
    /// <summary>
    /// Resolved device lists per known zone, filled once by Build and returned as they are by
    /// DeviceIdsFor.
    /// </summary>
    private readonly Dictionary<int, List<int>> _deviceIdsByZone = new();
    private readonly Dictionary<int, int?> _parentByZone = new();
    private readonly Dictionary<int, List<int>> _childZoneIds = new();
    /// <summary>
    /// Known zones that have at least one device assigned directly.
    /// </summary>
    private readonly HashSet<int> _directlyMeteredZones = new();

    public IReadOnlyList<int> RootZoneIds { get; private set; } = Array.Empty<int>();
    public IReadOnlyList<int> UnzonedDeviceIds { get; private set; } = Array.Empty<int>();
    public IReadOnlyList<int> AllDeviceIds { get; private set; } = Array.Empty<int>();
    public IReadOnlyList<int> AllZoneIds { get; private set; } = Array.Empty<int>();
    /// <summary>
    /// Devices outside the site scope, such as those in a child zone whose parent is directly
    /// metered.
    /// </summary>
    public IReadOnlyList<int> SupersededDeviceIds { get; private set; } = Array.Empty<int>();
    public IReadOnlyList<int> SiteDeviceIds { get; private set; } = Array.Empty<int>();

    private EnergyScopeMap() { }

    public static EnergyScopeMap Build(IEnumerable<EnergyZoneNode> zones, IEnumerable<EnergyDeviceNode> devices)
    {
        ArgumentNullException.ThrowIfNull(zones);
        ArgumentNullException.ThrowIfNull(devices);

        var map = new EnergyScopeMap();
        // Both inputs are listed once because each is enumerated several times below.
        var zoneList = zones.ToList();
        var deviceList = devices.ToList();

        foreach (var zone in zoneList)
        {
            map._parentByZone[zone.ZoneId] = zone.ParentZoneId;
            map._childZoneIds.TryAdd(zone.ZoneId, new List<int>());
        }

        foreach (var zone in zoneList)
        {
            // A parent id that names no known zone is ignored here, so that zone becomes a root
            // below.
            if (zone.ParentZoneId is int parent && map._parentByZone.ContainsKey(parent))
            {
                map._childZoneIds.TryAdd(parent, new List<int>());
                map._childZoneIds[parent].Add(zone.ZoneId);
            }
        }

        // Devices are grouped by zone id even when the zone is unknown; such groups never mark or
        // resolve a zone, because only known zones are read below.
        var direct = deviceList
            .Where(device => device.ZoneId.HasValue)
            .GroupBy(device => device.ZoneId!.Value)
            .ToDictionary(group => group.Key, group => group.Select(d => d.DeviceId).Distinct().ToList());

        foreach (var zoneId in map._parentByZone.Keys)
        {
            if (direct.ContainsKey(zoneId))
                map._directlyMeteredZones.Add(zoneId);
        }

        foreach (var zoneId in map._parentByZone.Keys)
        {
            // Each zone gets a fresh visited set, so one zone's walk does not hide zones from
            // another's.
            map._deviceIdsByZone[zoneId] = map.ResolveDevices(zoneId, direct, new HashSet<int>());
        }

        map.RootZoneIds = zoneList
            .Where(zone => zone.ParentZoneId is not { } parent || !map._parentByZone.ContainsKey(parent))
            .Select(zone => zone.ZoneId)
            .Distinct()
            .ToList();

        map.UnzonedDeviceIds = deviceList
            .Where(device => !device.ZoneId.HasValue || !map._parentByZone.ContainsKey(device.ZoneId.Value))
            .Select(device => device.DeviceId)
            .Distinct()
            .ToList();

        map.AllDeviceIds = deviceList.Select(device => device.DeviceId).Distinct().ToList();
        map.AllZoneIds = zoneList.Select(zone => zone.ZoneId).Distinct().ToList();

        // Example: root zone 1 holds device 10 and its child zone 2 holds device 20. Zone 1
        // resolves to [10], so SiteDeviceIds is [10] and SupersededDeviceIds is [20], while zone 2
        // still resolves to [20].
        var siteDevices = map.RootZoneIds
            .SelectMany(map.DeviceIdsFor)
            .Concat(map.UnzonedDeviceIds)
            .Distinct()
            .ToList();

        map.SiteDeviceIds = siteDevices;

        var siteDeviceSet = siteDevices.ToHashSet();
        map.SupersededDeviceIds = map.AllDeviceIds.Where(deviceId => !siteDeviceSet.Contains(deviceId)).ToList();

        return map;
    }

    public IReadOnlyList<int> DeviceIdsFor(int zoneId)
        => _deviceIdsByZone.TryGetValue(zoneId, out var ids) ? ids : Array.Empty<int>();

    public bool IsDirectlyMetered(int zoneId) => _directlyMeteredZones.Contains(zoneId);

    public int? ParentOf(int zoneId)
        => _parentByZone.TryGetValue(zoneId, out var parent) ? parent : null;

    public IReadOnlyList<int> ChildZoneIdsOf(int zoneId)
        => _childZoneIds.TryGetValue(zoneId, out var children) ? children : Array.Empty<int>();

    public bool ContainsZone(int zoneId) => _parentByZone.ContainsKey(zoneId);

    /// <summary>
    /// For a directly metered zone the resolved list is just its own devices, so the first match is
    /// the known zone the device sits in; otherwise the result is null.
    /// </summary>
    public int? AttributedZoneFor(int deviceId)
    {
        foreach (var (zoneId, ids) in _deviceIdsByZone)
        {
            if (_directlyMeteredZones.Contains(zoneId) && ids.Contains(deviceId))
                return zoneId;
        }

        return null;
    }

    private List<int> ResolveDevices(
        int zoneId,
        Dictionary<int, List<int>> directDevicesByZone,
        HashSet<int> visited)
    {
        // A zone already seen in this walk contributes nothing, which stops a parent cycle from
        // recursing forever.
        if (!visited.Add(zoneId))
            return new List<int>();

        // Direct devices take precedence: the children are not visited, so their devices stay out
        // of this zone's list.
        if (directDevicesByZone.TryGetValue(zoneId, out var directIds) && directIds.Count > 0)
            return new List<int>(directIds);

        var children = ChildZoneIdsOf(zoneId);
        var merged = new List<int>();

        foreach (var childId in children)
            merged.AddRange(ResolveDevices(childId, directDevicesByZone, visited));

        // Distinct drops ids that more than one child subtree returns.
        return merged.Distinct().ToList();
    }
}

/// <summary>A zone and its parent, as the scope map reads the hierarchy.</summary>
public sealed record EnergyZoneNode(int ZoneId, int? ParentZoneId);

/// <summary>A metered device and the zone it sits in, if any.</summary>
public sealed record EnergyDeviceNode(int DeviceId, int? ZoneId);
