/*
 * Checks zone display ordering. Zones with a display order come first, then the rest in natural
 * name order, then by id. Normalizing renumbers each parent's siblings in steps of ten and reports
 * whether anything changed. Applying a sibling order rejects a list that does not name each
 * sibling exactly once.
 */
using AlveTia.Core.Helpers;
using AlveTia.Core.Models;

namespace AlveTia.Tests.Core;

public class ZoneOrderingTests
{
    [Fact]
    public void SortForDisplay_PutsOrderedZonesFirstThenNaturalNamesThenId()
    {
        var zones = new[]
        {
            new Zone { Id = 1, Name = "Room 10" },
            new Zone { Id = 2, Name = "Room 2" },
            new Zone { Id = 3, Name = "Zeta", DisplayOrder = 20 },
            new Zone { Id = 4, Name = "Alpha", DisplayOrder = 10 },
            new Zone { Id = 5, Name = "Room 2" },
        };

        var ids = ZoneOrdering.SortForDisplay(zones).Select(zone => zone.Id);

        // Alpha (10) and Zeta (20) lead. Room 2 sorts before Room 10 by its number, and the two
        // Room 2 zones fall back to id, 2 before 5.
        Assert.Equal(new[] { 4, 3, 2, 5, 1 }, ids);
    }

    [Fact]
    public void NormalizeDisplayOrders_RenumbersEachParentsSiblingsFromTen()
    {
        var zones = new List<Zone>
        {
            new() { Id = 1, Name = "B" },
            new() { Id = 2, Name = "A" },
            new() { Id = 3, Name = "Child", ParentZoneId = 1, DisplayOrder = 7 },
        };

        // Unordered roots A and B get 10 and 20 by name, and the child, alone under zone 1, gets
        // 10. A second run changes nothing, so it returns false.
        Assert.True(ZoneOrdering.NormalizeDisplayOrders(zones));
        Assert.Equal(20, zones[0].DisplayOrder);
        Assert.Equal(10, zones[1].DisplayOrder);
        Assert.Equal(10, zones[2].DisplayOrder);
        Assert.False(ZoneOrdering.NormalizeDisplayOrders(zones));
    }

    [Fact]
    public void ApplySiblingOrder_RejectsAListThatDoesNotNameEachSiblingOnce()
    {
        var zones = new List<Zone>
        {
            new() { Id = 1, Name = "A", DisplayOrder = 10 },
            new() { Id = 2, Name = "B", DisplayOrder = 20 },
        };

        // The duplicated id leaves every display order as it was. A valid list then gives the
        // first listed zone 10 and the next 20.
        Assert.False(ZoneOrdering.ApplySiblingOrder(zones, null, new[] { 2, 2 }));
        Assert.Equal(new[] { 10, 20 }, zones.Select(zone => zone.DisplayOrder));

        Assert.True(ZoneOrdering.ApplySiblingOrder(zones, null, new[] { 2, 1 }));
        Assert.Equal(new[] { 20, 10 }, zones.Select(zone => zone.DisplayOrder));
    }
}
