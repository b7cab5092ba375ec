/*
 * Contract for the tester's dialogs: confirming a bulk action with custom button text, asking for
 * a power limit, picking a credential profile, and showing one miner's details. The power-limit
 * and profile prompts return nullable values, so an implementation can report that nothing was
 * chosen.
 */
using AlveTia.App.ViewModels;
using AlveTia.Core.Models;

namespace AlveTia.App.Interfaces;

public interface IAsicTesterDialogService
{
    bool ConfirmBulkAction(string title, string message, string confirmButtonText);
    double? RequestPowerLimit(double? currentPowerLimitWatts);
    string? RequestCredentialProfile(IReadOnlyList<AsicCredentialProfile> profiles, string? currentProfileId, string defaultProfileId);

    void ShowMinerDetails(
        AsicFleetMinerState miner,
        TesterViewModel testerViewModel,
        IReadOnlyList<AsicCredentialProfile> credentialProfiles,
        string defaultProfileId);
}
