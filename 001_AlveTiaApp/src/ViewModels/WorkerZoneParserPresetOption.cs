/*
 * Pairs a worker zone parser preset value with a name.
 */
using AlveTia.Core.Models;

namespace AlveTia.App.ViewModels;

/// <summary>
/// Being a record, two options are equal only when both Value and Name match.
/// </summary>
public sealed record WorkerZoneParserPresetOption(WorkerZoneParserPreset Value, string Name);
