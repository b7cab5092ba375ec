/*
 * Connection states of a miner, where Active is an alias of Online.
 */
namespace AlveTia.Core.Models;

public enum AsicMinerConnectionState
{
    Unknown,
    Online,
    Missing,
    Lost,
    Error,
    Active = Online
}
