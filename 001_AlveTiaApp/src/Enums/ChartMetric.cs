/*
 * Selects which measured quantity a chart plots: power or voltage.
 */
namespace AlveTia.App.Enums;

public enum ChartMetric
{
    Power,
    Voltage,
}
