/*
 * Shows the details of one fleet miner in a window. The constructor resolves the name of the
 * miner's credential profile. It then wraps the miner, the tester view model and that name in a
 * private model, which becomes the data context for binding. The model's display strings are
 * recomputed on every read from the miner's current values. Left-button drags move the window, and
 * a click handler closes it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using AlveTia.App.ViewModels;
using AlveTia.Core.Models;

namespace AlveTia.App.Views;

public partial class AsicMinerDetailsDialog : Window
{
    public AsicMinerDetailsDialog(
        AsicFleetMinerState miner,
        TesterViewModel testerViewModel,
        IReadOnlyList<AsicCredentialProfile> credentialProfiles,
        string defaultProfileId)
    {
        InitializeComponent();
        DataContext = new AsicMinerDetailsDialogModel(
            miner,
            testerViewModel,
            GetCredentialProfileName(miner.CredentialProfileId, credentialProfiles, defaultProfileId));
    }

    private static string GetCredentialProfileName(
        string credentialProfileId,
        IReadOnlyList<AsicCredentialProfile> credentialProfiles,
        string defaultProfileId)
    {
        // A blank or whitespace id on the miner falls back to the default profile id. Matching
        // ignores case, and no match yields "Credential: none".
        string profileId = string.IsNullOrWhiteSpace(credentialProfileId)
            ? defaultProfileId
            : credentialProfileId;
        AsicCredentialProfile? profile = credentialProfiles.FirstOrDefault(item =>
            string.Equals(item.Id, profileId, StringComparison.OrdinalIgnoreCase));
        return profile is null ? "Credential: none" : $"Credential: {profile.Name}";
    }

    private sealed class AsicMinerDetailsDialogModel
    {
        public AsicMinerDetailsDialogModel(
            AsicFleetMinerState miner,
            TesterViewModel tester,
            string credentialProfileName)
        {
            Miner = miner;
            Tester = tester;
            CredentialProfileName = credentialProfileName;
        }

        public AsicFleetMinerState Miner { get; }

        public TesterViewModel Tester { get; }

        public string CredentialProfileName { get; }

        public string StatusText =>
            $"{Miner.ConnectionState} - {Miner.MiningState} - Last seen {LastSeenDisplay}";

        /// <summary>
        /// An unset (default) timestamp shows "--". Any other value is converted to local time and
        /// shown in the current culture's short date and time pattern.
        /// </summary>
        public string LastSeenDisplay =>
            Miner.LastSeenUtc == default
                ? "--"
                : Miner.LastSeenUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);

        /// <summary>
        /// Days are truncated from TotalDays and seconds are dropped, so an uptime of 2 days 12
        /// hours 30 minutes 45 seconds shows as "2d 12h 30m".
        /// </summary>
        public string UptimeDisplay =>
            Miner.Uptime is null
                ? "--"
                : $"{(int)Miner.Uptime.Value.TotalDays}d {Miner.Uptime.Value.Hours}h {Miner.Uptime.Value.Minutes}m";
    }

    private void Window_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // WPF's DragMove works only while the left button is pressed, so other buttons are
        // ignored.
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
