/*
 * Turns either numbered or lettered sequence settings, or pasted slash-separated text, into an
 * ordered list of zone paths up to three levels deep. Problems go into a message list rather than
 * being thrown, and both the list and the paths are returned together in a BulkZonePlan. Generated
 * sequences pass through prefix and range checks, then are combined level by level. Both entry
 * points finish by dropping paths whose DisplayPath repeats, ignoring case.
 */
using System.Globalization;

namespace AlveTia.App.Helpers;

/// <summary>
/// Grandchild settings only take effect when IncludeChildren is also true.
/// </summary>
public sealed record BulkZoneGenerationOptions(
    BulkZoneSequenceOptions Parent,
    bool IncludeChildren,
    BulkZoneSequenceOptions Child,
    bool IncludeGrandchildren,
    BulkZoneSequenceOptions Grandchild);

public static class BulkZonePlanner
{
    /// <summary>
    /// Builds each level's values first and returns an empty path list as soon as any enabled level
    /// yields nothing. It then nests the levels depth-first, so parents A..B with children 1..2
    /// give [A], [A,1], [A,2], [B], [B,1], [B,2].
    /// </summary>
    public static BulkZonePlan BuildGenerated(BulkZoneGenerationOptions options)
    {
        var invalidRows = new List<string>();
        var paths = new List<BulkZonePath>();

        var parentValues = BuildSequenceValues(options.Parent, invalidRows, "container");
        // Returning here means errors in the child or grandchild settings are not reported until
        // the parent settings are valid.
        if (parentValues.Count == 0)
        {
            return new BulkZonePlan(paths, invalidRows);
        }

        var childValues = options.IncludeChildren
            ? BuildSequenceValues(options.Child, invalidRows, "child")
            : [];

        // A disabled level is expected to be empty, so emptiness counts as failure only when that
        // level is enabled.
        if (options.IncludeChildren && childValues.Count == 0)
        {
            return new BulkZonePlan(paths, invalidRows);
        }

        var grandchildValues = options.IncludeChildren && options.IncludeGrandchildren
            ? BuildSequenceValues(options.Grandchild, invalidRows, "nested child")
            : [];

        if (options.IncludeChildren && options.IncludeGrandchildren && grandchildValues.Count == 0)
        {
            return new BulkZonePlan(paths, invalidRows);
        }

        foreach (var parentValue in parentValues)
        {
            paths.Add(new BulkZonePath(new List<string> { parentValue }));

            if (!options.IncludeChildren)
            {
                continue;
            }

            foreach (var childValue in childValues)
            {
                paths.Add(new BulkZonePath(new List<string> { parentValue, childValue }));

                // The grandchild loop sits inside the child loop, so IncludeGrandchildren has no
                // effect without children.
                if (!options.IncludeGrandchildren)
                {
                    continue;
                }

                foreach (var grandchildValue in grandchildValues)
                {
                    paths.Add(new BulkZonePath(new List<string> { parentValue, childValue, grandchildValue }));
                }
            }
        }

        // Repeats can arise when different sequence values format to the same name.
        return new BulkZonePlan(RemoveDuplicatePaths(paths), invalidRows);
    }

