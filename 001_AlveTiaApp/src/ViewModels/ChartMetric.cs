/*
 * Defines two metric values, Power and Voltage, and nothing more.
 */
namespace AlveTia.App.ViewModels;

public enum ChartMetric { Power, Voltage }
