/*
 * Restore progress states; Waiting and Restoring share InProgress's value, so they compare equal.
 */
namespace AlveTia.Core.Models;

public enum RestoreStatus
{
    Pending,
    InProgress,
    Completed,
    Skipped,
    Failed,
    Cancelled,
    Waiting = InProgress,
    Restoring = InProgress
}
