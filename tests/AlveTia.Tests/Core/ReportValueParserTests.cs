/*
 * Checks how a report cell's text is typed as a date, percent, currency, number or text. The
 * parsed number is kept beside the unchanged original text.
 */
using AlveTia.Core.Helpers;

namespace AlveTia.Tests.Core;

public class ReportValueParserTests
{
    /// <summary>
    /// 12.5 % gives 0.125. Parentheses make a negative only with a currency sign; without one the
    /// cell stays text. A year and month alone read as a date with number 0.
    /// </summary>
    [Theory]
    [InlineData("2024-05", ReportValueKind.Date, 0)]
    [InlineData("12.5 %", ReportValueKind.Percent, 0.125)]
    [InlineData("$1,234.50", ReportValueKind.Currency, 1234.5)]
    [InlineData("($12.50)", ReportValueKind.Currency, -12.5)]
    [InlineData("1,234.5", ReportValueKind.Number, 1234.5)]
    [InlineData("(12.50)", ReportValueKind.Text, 0)]
    [InlineData("kWh", ReportValueKind.Text, 0)]
    public void Parse_TypesTheCellByItsText(string raw, ReportValueKind kind, double number)
    {
        var value = ReportValueParser.Parse(raw);

        Assert.Equal(kind, value.Kind);
        Assert.Equal(number, value.Number, 6);
        Assert.Equal(raw, value.Text);
    }

    [Fact]
    public void Parse_ReadsADateAndKeepsLeadingWhitespaceAsText()
    {
        Assert.Equal(new DateTime(2024, 5, 1, 13, 30, 0), ReportValueParser.Parse("2024-05-01 13:30").Date);
        // A leading space keeps a numeric cell as text, and null input gives empty text rather
        // than null.
        Assert.Equal(ReportValueKind.Text, ReportValueParser.Parse(" 42").Kind);
        Assert.Equal(" 42", ReportValueParser.Parse(" 42").Text);
        Assert.Equal(string.Empty, ReportValueParser.Parse(null).Text);
    }
}