    public static BulkZonePlan BuildFromPaste(string text)
    {
        var invalidRows = new List<string>();
        var paths = new List<BulkZonePath>();
        // Null text yields one empty row, which is skipped. Normalising CRLF before splitting
        // keeps Windows line breaks from producing stray characters.
        var rows = (text ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');

        for (var rowIndex = 0; rowIndex < rows.Length; rowIndex++)
        {
            var row = rows[rowIndex].Trim();
            if (string.IsNullOrWhiteSpace(row))
            {
                continue;
            }

            // A row such as "A//B" or "A/" has an empty segment and is rejected whole. Its
            // reported line number is one-based and counts blank lines.
            var parts = row.Split('/').Select(part => part.Trim()).ToList();
            if (parts.Count == 0 || parts.Any(string.IsNullOrWhiteSpace))
            {
                invalidRows.Add($"Line {rowIndex + 1}: '{row}' contains an empty zone name.");
                continue;
            }

            // Each ancestor is added too, so "A/B/C" yields [A], [A,B] and [A,B,C]. Ancestors
            // shared with other rows are removed later as duplicates.
            for (var depth = 1; depth <= parts.Count; depth++)
            {
                paths.Add(new BulkZonePath(parts.Take(depth).ToList()));
            }
        }

        return new BulkZonePlan(RemoveDuplicatePaths(paths), invalidRows);
    }

    private static List<string> BuildSequenceValues(
        BulkZoneSequenceOptions options,
        List<string> invalidRows,
        string label)
    {
        if (string.IsNullOrWhiteSpace(options.Prefix))
        {
            invalidRows.Add($"The {label} prefix is required.");
            return [];
        }

        return options.Kind == BulkZoneSequenceKind.Letter
            ? BuildLetterSequence(options, invalidRows, label)
            : BuildNumberSequence(options, invalidRows, label);
    }

    private static List<string> BuildNumberSequence(
        BulkZoneSequenceOptions options,
        List<string> invalidRows,
        string label)
    {
        // An equal start and end number produces exactly one value.
        if (options.StartNumber > options.EndNumber)
        {
            invalidRows.Add($"The {label} start number must be less than or equal to the end number.");
            return [];
        }

        var values = new List<string>();
        for (var number = options.StartNumber; number <= options.EndNumber; number++)
        {
            values.Add(FormatNumberName(
                options.Prefix,
                number,
                options.PaddingDigits,
                options.AddSpaceBeforeValue));
        }

        return values;
    }

    private static List<string> BuildLetterSequence(
        BulkZoneSequenceOptions options,
        List<string> invalidRows,
        string label)
    {
        if (!TryParseLetter(options.StartLetter, out var startLetter) ||
            !TryParseLetter(options.EndLetter, out var endLetter))
        {
            invalidRows.Add($"The {label} start and end letters must be A through Z.");
            return [];
        }

        if (startLetter > endLetter)
        {
            invalidRows.Add($"The {label} start letter must be before or equal to the end letter.");
            return [];
        }

        var values = new List<string>();
        // Both letters are already upper case here, so the range never mixes cases.
        for (var letter = startLetter; letter <= endLetter; letter++)
        {
            values.Add(FormatLetterName(options.Prefix, letter, options.AddSpaceBeforeValue));
        }

        return values;
    }

    private static string FormatNumberName(string prefix, int number, int paddingDigits, bool addSpaceBeforeValue)
    {
        var cleanPrefix = prefix.Trim();
        var separator = addSpaceBeforeValue ? " " : string.Empty;

        // A padding of zero or less leaves the number as is. Otherwise "D" sets a minimum digit
        // count: with 3 digits, 7 becomes "007", while 1234 stays "1234".
        if (paddingDigits <= 0)
        {
            return $"{cleanPrefix}{separator}{number}";
        }

        return cleanPrefix + separator + number.ToString($"D{paddingDigits}", CultureInfo.InvariantCulture);
    }

    private static string FormatLetterName(string prefix, char letter, bool addSpaceBeforeValue)
    {
        var cleanPrefix = prefix.Trim();
        var separator = addSpaceBeforeValue ? " " : string.Empty;
        return $"{cleanPrefix}{separator}{letter}";
    }

    /// <summary>
    /// Accepts a single ASCII letter after trimming and upper-cases it, so " b " parses as 'B'.
    /// Digits, symbols and longer strings fail.
    /// </summary>
    private static bool TryParseLetter(string value, out char letter)
    {
        letter = default;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var trimmed = value.Trim();
        if (trimmed.Length != 1 || !char.IsAsciiLetter(trimmed[0]))
        {
            return false;
        }

        letter = char.ToUpperInvariant(trimmed[0]);
        return true;
    }

    private static List<BulkZonePath> RemoveDuplicatePaths(IEnumerable<BulkZonePath> paths)
    {
        // The comparison is ordinal and ignores case, so "Rack a" and "Rack A" collide. The first
        // occurrence is kept, and the input order is preserved.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var cleanPaths = new List<BulkZonePath>();

        foreach (var path in paths)
        {
            var key = path.DisplayPath;
            if (seen.Add(key))
            {
                cleanPaths.Add(path);
            }
        }

        return cleanPaths;
    }
}
