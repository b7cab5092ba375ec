using System.Globalization;

namespace AlveTia.Core.Models;

/// <summary>
/// A coin or merged-mining profile: its display name, algorithm and the unit its hashrate is shown
/// in. UnitsPerTerahash converts TH/s, in which hashrates are stored, to that unit.
/// </summary>
public sealed record MiningProfileDefinition(
    string Code,
    string DisplayName,
    string Algorithm,
    string HashrateUnit,
    double UnitsPerTerahash,
    string AccentColor);

/// <summary>
/// The known mining profiles. Codes are matched ignoring case; an empty code means BTC, and an
/// unknown code is a custom profile measured in TH/s.
/// </summary>
public static class MiningProfileCatalog
{
    public const string DefaultCode = "BTC";

    private const string CustomAccentColor = "#888888";

    public static IReadOnlyList<MiningProfileDefinition> Definitions { get; } =
    [
        new("BTC", "Bitcoin", "SHA-256", "TH/s", 1, "#F7931A"),
        new("BCH", "Bitcoin Cash", "SHA-256", "TH/s", 1, "#8DC351"),
        new("LTC+DOGE", "Litecoin + Dogecoin", "Scrypt", "GH/s", 1_000, "#345D9D"),
        new("LTC", "Litecoin", "Scrypt", "GH/s", 1_000, "#345D9D"),
        new("DOGE", "Dogecoin", "Scrypt", "GH/s", 1_000, "#C2A633"),
        new("KAS", "Kaspa", "kHeavyHash", "TH/s", 1, "#49EACB"),
        new("ETC", "Ethereum Classic", "Etchash", "GH/s", 1_000, "#3AB83A"),
        new("DASH", "Dash", "X11", "GH/s", 1_000, "#008CE7"),
        new("KDA", "Kadena", "Blake2S", "TH/s", 1, "#ED098F")
    ];

    /// <summary>
    /// Merged-mining spellings that name the same profile as a catalog code.
    /// </summary>
    private static readonly Dictionary<string, string> s_aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["DOGE+LTC"] = "LTC+DOGE",
        ["LTC/DOGE"] = "LTC+DOGE",
        ["DOGE/LTC"] = "LTC+DOGE",
        ["LTC-DOGE"] = "LTC+DOGE"
    };

    /// <summary>
    /// Trims the code and returns the catalog spelling of a known code or alias; an unknown code
    /// comes back trimmed as typed, and null or blank becomes BTC.
    /// </summary>
    public static string NormalizeCode(string? code)
    {
        var trimmed = code?.Trim() ?? string.Empty;
        if (trimmed.Length == 0)
            return DefaultCode;

        if (s_aliases.TryGetValue(trimmed, out var alias))
            return alias;

        return Find(trimmed)?.Code ?? trimmed;
    }

    /// <summary>
    /// The definition of a code; an unknown code gets a custom definition in TH/s named after it.
    /// </summary>
    public static MiningProfileDefinition Get(string? code)
    {
        var normalized = NormalizeCode(code);
        return Find(normalized)
            ?? new MiningProfileDefinition(normalized, normalized, "Custom", "TH/s", 1, CustomAccentColor);
    }

    /// <summary>Converts a hashrate in the profile's unit to TH/s.</summary>
    public static double ToTerahashes(double value, string? code) => value / Get(code).UnitsPerTerahash;

    /// <summary>Converts a hashrate in TH/s to the profile's unit.</summary>
    public static double FromTerahashes(double terahashes, string? code) => terahashes * Get(code).UnitsPerTerahash;

    /// <summary>Formats a TH/s hashrate in the profile's unit, as in "1,234.56 GH/s".</summary>
    public static string FormatHashrate(double terahashes, string? code)
    {
        var definition = Get(code);
        var value = terahashes * definition.UnitsPerTerahash;
        return $"{value.ToString("N2", CultureInfo.InvariantCulture)} {definition.HashrateUnit}";
    }

    private static MiningProfileDefinition? Find(string code)
        => Definitions.FirstOrDefault(definition => string.Equals(definition.Code, code, StringComparison.OrdinalIgnoreCase));
}
