/*
 * Builds a preview of new names for the selected devices without renaming anything. BuildPlan
 * first reserves the trimmed names of every device that is not selected. It then walks the
 * selected devices in order, expanding the pattern with a 1-based index and trimming the result.
 * Each name is made unique against the reserved set and then added to it, so later devices in the
 * list cannot take the same name. Blank results are marked skipped and reserve nothing.
 */
namespace AlveTia.App.Helpers;

internal static class BulkDeviceRenamePlanner
{
    public static BulkDeviceRenamePlan BuildPlan(
        string pattern,
        IReadOnlyList<BulkDeviceRenameDevice> selectedDevices,
        IReadOnlyList<BulkDeviceRenameExistingName> existingDevices)
    {
        // Selected devices are left out of the reserved set, so their current names can be reused
        // in the plan.
        var selectedIds = selectedDevices.Select(device => device.Id).ToHashSet();
        var reservedNames = existingDevices
            .Where(device => !selectedIds.Contains(device.Id))
            .Select(device => device.Name.Trim())
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var previews = new List<BulkDeviceRenamePreview>();
        for (var index = 0; index < selectedDevices.Count; index++)
        {
            var device = selectedDevices[index];
            var candidate = ExpandPattern(pattern, device, index + 1).Trim();
            if (string.IsNullOrWhiteSpace(candidate))
            {
                previews.Add(new BulkDeviceRenamePreview(device.Id, device.Name, string.Empty, "Skipped: blank name", WillChange: false));
                continue;
            }

            // The reserved set ignores case, so if "Hall" is taken, a candidate "hall" becomes
            // "hall 2".
            candidate = EnsureUniqueName(candidate, reservedNames);
            reservedNames.Add(candidate);
            // The ordinal comparison means a rename that only changes letter case still counts as
            // a change.
            var willChange = !string.Equals(device.Name.Trim(), candidate, StringComparison.Ordinal);
            previews.Add(new BulkDeviceRenamePreview(device.Id, device.Name, candidate, willChange ? "Ready" : "No change", willChange));
        }

        return new BulkDeviceRenamePlan(previews);
    }

    private static string ExpandPattern(string? pattern, BulkDeviceRenameDevice device, int index)
    {
        var ip = device.IpAddress.Trim();
        var lastOctet = ip.Split('.', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? ip;
        var zone = string.IsNullOrWhiteSpace(device.ZoneName) ? "Unassigned" : device.ZoneName.Trim();

        return (pattern ?? string.Empty)
            .Replace("{name}", device.Name.Trim(), StringComparison.OrdinalIgnoreCase)
            .Replace("{zone}", zone, StringComparison.OrdinalIgnoreCase)
            .Replace("{type}", device.DeviceType.ToString(), StringComparison.OrdinalIgnoreCase)
            .Replace("{ip}", ip, StringComparison.OrdinalIgnoreCase)
            .Replace("{lastOctet}", lastOctet, StringComparison.OrdinalIgnoreCase)
            .Replace("{index}", index.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{id}", device.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
    }

    private static string EnsureUniqueName(string proposedName, HashSet<string> reservedNames)
    {
        if (!reservedNames.Contains(proposedName))
        {
            return proposedName;
        }

        // Tries "Name 2" through "Name 9999" and falls back to a GUID suffix in N format when all
        // of them are taken.
        for (var suffix = 2; suffix < 10000; suffix++)
        {
            var candidate = $"{proposedName} {suffix.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
            if (!reservedNames.Contains(candidate))
            {
                return candidate;
            }
        }

        return $"{proposedName} {Guid.NewGuid():N}";
    }
}
