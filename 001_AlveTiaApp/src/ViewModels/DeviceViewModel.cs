/*
 * Holds one device's display state for a data-bound UI: raw telemetry values with preformatted
 * strings beside them, plus health, alert, maintenance and profile fields. ApplyExtendedData
 * parses a JSON object into a generic key/value list and, for GigaHive devices only, into grouped
 * hydro metric lists, summary strings and a rack list, using lenient lookup helpers. DriverConfig
 * holds a JSON object of string pairs, and four credential-style properties read and rewrite
 * single keys in it. The unit system comes from App.IsImperial at construction and then from
 * UnitSystemChangedMessage. When it changes, temperature text is reformatted and LastExtendedData
 * is parsed again. Derived visibility flags have no backing fields, so change hooks and collection
 * events raise their notifications.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlveTia.App.Messages;
using AlveTia.Core.Models;
using AlveTia.Core.Helpers;
using CommunityToolkit.Mvvm.Messaging;


namespace AlveTia.App.ViewModels;

public partial class DeviceViewModel : ObservableObject
{

	[ObservableProperty]
	private bool _isSelected;

	[ObservableProperty]
	private bool _isFavorite;

	[ObservableProperty]
	private int _id;

	[ObservableProperty]
	private string _name = string.Empty;

	[ObservableProperty]
	private string _ipAddress = string.Empty;

	[ObservableProperty]
	private string _zoneName = string.Empty;

	[ObservableProperty]
	private DeviceType _deviceType;

	[ObservableProperty]
	private bool _isOnline;

	[ObservableProperty]
	private string _statusMessage = string.Empty;

	[ObservableProperty]
	private DateTime _lastSeen;

	[ObservableProperty]
	private double _watts;

	[ObservableProperty]
	private string _formattedWatts = "0 W";

	[ObservableProperty]
	private double _wattsA;

	[ObservableProperty]
	private string _formattedWattsA = "0 W";

	[ObservableProperty]
	private double _wattsB;

	[ObservableProperty]
	private string _formattedWattsB = "0 W";

	[ObservableProperty]
	private double _wattsC;

	[ObservableProperty]
	private string _formattedWattsC = "0 W";

	[ObservableProperty]
	private double _volts;

	[ObservableProperty]
	private string _formattedVolts = "0 V";

	[ObservableProperty]
	private double _voltsA;

	[ObservableProperty]
	private string _formattedVoltsA = "0 V";

	[ObservableProperty]
	private double _voltsB;

	[ObservableProperty]
	private string _formattedVoltsB = "0 V";

	[ObservableProperty]
	private double _voltsC;

	[ObservableProperty]
	private string _formattedVoltsC = "0 V";

	[ObservableProperty]
	private double _amps;

	[ObservableProperty]
	private string _formattedAmps = "0 A";

	[ObservableProperty]
	private double _ampsA;

	[ObservableProperty]
	private string _formattedAmpsA = "0 A";

	[ObservableProperty]
	private double _ampsB;

	[ObservableProperty]
	private string _formattedAmpsB = "0 A";

	[ObservableProperty]
	private double _ampsC;

	[ObservableProperty]
	private string _formattedAmpsC = "0 A";

	[ObservableProperty]
	private double? _temperature;

	[ObservableProperty]
	private string _formattedTemperature = "--";

	[ObservableProperty]
	private double _powerFactor;

	[ObservableProperty]
	private string _formattedPowerFactor = "--";

	/// <summary>
	/// IsHydroDevice and the three Show flags are computed from DeviceType, so a type change must
	/// notify them or bound views keep stale visibility.
	/// </summary>
	partial void OnDeviceTypeChanged(DeviceType value)
	{
		OnPropertyChanged(nameof(IsHydroDevice));
		OnPropertyChanged(nameof(ShowStandardTelemetryCards));
		OnPropertyChanged(nameof(ShowGenericExtendedMetrics));
		OnPropertyChanged(nameof(ShowHydroRawMetrics));
	}

	/// <summary>
	/// FormattedTemperature is only recomputed here and on a unit change; setting Temperature is
	/// what keeps the text in step.
	/// </summary>
	partial void OnTemperatureChanged(double? value)
	{
		UpdateFormattedTemperature();
	}

	[ObservableProperty]
	private double? _powerFactorOverride;

	[ObservableProperty]
	private int _healthScore;

	[ObservableProperty]
	private string _healthLabel = "Unknown";

	[ObservableProperty]
	private string _healthSummary = "No recent diagnostics.";

	[ObservableProperty]
	private string _healthIndicatorColor = "#777777";

	[ObservableProperty]
	private string _healthReasonsSummary = string.Empty;

	[ObservableProperty]
	private double _phaseImbalancePercent;

	[ObservableProperty]
	private int _activeAlertCount;

	/// <summary>
	/// HasAlertContext reads all four alert inputs, so each input's change hook raises it.
	/// </summary>
	partial void OnActiveAlertCountChanged(int value)
	{
		OnPropertyChanged(nameof(HasAlertContext));
	}

	[ObservableProperty]
	private int _recentResolvedAlertCount;

	partial void OnRecentResolvedAlertCountChanged(int value)
	{
		OnPropertyChanged(nameof(HasAlertContext));
	}

	[ObservableProperty]
	private int _suppressedAlertCount;

	partial void OnSuppressedAlertCountChanged(int value)
	{
		OnPropertyChanged(nameof(HasAlertContext));
	}

	[ObservableProperty]
	private string _activeAlertSummary = string.Empty;

	partial void OnActiveAlertSummaryChanged(string value)
	{
		OnPropertyChanged(nameof(HasAlertContext));
	}

	[ObservableProperty]
	private DateTime? _lastSuccessfulPoll;

	[ObservableProperty]
	private bool _isInMaintenance;

	[ObservableProperty]
	private string _maintenanceBadge = string.Empty;

	[ObservableProperty]
	private string _maintenanceTooltip = string.Empty;

	/// <summary>
	/// Built from an empty config so the summary has text before any DriverConfig is assigned.
	/// </summary>
	[ObservableProperty]
	private string _operationsProfileSummary = DeviceOperationsProfileCatalog.BuildSummary(string.Empty);

	/// <summary>
	/// Kept so a unit-system change can rebuild the hydro strings, which are formatted once at
	/// parse time.
	/// </summary>
	[ObservableProperty]
	private string _lastExtendedData = string.Empty;

	[ObservableProperty]
	private string _hydroInletDisplay = "--";

	[ObservableProperty]
	private string _hydroOutletDisplay = "--";

	[ObservableProperty]
	private string _hydroDeltaDisplay = "--";

	[ObservableProperty]
	private string _hydroFlowDisplay = "--";

	[ObservableProperty]
	private string _hydroPressureDisplay = "--";

	[ObservableProperty]
	private string _hydroElectricalTotalDisplay = "--";

	[ObservableProperty]
	private int _hydroActiveRackCount;

	/// <summary>
	/// Read by both temperature formatters; only the message value "imperial" sets it true, and any
	/// other value switches back to metric.
	/// </summary>
	private bool _isImperial;

	public ObservableCollection<MetricItem> ExtendedMetrics { get; } = new();
	public ObservableCollection<MetricItem> HydroThermalMetrics { get; } = new();
	public ObservableCollection<MetricItem> HydroProcessMetrics { get; } = new();
	public ObservableCollection<MetricItem> HydroEquipmentMetrics { get; } = new();
	public ObservableCollection<GigaHydroElectricalRack> HydroElectricalRacks { get; } = new();
	public ObservableCollection<string> HealthReasons { get; } = new();
	public ObservableCollection<DeviceDiagnosticEntry> DiagnosticTimeline { get; } = new();

	public int ConsecutiveFailures { get; set; }
	public string FirmwareVersion { get; set; } = string.Empty;
	[ObservableProperty]
	private string _driverConfig = string.Empty;

	/// <summary>
	/// The four config properties parse DriverConfig on every read, so they must be re-notified
	/// whenever the JSON text changes.
	/// </summary>
	partial void OnDriverConfigChanged(string value)
	{
		OperationsProfileSummary = DeviceOperationsProfileCatalog.BuildSummary(value);
		OnPropertyChanged(nameof(SnmpReadCommunity));
		OnPropertyChanged(nameof(SnmpWriteCommunity));
		OnPropertyChanged(nameof(HttpUsername));
		OnPropertyChanged(nameof(HttpPassword));
	}

	public DeviceViewModel()
	{
		_isImperial = App.IsImperial;
		
		// Three flags depend on ExtendedMetrics.Count, so each Clear or Add must raise all three.
		ExtendedMetrics.CollectionChanged += (_, _) =>
		{
			OnPropertyChanged(nameof(HasHydroRawMetrics));
			OnPropertyChanged(nameof(ShowGenericExtendedMetrics));
			OnPropertyChanged(nameof(ShowHydroRawMetrics));
		};
		HydroThermalMetrics.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasHydroThermalMetrics));
		HydroProcessMetrics.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasHydroProcessMetrics));
		HydroEquipmentMetrics.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasHydroEquipmentMetrics));
		HydroElectricalRacks.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasHydroElectricalRacks));

		// Registered with the weak messenger, so this subscription alone does not keep the view
		// model alive. The rebuild runs only when extended data was stored.
		WeakReferenceMessenger.Default.Register<UnitSystemChangedMessage>(this, (_, m) =>
		{
			_isImperial = m.Value == "imperial";
			UpdateFormattedTemperature();
			if (!string.IsNullOrEmpty(LastExtendedData))
			{
				ApplyExtendedData(LastExtendedData);
			}
		});
	}

	/// <summary>
	/// Only GigaHive counts as hydro; every other type shows the standard telemetry cards.
	/// </summary>
	public bool IsHydroDevice => DeviceType == DeviceType.GigaHive;
	public bool ShowStandardTelemetryCards => !IsHydroDevice;
	public bool HasHydroRawMetrics => ExtendedMetrics.Count > 0;
	public bool ShowGenericExtendedMetrics => !IsHydroDevice && ExtendedMetrics.Count > 0;
	public bool ShowHydroRawMetrics => IsHydroDevice && ExtendedMetrics.Count > 0;
	public bool HasHydroThermalMetrics => HydroThermalMetrics.Count > 0;
	public bool HasHydroProcessMetrics => HydroProcessMetrics.Count > 0;
	public bool HasHydroEquipmentMetrics => HydroEquipmentMetrics.Count > 0;
	public bool HasHydroElectricalRacks => HydroElectricalRacks.Count > 0;
	public bool HasAlertContext => ActiveAlertCount > 0 || RecentResolvedAlertCount > 0 || SuppressedAlertCount > 0 || !string.IsNullOrWhiteSpace(ActiveAlertSummary);

	/// <summary>
	/// Each getter falls back to its default when the key is missing or unreadable; each setter
	/// writes through SetConfigValue.
	/// </summary>
	public string SnmpReadCommunity
	{
		get => GetConfigValue("Community", "public");
		set => SetConfigValue("Community", value);
	}

	public string SnmpWriteCommunity
	{
		get => GetConfigValue("WriteCommunity", "private");
		set => SetConfigValue("WriteCommunity", value);
	}

	public string HttpUsername
	{
		get => GetConfigValue("Username", "admin");
		set => SetConfigValue("Username", value);
	}

	public string HttpPassword
	{
		get => GetConfigValue("Password", "admin");
		set => SetConfigValue("Password", value);
	}

	/// <summary>
	/// The raw text is stored and both metric sets are cleared before parsing. Null, whitespace,
	/// non-object JSON and invalid JSON therefore all leave empty lists. If the hydro step throws,
	/// the generic entries already added stay and only the hydro state is reset.
	/// </summary>
	public void ApplyExtendedData(string? extendedData)
	{
		LastExtendedData = extendedData ?? string.Empty;
		ExtendedMetrics.Clear();
		ResetHydroMetrics();

		if (string.IsNullOrWhiteSpace(extendedData))
		{
			return;
		}

		try
		{
			using var document = JsonDocument.Parse(extendedData);
			var root = document.RootElement;
			if (root.ValueKind != JsonValueKind.Object)
			{
				return;
			}

			foreach (var property in root.EnumerateObject())
			{
				// JsonElement.ToString gives the unquoted text for strings and raw JSON for other
				// kinds, so nested objects appear as JSON text.
				ExtendedMetrics.Add(new MetricItem
				{
					Key = property.Name,
					Value = property.Value.ToString()
				});
			}

			if (IsHydroDevice)
			{
				PopulateHydroMetrics(root);
			}
		}
		catch
		{
			ResetHydroMetrics();
		}
	}

	private void ResetHydroMetrics()
	{
		HydroInletDisplay = "--";
		HydroOutletDisplay = "--";
		HydroDeltaDisplay = "--";
		HydroFlowDisplay = "--";
		HydroPressureDisplay = "--";
		HydroElectricalTotalDisplay = "--";
		HydroActiveRackCount = 0;
		HydroThermalMetrics.Clear();
		HydroProcessMetrics.Clear();
		HydroEquipmentMetrics.Clear();
		HydroElectricalRacks.Clear();
	}

	/// <summary>
	/// Inlet and outlet each try three keys in order; temperature_switch_gear can serve as the
	/// outlet and also appears as its own Switch Gear row. With inlet 20 and outlet 27 and no
	/// temperature_delta key, delta is 7, shown as "7.0 °C", or "12.6 °F" in imperial.
	/// </summary>
	private void PopulateHydroMetrics(JsonElement root)
	{
		var inlet = GetDoubleNullable(root, "temperature_inlet") ?? GetDoubleNullable(root, "tsi") ?? GetDoubleNullable(root, "temperature_1");
		var outlet = GetDoubleNullable(root, "temperature_outlet") ?? GetDoubleNullable(root, "tso") ?? GetDoubleNullable(root, "temperature_switch_gear");
		var delta = GetDoubleNullable(root, "temperature_delta") ?? (outlet.HasValue && inlet.HasValue ? outlet.Value - inlet.Value : null);
		var flow = GetDoubleNullable(root, "flow_rate");
		var pressure = GetDoubleNullable(root, "pressure");
		// When no pressure_scale is present, pressure values are labelled in bar.
		var pressureScale = GetString(root, "pressure_scale") ?? "bar";
		var totalPower = GetDoubleNullable(root, "electrical_total_kw");

		HydroInletDisplay = FormatTemperature(inlet);
		HydroOutletDisplay = FormatTemperature(outlet);
		HydroDeltaDisplay = FormatTemperatureDelta(delta);
		HydroFlowDisplay = flow.HasValue ? $"{flow.Value:F1} m3/h" : "--";
		HydroPressureDisplay = pressure.HasValue ? $"{pressure.Value:F1} {pressureScale}" : "--";
		// A missing count becomes 0 and fractional values round, so 2.6 shows as 3 racks.
		HydroActiveRackCount = (int)Math.Round(GetDoubleNullable(root, "electrical_active_rack_count") ?? 0);

		// Rows are added only for values that are present, and the call order sets the display
		// order in each group.
		PopulateMetric(HydroThermalMetrics, "Switch Gear", GetDoubleNullable(root, "temperature_switch_gear"), isTemperature: true);
		PopulateMetric(HydroThermalMetrics, "Inlet", inlet, isTemperature: true);
		PopulateMetric(HydroThermalMetrics, "Outlet", outlet, isTemperature: true);
		PopulateMetric(HydroThermalMetrics, "TSI", GetDoubleNullable(root, "tsi"), isTemperature: true);
		PopulateMetric(HydroThermalMetrics, "TSO", GetDoubleNullable(root, "tso"), isTemperature: true);
		PopulateMetric(HydroThermalMetrics, "TC1", GetDoubleNullable(root, "tc1"), isTemperature: true);
		PopulateMetric(HydroThermalMetrics, "TC2", GetDoubleNullable(root, "tc2"), isTemperature: true);
		PopulateMetric(HydroThermalMetrics, "TC3", GetDoubleNullable(root, "tc3"), isTemperature: true);
		PopulateMetric(HydroThermalMetrics, "TC4", GetDoubleNullable(root, "tc4"), isTemperature: true);
		PopulateMetric(HydroThermalMetrics, "TC5", GetDoubleNullable(root, "tc5"), isTemperature: true);

		PopulateMetric(HydroProcessMetrics, "PSO", GetDoubleNullable(root, "pso"));
		PopulateMetric(HydroProcessMetrics, "PSPO", GetDoubleNullable(root, "pspo"));
		PopulateMetric(HydroProcessMetrics, "PSPI", GetDoubleNullable(root, "pspi"));
		PopulateMetric(HydroProcessMetrics, "PSFI", GetDoubleNullable(root, "psfi"));
		PopulateMetric(HydroProcessMetrics, "Flow Rate", flow, suffix: "m3/h");
		PopulateMetric(HydroProcessMetrics, "Pressure", pressure, suffix: pressureScale);

		PopulateMetric(HydroEquipmentMetrics, "Fan Speed", GetDoubleNullable(root, "fan_speed"), suffix: "%");
		PopulateMetric(HydroEquipmentMetrics, "Fan Setpoint", GetDoubleNullable(root, "fan_speed_setpoint"), suffix: "%");
		PopulateMetric(HydroEquipmentMetrics, "Manual Fan Speed", GetDoubleNullable(root, "manual_fan_speed"), suffix: "%");
		// Fan Mode is always added: a value above 0.5 (true, 1, "0.7") gives Auto, and a missing
		// or lower value gives Manual.
		PopulateMetric(HydroEquipmentMetrics, "Fan Mode", GetBoolFromNumeric(root, "fan_mode") ? "Auto" : "Manual");
		// A missing or unparseable flag formats as "--", which the string overload drops, so the
		// row is skipped.
		PopulateMetric(HydroEquipmentMetrics, "Fan Running", FormatBool(GetBoolNullable(root, "fan_running")));
		PopulateMetric(HydroEquipmentMetrics, "Valve Feedback", GetDoubleNullable(root, "valve_feedback"), suffix: "%");
		PopulateMetric(HydroEquipmentMetrics, "Fluid Level", GetDoubleNullable(root, "fluid_level"), suffix: "%");
		PopulateMetric(HydroEquipmentMetrics, "Pump Changeover", GetDoubleNullable(root, "pump_changeover_hours"), suffix: "h");
		PopulateMetric(HydroEquipmentMetrics, "Pump 1 Runtime", GetDoubleNullable(root, "pump_1_runtime"), suffix: "h");
		PopulateMetric(HydroEquipmentMetrics, "Pump 2 Runtime", GetDoubleNullable(root, "pump_2_runtime"), suffix: "h");
		PopulateMetric(HydroEquipmentMetrics, "Manual Pump 1", FormatBool(GetBoolNullable(root, "manual_pump_1")));
		PopulateMetric(HydroEquipmentMetrics, "Manual Pump 2", FormatBool(GetBoolNullable(root, "manual_pump_2")));
		PopulateMetric(HydroEquipmentMetrics, "Manual Pump 3", FormatBool(GetBoolNullable(root, "manual_pump_3")));
		PopulateMetric(HydroEquipmentMetrics, "Manual Pump 4", FormatBool(GetBoolNullable(root, "manual_pump_4")));
		PopulateMetric(HydroEquipmentMetrics, "Bypass Valve", FormatBool(GetBoolNullable(root, "bypass_valve")));

		// Each rack accepts RackId in either casing and defaults to "Rack". Missing currents and
		// display power become 0, while RawPowerWatts stays null when absent.
		if (TryGetProperty(root, "electrical_racks", out var racks) && racks.ValueKind == JsonValueKind.Array)
		{
			foreach (var rackElement in racks.EnumerateArray())
			{
				HydroElectricalRacks.Add(new GigaHydroElectricalRack
				{
					RackId = GetString(rackElement, "RackId") ?? GetString(rackElement, "rackId") ?? "Rack",
					CurrentA = GetDoubleNullable(rackElement, "CurrentA") ?? 0,
					CurrentB = GetDoubleNullable(rackElement, "CurrentB") ?? 0,
					CurrentC = GetDoubleNullable(rackElement, "CurrentC") ?? 0,
					DisplayPowerKw = GetDoubleNullable(rackElement, "DisplayPowerKw") ?? GetDoubleNullable(rackElement, "DisplayedPowerKw") ?? 0,
					RawPowerWatts = GetDoubleNullable(rackElement, "RawPowerWatts")
				});
			}
		}

		// The rack total is used only when no electrical_total_kw is given. For racks of 12.4 and
		// 8.3 kW the sum is 20.7, shown by F0 as "21 kW total".
		if (totalPower == null && HydroElectricalRacks.Count > 0)
		{
			totalPower = HydroElectricalRacks.Sum(r => r.DisplayPowerKw);
		}

		HydroElectricalTotalDisplay = totalPower.HasValue ? $"{totalPower.Value:F0} kW total" : "--";
	}

	private void UpdateFormattedTemperature()
	{
		if (Temperature.HasValue)
		{
			FormattedTemperature = FormatTemperature(Temperature.Value);
		}
		else
		{
			FormattedTemperature = "--";
		}
	}

	private string FormatTemperature(double value) => FormatTemperature((double?)value);
	/// <summary>
	/// Converts to Fahrenheit with the +32 offset when imperial, so 25 becomes "77.0 °F"; null
	/// yields "--".
	/// </summary>
	private string FormatTemperature(double? value)
	{
		if (!value.HasValue)
		{
			return "--";
		}

		if (_isImperial)
		{
			var f = (value.Value * 9.0 / 5.0) + 32.0;
			return $"{f:F1} °F";
		}

		return $"{value.Value:F1} °C";
	}

	/// <summary>
	/// A difference is only scaled and gets no +32 offset, so a 10 °C delta shows as "18.0 °F".
	/// </summary>
	private string FormatTemperatureDelta(double? value)
	{
		if (!value.HasValue)
		{
			return "--";
		}

		if (_isImperial)
		{
			var delta = value.Value * 9.0 / 5.0;
			return $"{delta:F1} °F";
		}

		return $"{value.Value:F1} °C";
	}

	/// <summary>
	/// Null gives "--", which the string PopulateMetric overload treats as absent.
	/// </summary>
	private static string FormatBool(bool? value) => value.HasValue ? (value.Value ? "Yes" : "No") : "--";

	/// <summary>
	/// Temperature values go through the unit-aware formatter and ignore any suffix; other values
	/// get one decimal and an optional suffix, so 42 with "%" gives "42.0 %".
	/// </summary>
	private void PopulateMetric(ObservableCollection<MetricItem> target, string key, double? value, bool isTemperature = false, string suffix = "")
	{
		if (!value.HasValue)
		{
			return;
		}

		var formatted = isTemperature
			? FormatTemperature(value)
			: suffix.Length > 0
				? $"{value.Value:F1} {suffix}"
				: $"{value.Value:F1}";

		target.Add(new MetricItem { Key = key, Value = formatted });
	}

	/// <summary>
	/// Rejects empty text and the "--" placeholder so unknown states add no row.
	/// </summary>
	private static void PopulateMetric(ObservableCollection<MetricItem> target, string key, string? value)
	{
		if (string.IsNullOrWhiteSpace(value) || value == "--")
		{
			return;
		}

		target.Add(new MetricItem { Key = key, Value = value });
	}

	/// <summary>
	/// Parses DriverConfig on each read. The default is returned for empty text, a missing key or a
	/// JSON null. It is also returned when parsing fails, when the root is not an object, or when
	/// the value is not a string, because those throws are caught.
	/// </summary>
	private string GetConfigValue(string key, string defaultValue)
	{
		if (string.IsNullOrEmpty(DriverConfig)) return defaultValue;
		try {
			var doc = JsonDocument.Parse(DriverConfig);
			if (doc.RootElement.TryGetProperty(key, out var prop)) {
				return prop.GetString() ?? defaultValue;
			}
		} catch {}
		return defaultValue;
	}

	/// <summary>
	/// Reads the existing config as string pairs. If that fails, for example because a value is
	/// numeric, it starts from an empty dictionary and only the key being set survives. Assigning
	/// DriverConfig runs OnDriverConfigChanged, which also refreshes OperationsProfileSummary.
	/// </summary>
	private void SetConfigValue(string key, string value)
	{
		var dict = new Dictionary<string, string>();
		if (!string.IsNullOrEmpty(DriverConfig)) {
			try {
				dict = JsonSerializer.Deserialize<Dictionary<string, string>>(DriverConfig) ?? new();
			} catch {}
		}
		dict[key] = value;
		DriverConfig = JsonSerializer.Serialize(dict);
		
		// Notify other properties so the bindings all get updated
		OnPropertyChanged(nameof(SnmpReadCommunity));
		OnPropertyChanged(nameof(SnmpWriteCommunity));
		OnPropertyChanged(nameof(HttpUsername));
		OnPropertyChanged(nameof(HttpPassword));
	}

	/// <summary>
	/// Tries an exact match first and then a case-insensitive scan, which returns the first match
	/// in document order. A non-object element throws InvalidOperationException, and
	/// ApplyExtendedData's catch absorbs that.
	/// </summary>
	private static bool TryGetProperty(JsonElement element, string propertyName, out JsonElement property)
	{
		if (element.TryGetProperty(propertyName, out property))
		{
			return true;
		}

		foreach (var prop in element.EnumerateObject())
		{
			if (string.Equals(prop.Name, propertyName, StringComparison.OrdinalIgnoreCase))
			{
				property = prop.Value;
				return true;
			}
		}

		property = default;
		return false;
	}

	/// <summary>
	/// Numbers are read directly, true and false map to 1 and 0, and strings are parsed with the
	/// invariant culture, so "1,234.5" gives 1234.5. Any other kind, or an unparseable string,
	/// gives null.
	/// </summary>
	private static double? GetDoubleNullable(JsonElement element, string propertyName)
	{
		if (!TryGetProperty(element, propertyName, out var property))
		{
			return null;
		}

		if (property.ValueKind == JsonValueKind.Number)
		{
			return property.GetDouble();
		}

		if (property.ValueKind == JsonValueKind.True)
		{
			return 1;
		}

		if (property.ValueKind == JsonValueKind.False)
		{
			return 0;
		}

		if (property.ValueKind == JsonValueKind.String && double.TryParse(property.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
		{
			return parsed;
		}

		return null;
	}

	/// <summary>
	/// String values try bool.TryParse first ("True", "false") and then numeric parsing, where any
	/// non-zero number such as "2" is true and "0" is false.
	/// </summary>
	private static bool? GetBoolNullable(JsonElement element, string propertyName)
	{
		if (!TryGetProperty(element, propertyName, out var property))
		{
			return null;
		}

		if (property.ValueKind == JsonValueKind.True)
		{
			return true;
		}

		if (property.ValueKind == JsonValueKind.False)
		{
			return false;
		}

		if (property.ValueKind == JsonValueKind.Number)
		{
			return property.GetDouble() != 0;
		}

		if (property.ValueKind == JsonValueKind.String)
		{
			if (bool.TryParse(property.GetString(), out var boolParsed))
			{
				return boolParsed;
			}

			if (double.TryParse(property.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var numericParsed))
			{
				return numericParsed != 0;
			}
		}

		return null;
	}

	/// <summary>
	/// Any value over 0.5 counts as true, including JSON true (read as 1) and numeric strings; a
	/// missing or non-numeric value is false.
	/// </summary>
	private static bool GetBoolFromNumeric(JsonElement element, string propertyName)
	{
		var value = GetDoubleNullable(element, propertyName);
		return value.HasValue && value.Value > 0.5;
	}

	/// <summary>
	/// A non-string value comes back as its raw JSON text, so a numeric RackId of 7 becomes "7"
	/// instead of falling through to the default.
	/// </summary>
	private static string? GetString(JsonElement element, string propertyName)
	{
		if (!TryGetProperty(element, propertyName, out var property))
		{
			return null;
		}

		return property.ValueKind == JsonValueKind.String ? property.GetString() : property.ToString();
	}
}
