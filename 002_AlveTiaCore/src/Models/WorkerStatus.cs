/*
 * Worker states, where Offline is value zero and so the default.
 */
namespace AlveTia.Core.Models;

public enum WorkerStatus
{
    Offline,
    Online,
    Dead
}
