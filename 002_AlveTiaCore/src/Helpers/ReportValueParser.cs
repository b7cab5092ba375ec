/*
 * Turns one raw report cell into a typed value by trying date, percent, currency and number in
 * that order, then falling back to text. Each typed result keeps the trimmed text alongside the
 * parsed value.
 */
using System;
using System.Globalization;

namespace AlveTia.Core.Helpers;

public static class ReportValueParser
{
    private static readonly string[] DateFormats =
    {
        "yyyy-MM-dd",
        "yyyy-MM-dd HH:mm",
        "yyyy-MM-dd HH:mm:ss",
        "yyyy-MM"
    };

    public static ReportValue Parse(string? raw)
    {
        var text = raw?.Trim() ?? string.Empty;
        // Null, empty or all-whitespace input becomes empty text.
        if (text.Length == 0)
            return ReportValue.AsText(string.Empty);

        // Leading whitespace keeps the raw text as it is, without auto-typing.
        if (raw != null && raw.Length > 0 && char.IsWhiteSpace(raw[0]))
            return ReportValue.AsText(raw);

        // Dates match only the exact formats listed, so "2024-03" parses with day 1, while
        // "03/01/2024" does not.
        if (TryParseDate(text, out var dateValue))
            return new ReportValue(ReportValueKind.Date, 0, dateValue, text);

        if (TryParsePercent(text, out var percent))
            return new ReportValue(ReportValueKind.Percent, percent, default, text);

        if (TryParseCurrency(text, out var currency))
            return new ReportValue(ReportValueKind.Currency, currency, default, text);

        if (TryParseNumber(text, out var number))
            return new ReportValue(ReportValueKind.Number, number, default, text);

        return ReportValue.AsText(text);
    }

    private static bool TryParseDate(string text, out DateTime value)
        => DateTime.TryParseExact(text, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out value);

    private static bool TryParsePercent(string text, out double value)
    {
        value = 0;
        if (!text.EndsWith('%'))
            return false;

        // "12.5%" yields the core "12.5", which is stored as 0.125.
        var core = text[..^1].Trim();
        if (!TryParseNumber(core, out var n))
            return false;

        value = n / 100d;
        return true;
    }

    private static bool TryParseCurrency(string text, out double value)
    {
        value = 0;
        var negative = text.StartsWith('(') && text.EndsWith(')');
        var core = negative ? text[1..^1] : text;
        var start = 0;
        // Skips leading symbol characters, so "$1,234.50" starts at index 1 and parses as 1234.5,
        // and "(€12)" gives -12.
        while (start < core.Length && !char.IsDigit(core[start]) && core[start] != '-' && core[start] != '+' && core[start] != '.')
            start++;

        // At least one leading symbol is required, so neither "(5)" nor "-$5" counts as currency,
        // and text made only of symbols fails as well.
        if (start == 0 || start >= core.Length)
            return false;

        if (!TryParseNumber(core[start..], out var n))
            return false;

        value = negative ? -n : n;
        return true;
    }

    private static bool TryParseNumber(string text, out double value)
    {
        // Invariant culture is tried first, so "1,234" reads as 1234 everywhere; the current
        // culture only handles text that the invariant form rejects.
        if (double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value))
            return true;

        return double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out value);
    }
}
