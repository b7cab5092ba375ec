/*
 * Checks three things. Mining profile codes are normalized to the catalog spelling. Scrypt
 * profiles convert terahashes to gigahashes by a factor of 1000 for display. An unknown code
 * becomes a custom TH/s profile without being added to the catalog definitions.
 */
using AlveTia.Core.Models;

namespace AlveTia.Tests.Core;

public class MiningProfileCatalogTests
{
    /// <summary>
    /// Null or blank gives BTC, and case and surrounding spaces are dropped. doge+ltc is reordered
    /// to LTC+DOGE, while an unknown code keeps its own spelling.
    /// </summary>
    [Theory]
    [InlineData(null, "BTC")]
    [InlineData("  ", "BTC")]
    [InlineData(" btc ", "BTC")]
    [InlineData("doge+ltc", "LTC+DOGE")]
    [InlineData("MyCoin", "MyCoin")]
    public void NormalizeCode_GivesTheCatalogSpelling(string? code, string expected)
    {
        Assert.Equal(expected, MiningProfileCatalog.NormalizeCode(code));
    }

    [Fact]
    public void ScryptProfilesAreShownInGigahashes()
    {
        var profile = MiningProfileCatalog.Get("ltc+doge");

        Assert.Equal("Scrypt", profile.Algorithm);
        Assert.Equal(2500, MiningProfileCatalog.FromTerahashes(2.5, "LTC+DOGE"));
        Assert.Equal(2.5, MiningProfileCatalog.ToTerahashes(2500, "LTC+DOGE"));
        Assert.Equal("2,500.00 GH/s", MiningProfileCatalog.FormatHashrate(2.5, "LTC+DOGE"));
    }

    [Fact]
    public void AnUnknownCodeIsACustomProfileInTerahashes()
    {
        var profile = MiningProfileCatalog.Get("MyCoin");

        Assert.Equal("MyCoin", profile.DisplayName);
        Assert.Equal("TH/s", profile.HashrateUnit);
        Assert.Equal("12.00 TH/s", MiningProfileCatalog.FormatHashrate(12, "MyCoin"));
        Assert.DoesNotContain(MiningProfileCatalog.Definitions, definition => definition.Code == "MyCoin");
    }
}
