using System.Globalization;

namespace AlveTia.Core.Models;

/// <summary>
/// Orders release versions such as "v1.10.2" and "1.9.0-beta.1": a leading "v" is ignored, the
/// numeric parts compare as numbers, a missing part counts as 0, and a pre-release sorts before its
/// release. Null sorts first.
/// </summary>
public sealed class AppVersionComparer : IComparer<string>
{
    public static AppVersionComparer Instance { get; } = new();

    public int Compare(string? x, string? y)
    {
        if (ReferenceEquals(x, y))
            return 0;
        if (x is null)
            return -1;
        if (y is null)
            return 1;

        var (xNumbers, xSuffix) = Parse(x);
        var (yNumbers, ySuffix) = Parse(y);

        for (var index = 0; index < Math.Max(xNumbers.Length, yNumbers.Length); index++)
        {
            var xPart = index < xNumbers.Length ? xNumbers[index] : 0;
            var yPart = index < yNumbers.Length ? yNumbers[index] : 0;
            if (xPart != yPart)
                return xPart.CompareTo(yPart);
        }

        // Equal numbers: a release (no suffix) is newer than any pre-release of it.
        if (xSuffix.Length == 0 || ySuffix.Length == 0)
            return (xSuffix.Length == 0).CompareTo(ySuffix.Length == 0);

        return string.Compare(xSuffix, ySuffix, StringComparison.OrdinalIgnoreCase);
    }

    private static (long[] Numbers, string Suffix) Parse(string version)
    {
        var text = version.Trim();
        if (text.StartsWith('v') || text.StartsWith('V'))
            text = text[1..];

        var dash = text.IndexOf('-');
        var suffix = dash >= 0 ? text[(dash + 1)..] : string.Empty;
        var core = dash >= 0 ? text[..dash] : text;
        var numbers = core.Split('.')
            .Select(part => long.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0)
            .ToArray();
        return (numbers, suffix);
    }
}
