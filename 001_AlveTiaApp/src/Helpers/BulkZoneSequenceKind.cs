/*
 * Two kinds of bulk zone sequence: numeric or alphabetic.
 */
using AlveTia.Core.Models;

namespace AlveTia.App.Helpers;

public enum BulkZoneSequenceKind
{
    Number,
    Letter
}
