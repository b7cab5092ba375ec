namespace AlveTia.Core.Models;

/// <summary>
/// Health of the electricity price feed: an outage is raised after failed polls and cleared by
/// the next good one.
/// </summary>
public class PriceFeedHealth
{
    public bool IsOutageActive { get; set; }
    public int ConsecutiveFailures { get; set; }
    public DateTime? LastSuccessUtc { get; set; }
    public DateTime? LastFailureUtc { get; set; }
    public string StatusMessage { get; set; } = string.Empty;
}
