using System.Net;
using System.Net.Sockets;
using AlveTia.Core.Models;

namespace AlveTia.Core.Helpers;

/// <summary>IPv4 range checks for the miner scan ranges.</summary>
public static class AsicRangeHelper
{
    /// <summary>
    /// True when the address lies between the range's start and end, both included. Anything that
    /// is not an IPv4 address is outside every range.
    /// </summary>
    public static bool ContainsIp(AsicScanRange range, string ipAddress)
    {
        if (ToNumber(ipAddress) is not { } address || ToNumber(range.StartIp) is not { } start || ToNumber(range.EndIp) is not { } end)
        {
            return false;
        }

        return address >= start && address <= end;
    }

    private static uint? ToNumber(string? text)
    {
        if (!IPAddress.TryParse(text?.Trim(), out var address) || address.AddressFamily != AddressFamily.InterNetwork)
        {
            return null;
        }

        var bytes = address.GetAddressBytes();
        return (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
    }
}
