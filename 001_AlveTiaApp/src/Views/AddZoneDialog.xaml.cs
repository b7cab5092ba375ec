/*
 * Collects a zone's name and electrical settings (breaker amps, phase count, nominal voltage) in a
 * modal window. ZoneElectricalCapacity parses the text inputs and computes the maximum and 80%
 * capacity shown live as the inputs change. The properties are pushed into the controls when the
 * window loads. On OK the control values are read back, keeping earlier values wherever parsing
 * fails.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AlveTia.Core.Helpers;
using AlveTia.Core.Models;
using AlveTia.App.Helpers;

namespace AlveTia.App.Views
{
    public partial class AddZoneDialog : Window
    {
        public string ZoneName { get; set; } = string.Empty;
        public double BreakerAmps { get; set; }
        public int PhaseCount { get; set; } = 1;
        public double NominalVoltage { get; set; } = 120.0;
        public int? ParentZoneId { get; set; }

        /// <summary>
        /// Maps the 1-based phase count to a 0-based list index, e.g. 3 phases gives index 2.
        /// </summary>
        public int PhaseIndex
        {
            get => PhaseCount - 1;
            set => PhaseCount = value + 1;
        }

        public List<Zone> AvailableZones { get; set; } = new();

        public AddZoneDialog()
        {
            InitializeComponent();
            DataContext = this;
            NominalVoltageComboBox.ItemsSource = ZoneElectricalCapacity.StandardVoltages;
            // Handles text typed into the editable voltage box, so a custom voltage also refreshes
            // the summary.
            NominalVoltageComboBox.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(ElectricalTextInput_Changed));
            // Syncing on Loaded picks up property values a caller sets after construction but
            // before showing the window.
            Loaded += (_, _) => SyncElectricalInputs();
            UpdateCapacitySummary();
            ZoneNameTextBox.Focus();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(ZoneName))
            {
                CustomMessageBox.Show("Please enter a zone name.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // If the amps text does not parse, the earlier BreakerAmps value is kept; voltage
            // below works the same way.
            if (ZoneElectricalCapacity.TryParseDouble(BreakerAmpsTextBox.Text, out var amps))
            {
                BreakerAmps = amps;
            }

            // With no selection, SelectedIndex is -1, which clamps to 1 phase.
            PhaseCount = Math.Clamp(PhaseCountComboBox.SelectedIndex + 1, 1, 3);

            if (ZoneElectricalCapacity.TryParseDouble(NominalVoltageComboBox.Text, out var voltage))
            {
                NominalVoltage = voltage;
            }

            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void ElectricalInput_Changed(object sender, RoutedEventArgs e)
        {
            UpdateCapacitySummary();
        }

        private void ElectricalTextInput_Changed(object sender, TextChangedEventArgs e)
        {
            UpdateCapacitySummary();
        }

        private void UpdateCapacitySummary()
        {
            // Change events can fire while InitializeComponent is still building the window,
            // before these named elements exist.
            if (MaxCapacityTextBlock is null || SafeCapacityTextBlock is null)
            {
                return;
            }

            _ = ZoneElectricalCapacity.TryParseDouble(BreakerAmpsTextBox.Text, out var amps);
            _ = ZoneElectricalCapacity.TryParseDouble(NominalVoltageComboBox.Text, out var voltage);
            var phaseCount = PhaseCountComboBox.SelectedIndex + 1;

            // With no phase selected, the index gives 0, so the PhaseCount property is used
            // instead.
            if (phaseCount <= 0)
            {
                phaseCount = PhaseCount;
            }

            var capacity = ZoneElectricalCapacity.Calculate(amps, phaseCount, voltage);

            MaxCapacityTextBlock.Text = $"Max: {capacity.MaxKilowattsDisplay}";
            SafeCapacityTextBlock.Text = $"80% safe: {capacity.SafeContinuousKilowattsDisplay}";
        }

        private void SyncElectricalInputs()
        {
            BreakerAmpsTextBox.Text = BreakerAmps.ToString(CultureInfo.CurrentCulture);
            // Clamps to the three entries, e.g. PhaseCount 3 selects index 2 and 0 selects index
            // 0.
            PhaseCountComboBox.SelectedIndex = Math.Clamp(PhaseCount, 1, 3) - 1;
            NominalVoltageComboBox.Text = NominalVoltage.ToString(CultureInfo.CurrentCulture);
            UpdateCapacitySummary();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Dragging with the left button moves the window.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }
    }
}
