/*
 * Orders zones for display and renumbers their DisplayOrder values. Zones are compared only among
 * siblings sharing a ParentZoneId: a positive DisplayOrder ascending comes first, then a natural
 * name comparison, then Id. NormalizeDisplayOrders rewrites each sibling group to 10, 20, 30 and
 * so on in that sorted order. ApplySiblingOrder assigns the same spacing from a caller-supplied id
 * list. Both change the Zone objects in place and return a flag for the caller.
 */
using AlveTia.Core.Models;

namespace AlveTia.Core.Helpers;

public static class ZoneOrdering
{
    private sealed class NaturalStringComparer : IComparer<string>
    {
        public static NaturalStringComparer Instance { get; } = new();

        /// <summary>
        /// Digit runs compare by numeric value and other characters compare case-insensitively
        /// after invariant upper-casing. If one string is a prefix of the other, the shorter sorts
        /// first. For example, "Zone 2" sorts before "Zone 10" because the run "2" is shorter than
        /// "10".
        /// </summary>
        public int Compare(string? x, string? y)
        {
            if (ReferenceEquals(x, y))
            {
                return 0;
            }

            // A null name sorts before any non-null name.
            if (x is null)
            {
                return -1;
            }

            if (y is null)
            {
                return 1;
            }

            var xIndex = 0;
            var yIndex = 0;

            while (xIndex < x.Length && yIndex < y.Length)
            {
                var xDigit = char.IsDigit(x[xIndex]);
                var yDigit = char.IsDigit(y[yIndex]);

                if (xDigit && yDigit)
                {
                    var numberComparison = CompareNumberRuns(x, ref xIndex, y, ref yIndex);
                    if (numberComparison != 0)
                    {
                        return numberComparison;
                    }

                    continue;
                }

                var characterComparison = char.ToUpper(x[xIndex], System.Globalization.CultureInfo.InvariantCulture)
                    .CompareTo(char.ToUpper(y[yIndex], System.Globalization.CultureInfo.InvariantCulture));
                if (characterComparison != 0)
                {
                    return characterComparison;
                }

                xIndex++;
                yIndex++;
            }

            return x.Length.CompareTo(y.Length);
        }

        /// <summary>
        /// Both indexes move past their whole digit runs, so the caller continues after the
        /// numbers. Runs compare first by significant length, then digit by digit, and finally by
        /// raw length. For example, "7" and "007" have equal value, but the raw lengths are 1 and
        /// 3, so "7" sorts first.
        /// </summary>
        private static int CompareNumberRuns(string x, ref int xIndex, string y, ref int yIndex)
        {
            var xStart = xIndex;
            var yStart = yIndex;

            while (xIndex < x.Length && char.IsDigit(x[xIndex]))
            {
                xIndex++;
            }

            while (yIndex < y.Length && char.IsDigit(y[yIndex]))
            {
                yIndex++;
            }

            var xValueStart = SkipLeadingZeros(x, xStart, xIndex);
            var yValueStart = SkipLeadingZeros(y, yStart, yIndex);
            var xLength = xIndex - xValueStart;
            var yLength = yIndex - yValueStart;
            if (xLength != yLength)
            {
                return xLength.CompareTo(yLength);
            }

            var valueComparison = string.Compare(x, xValueStart, y, yValueStart, xLength, StringComparison.Ordinal);
            if (valueComparison != 0)
            {
                return valueComparison;
            }

            return (xIndex - xStart).CompareTo(yIndex - yStart);
        }

        private static int SkipLeadingZeros(string value, int start, int end)
        {
            // The last digit is always kept, so a run like "000" keeps the value "0" with length 1
            // rather than an empty value.
            while (start < end - 1 && value[start] == '0')
            {
                start++;
            }

            return start;
        }
    }

    public const int DisplayOrderStep = 10;

    public static IReadOnlyList<Zone> SortForDisplay(IEnumerable<Zone> zones)
    {
        // A zero or negative DisplayOrder counts as unset and sorts after every zone that has a
        // positive order.
        return zones
            .OrderBy(zone => zone.DisplayOrder <= 0 ? int.MaxValue : zone.DisplayOrder)
            .ThenBy(zone => zone.Name, NaturalStringComparer.Instance)
            .ThenBy(zone => zone.Id)
            .ToList();
    }

    public static IReadOnlyList<Zone> SortSiblingsForDisplay(IEnumerable<Zone> zones, int? parentZoneId)
    {
        return SortForDisplay(zones.Where(zone => zone.ParentZoneId == parentZoneId));
    }

    public static bool NormalizeDisplayOrders(IEnumerable<Zone> zones)
    {
        var changed = false;
        // Each parent's children are numbered on their own, and each group starts again at
        // DisplayOrderStep.
        foreach (var siblings in zones.GroupBy(zone => zone.ParentZoneId))
        {
            var orderedSiblings = SortForDisplay(siblings);

            for (var index = 0; index < orderedSiblings.Count; index++)
            {
                var displayOrder = (index + 1) * DisplayOrderStep;
                // Only values that differ are written, so the returned flag shows whether any zone
                // actually changed.
                if (orderedSiblings[index].DisplayOrder == displayOrder)
                {
                    continue;
                }

                orderedSiblings[index].DisplayOrder = displayOrder;
                changed = true;
            }
        }

        return changed;
    }

    public static bool ApplySiblingOrder(
        IEnumerable<Zone> zones,
        int? parentZoneId,
        IReadOnlyList<int> orderedZoneIds)
    {
        var siblings = zones
            .Where(zone => zone.ParentZoneId == parentZoneId)
            .ToDictionary(zone => zone.Id);
        // The list must name each sibling exactly once, with no extras or duplicates. If it does
        // not, the method returns false before any DisplayOrder is changed.
        if (orderedZoneIds.Count != siblings.Count
            || orderedZoneIds.Distinct().Count() != orderedZoneIds.Count
            || orderedZoneIds.Any(id => !siblings.ContainsKey(id)))
        {
            return false;
        }

        for (var index = 0; index < orderedZoneIds.Count; index++)
        {
            siblings[orderedZoneIds[index]].DisplayOrder = (index + 1) * DisplayOrderStep;
        }

        return true;
    }

    public static int CompareNaturalNames(string? x, string? y) => NaturalStringComparer.Instance.Compare(x, y);
}
