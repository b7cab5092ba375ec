/*
 * Two-step import contract: InspectAsync builds a preview from a source path. StageImportAsync
 * then takes that preview plus a flag for replacing existing data, so inspection must come first.
 */
using AlveTia.App.Services;

namespace AlveTia.App.Interfaces;

internal interface ILegacyInstallationImportService
{
    Task<LegacyInstallationImportPreview> InspectAsync(
        string sourcePath,
        CancellationToken cancellationToken = default);

    Task<LegacyInstallationImportResult> StageImportAsync(
        LegacyInstallationImportPreview preview,
        bool replaceExistingData,
        CancellationToken cancellationToken = default);
}
