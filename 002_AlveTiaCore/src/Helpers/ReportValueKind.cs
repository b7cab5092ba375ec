namespace AlveTia.Core.Helpers;

/// <summary>
/// Determines how a report result value should be rendered.
/// <see cref="Text"/> is the default.
/// </summary>
public enum ReportValueKind
{
    /// <summary>Plain text. Not interpreted as a number.</summary>
    Text,

    /// <summary>A numeric value.</summary>
    Number,

    /// <summary>A monetary amount.</summary>
    Currency,

    /// <summary>A ratio rendered as a percentage.</summary>
    Percent,

    /// <summary>A calendar date.</summary>
    Date,
}

/// <summary>
/// A report cell read by ReportValueParser: its kind, the parsed number or date, and the original
/// text.
/// </summary>
public sealed record ReportValue(ReportValueKind Kind, double Number, DateTime Date, string Text)
{
    public static ReportValue AsText(string text) => new(ReportValueKind.Text, 0, default, text);
}
