/*
 * Three-way classification of a trend: upward, downward or stable.
 */
using Microsoft.Extensions.Logging;
using AlveTia.Core.DataAccess;
using AlveTia.Core.Models.Snapshots;

namespace AlveTia.App.Services;

public enum TrendDirection
{
    Upward,
    Downward,
    Stable
}
