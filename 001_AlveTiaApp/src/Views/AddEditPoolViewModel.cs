/*
 * Backs the add-or-edit pool form: it holds the editable pool fields and converts expected
 * hashrate between the selected mining profile's unit and terahashes. It also validates the input
 * and builds a MiningPool from it. The constructor fills the fields from an existing pool,
 * converting its stored TH/s into the profile's unit, or uses defaults for a new one.
 * TestConnectionAsync validates the input, builds a model through GetModel and queries the source
 * for that pool type with a 15-second timeout, reporting through TestStatus and TestStatusColor.
 * GetModel carries over fields that are not edited here from the existing pool.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;
using AlveTia.Infrastructure.Services.Miners;
using AlveTia.App.Helpers;

namespace AlveTia.App.Views
{
    public partial class AddEditPoolViewModel: ObservableObject
    {
        private readonly MinerSourceFactory _sourceFactory;
        /// <summary>
        /// Null when adding a new pool; GetModel copies the encrypted key, worker pattern, enabled
        /// flag and last readings from it when present.
        /// </summary>
        private readonly MiningPool? _existing;
        /// <summary>
        /// Assigned through SelectedTemplate in both constructor branches before any binding reads
        /// it.
        /// </summary>
        private PoolTemplate _selectedTemplate = default!;

        /// <summary>
        /// Plain auto-properties like this one raise no change notification when set from code.
        /// </summary>
        public string CustomerName { get; set; } = "";

        public string ApiKey { get; set; } = "";

        public string Identifier { get; set; } = "";

        /// <summary>
        /// Held in the current profile's hashrate unit, not in TH/s; GetModel converts it back.
        /// </summary>
        private double _expectedHashrate;
        public double ExpectedHashrate 
        { 
            get => _expectedHashrate;
            set => SetProperty(ref _expectedHashrate, value);
        }

        private string _miningProfileCode = "BTC";
        public string MiningProfileCode
        {
            get => _miningProfileCode;
            set
            {
                // The current value is read in TH/s under the old code before the code changes, so
                // the same rate can be re-expressed in the new profile's unit.
                var currentTh = MiningProfileCatalog.ToTerahashes(ExpectedHashrate, _miningProfileCode);
                // A null code is stored as empty; if the code is unchanged, no conversion or extra
                // notification happens.
                if (!SetProperty(ref _miningProfileCode, value ?? string.Empty)) return;

                ExpectedHashrate = MiningProfileCatalog.FromTerahashes(currentTh, _miningProfileCode);
                OnPropertyChanged(nameof(MiningProfileSummary));
                OnPropertyChanged(nameof(ExpectedHashrateLabel));
            }
        }

        public string MiningProfileSummary
        {
            get
            {
                // An empty code shows a hint instead of looking up a profile.
                if (string.IsNullOrWhiteSpace(MiningProfileCode)) return "Choose a known profile or enter a custom code. Custom profiles use TH/s by default.";
                var profile = MiningProfileCatalog.Get(MiningProfileCode);
                return $"{profile.DisplayName} - {profile.Algorithm} - {profile.HashrateUnit}";
            }
        }

        public string ExpectedHashrateLabel => $"Expected Hashrate ({MiningProfileCatalog.Get(MiningProfileCode).HashrateUnit})";

        public PoolTemplate SelectedTemplate 
        { 
            get => _selectedTemplate;
            set
            {
                // The dependent visibility and label notifications are raised even when the
                // template did not change.
                SetProperty(ref _selectedTemplate, value);
                OnPropertyChanged(nameof(ApiKeyVisibility));
                OnPropertyChanged(nameof(IdentifierVisibility));
                OnPropertyChanged(nameof(ApiKeyLabel));
                OnPropertyChanged(nameof(IdentifierLabel));
            }
        }

        public List<PoolTemplate> Templates { get; } = PoolTemplate.All;
        /// <summary>
        /// Lists the code of each catalog definition, in catalog order.
        /// </summary>
        public IReadOnlyList<string> MiningProfileCodes { get; } = MiningProfileCatalog.Definitions
            .Select(definition => definition.Code)
            .ToList();

        [ObservableProperty]
        private string _testStatus = "";
        
        [ObservableProperty]
        private Brush _testStatusColor = Brushes.Gray;

        public IAsyncRelayCommand TestConnectionCommand { get; }

        public AddEditPoolViewModel(MinerSourceFactory sourceFactory, MiningPool? existing)
        {
            _sourceFactory = sourceFactory;
            _existing = existing;
            TestConnectionCommand = new AsyncRelayCommand(TestConnectionAsync);

            if (existing != null)
            {
                CustomerName = existing.CustomerName;
                // Falls back to the first template when no template matches the stored pool type.
                SelectedTemplate = Templates.FirstOrDefault(t => t.Type == existing.Type) ?? Templates.First();
                ApiKey = existing.ApiKey;
                Identifier = existing.Identifier;
                // The code is set before the hashrate: the code setter converts the current
                // ExpectedHashrate, which is still 0 here, and then the stored TH/s is converted
                // into the profile's unit. In the reverse order, the setter would convert the
                // loaded value a second time.
                MiningProfileCode = MiningProfileCatalog.NormalizeCode(existing.MiningProfileCode);
                ExpectedHashrate = MiningProfileCatalog.FromTerahashes(existing.ExpectedHashrate, MiningProfileCode);
            }
            else
            {
                SelectedTemplate = Templates.First();
                // The field already starts as "BTC", so this set changes nothing and triggers no
                // conversion.
                MiningProfileCode = "BTC";
            }
        }

        private async Task TestConnectionAsync()
        {
            // Validation errors are shown in red without contacting the pool.
            var error = Validate();
            if (!string.IsNullOrWhiteSpace(error))
            {
                TestStatus = error;
                TestStatusColor = Brushes.Red;
                return;
            }

            TestStatus = "Testing...";
            TestStatusColor = Brushes.Yellow;

            try
            {
                var model = GetModel();
                // The source is chosen by the pool type of the built model.
                var source = _sourceFactory.GetSource(model.Type);

                // The call is cancelled after 15 seconds; if the source honours the token,
                // cancellation arrives as an exception and is reported by the catch below.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
                {
                    var result = await source.GetStatusAsync(model, cts.Token);
                    // A null status is reported as a failed connection rather than as an error.
                    if (result != null)
                    {
                        TestStatus = $"Success! {MiningProfileCatalog.FormatHashrate(result.Hashrate, model.MiningProfileCode)}, {result.ActiveWorkers} Workers";
                        TestStatusColor = Brushes.LightGreen;
                    }
                    else
                    {
                        TestStatus = "Connection Failed. Check Settings.";
                        TestStatusColor = Brushes.Red;
                    }
                }
            }
            catch (Exception ex)
            {
                TestStatus = "Error: " + ex.Message;
                TestStatusColor = Brushes.Red;
            }
        }

        /// <summary>
        /// Returns the message of the first failing rule, checked in this order: name, profile,
        /// BTC-only provider, API key, identifier. Returns null when every rule passes.
        /// </summary>
        public string? Validate()
        {
            if (string.IsNullOrWhiteSpace(CustomerName)) return "Customer Name is required.";
            if (string.IsNullOrWhiteSpace(MiningProfileCode)) return "Mining Profile is required.";
            var normalizedProfile = MiningProfileCatalog.NormalizeCode(MiningProfileCode);
            // Compares the normalized code case-insensitively, so any code that normalizes to BTC
            // passes for these providers.
            if (IsBitcoinOnlyProvider(SelectedTemplate?.Type) && !string.Equals(normalizedProfile, "BTC", StringComparison.OrdinalIgnoreCase))
                return $"{SelectedTemplate?.Name ?? "Selected provider"} only supports the BTC mining profile. Select BTC or a different pool provider.";
            if ((SelectedTemplate?.RequiresApiKey ?? false) && string.IsNullOrWhiteSpace(ApiKey)) 
                return $"{ApiKeyLabel} is required.";
            if ((SelectedTemplate?.RequiresIdentifier ?? false) && string.IsNullOrWhiteSpace(Identifier)) 
                return $"{IdentifierLabel} is required.";
            return null;
        }

        /// <summary>
        /// These three provider types accept only the BTC profile.
        /// </summary>
        private static bool IsBitcoinOnlyProvider(MiningPoolType? provider) =>
            provider is MiningPoolType.ViaBtc or MiningPoolType.BraiinsPool or MiningPoolType.OCEAN;

        /// <summary>
        /// An id of 0 keeps the existing pool's id, or 0 for a new pool; any other value overrides
        /// it.
        /// </summary>
        public MiningPool GetModel(int id = 0)
        {
            var normalizedProfile = MiningProfileCatalog.NormalizeCode(MiningProfileCode);

            // Text fields are trimmed, and the hashrate is stored back in TH/s under the
            // normalized code. A new pool is enabled and gets a pattern whose Zone group captures
            // the text before the first hyphen, e.g. "A1-rig07" gives Zone "A1".
            return new MiningPool
            {
                Id = id == 0 ? (_existing?.Id ?? 0) : id,
                CustomerName = CustomerName.Trim(),
                Type = SelectedTemplate.Type,
                ApiKey = ApiKey.Trim(),
                ApiKeyEncrypted = _existing?.ApiKeyEncrypted ?? string.Empty,
                Identifier = Identifier.Trim(),
                WorkerNamePattern = _existing?.WorkerNamePattern ?? "^(?<Zone>[^-]+)-.*",
                MiningProfileCode = normalizedProfile,
                ExpectedHashrate = MiningProfileCatalog.ToTerahashes(ExpectedHashrate, normalizedProfile),
                Enabled = _existing?.Enabled ?? true,
                LastHashrate = _existing?.LastHashrate ?? 0,
                LastUpdated = _existing?.LastUpdated
            };
        }

        /// <summary>
        /// Collapsed when no template is selected or the template does not need an API key; the
        /// identifier field follows the same rule on the next line.
        /// </summary>
        public System.Windows.Visibility ApiKeyVisibility => (SelectedTemplate?.RequiresApiKey ?? false) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        public System.Windows.Visibility IdentifierVisibility => (SelectedTemplate?.RequiresIdentifier ?? false) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        public string ApiKeyLabel => SelectedTemplate?.ApiKeyLabel ?? "API Key";
        public string IdentifierLabel => SelectedTemplate?.IdentifierLabel ?? "Identifier";
    }
}
