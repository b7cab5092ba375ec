/*
 * Immutable record with value equality that holds the prefix, number and letter bounds, padding
 * and spacing for a bulk zone sequence.
 */
using AlveTia.Core.Interfaces;

namespace AlveTia.App.Helpers;

public sealed record BulkZoneSequenceOptions(
    string Prefix,
    BulkZoneSequenceKind Kind,
    int StartNumber,
    int EndNumber,
    string StartLetter,
    string EndLetter,
    int PaddingDigits,
    bool AddSpaceBeforeValue);
