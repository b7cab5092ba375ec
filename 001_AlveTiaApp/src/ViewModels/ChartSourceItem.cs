/*
 * Plain list entry for a chart source, shown by DisplayName.
 */
namespace AlveTia.App.ViewModels;

public class ChartSourceItem
{
	public string DisplayName { get; set; } = string.Empty;
	public int? ZoneId { get; set; }
	public bool IsWholeSite { get; set; }

	public override string ToString() => DisplayName;
}
