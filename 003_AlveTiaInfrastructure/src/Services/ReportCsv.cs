using System.Text;
using AlveTia.Core.Models;

namespace AlveTia.Infrastructure.Services;

/// <summary>
/// Writes a report table as UTF-8 CSV: a header row of the columns, then one line per row, with
/// fields quoted where they hold a comma, a quote or a line break.
/// </summary>
public static class ReportCsv
{
    public static byte[] Build(ReportTable table)
    {
        var csv = new StringBuilder();
        AppendLine(csv, table.Columns);
        foreach (var row in table.Rows)
        {
            AppendLine(csv, row);
        }

        return Encoding.UTF8.GetBytes(csv.ToString());
    }

    private static void AppendLine(StringBuilder csv, IEnumerable<string> fields)
    {
        csv.Append(string.Join(",", fields.Select(Quote))).Append("\r\n");
    }

    private static string Quote(string? field)
    {
        var value = field ?? string.Empty;
        return value.IndexOfAny([',', '"', '\r', '\n']) >= 0
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;
    }
}
