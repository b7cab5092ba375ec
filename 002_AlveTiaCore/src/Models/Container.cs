namespace AlveTia.Core.Models;

/// <summary>A mining container fed by one breaker; its devices point to it by ContainerId.</summary>
public class Container
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public double BreakerAmps { get; set; }
    public ICollection<Device> Devices { get; set; } = new List<Device>();
}
