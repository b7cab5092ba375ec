/*
 * Checks the site clock. It splits a local day into UTC hour slices and gives day lengths across
 * daylight saving changes. It falls back to the host time zone for an unknown or blank id, and it
 * steps a date back to the start of its week.
 */
using AlveTia.Core.Helpers;

namespace AlveTia.Tests.Core;

public class SiteClockTests
{
    private static readonly SiteClock s_chicago = SiteClock.FromId("America/Chicago");

    [Fact]
    public void HoursIn_SplitsAnOrdinaryDayIntoTwentyFourUtcHours()
    {
        var day = new DateOnly(2024, 6, 1);

        var hours = s_chicago.HoursIn(day);

        Assert.Equal(24, hours.Count);
        // In June, Chicago is five hours behind UTC, so local midnight on 1 June starts at 05:00
        // UTC.
        Assert.Equal(new DateTime(2024, 6, 1, 5, 0, 0, DateTimeKind.Utc), hours[0].StartUtc);
        Assert.Equal(Enumerable.Range(0, 24), hours.Select(hour => hour.LocalHour));
        Assert.All(hours, hour => Assert.Equal(60, hour.Minutes));
    }

    /// <summary>
    /// On 10 March 2024 Chicago's clocks skip an hour and on 3 November they repeat one, giving 23
    /// and 25 hourly slices.
    /// </summary>
    [Theory]
    [InlineData(2024, 3, 10, 23)]
    [InlineData(2024, 11, 3, 25)]
    public void HoursIn_FollowsTheClockChangeOnDaylightSavingDays(int year, int month, int day, int expectedHours)
    {
        var date = new DateOnly(year, month, day);

        Assert.Equal(expectedHours, s_chicago.HoursIn(date).Count);
        Assert.Equal(expectedHours * 60, s_chicago.MinutesInDay(date));
    }

    [Fact]
    public void FromId_FallsBackToTheHostZoneForAnUnknownId()
    {
        Assert.Equal(TimeZoneInfo.Local.Id, SiteClock.FromId("Not/AZone").TimeZoneId);
        Assert.Equal(TimeZoneInfo.Local.Id, SiteClock.FromId(" ").TimeZoneId);
    }

    [Fact]
    public void StartOfWeek_StepsBackToTheFirstDay()
    {
        var sunday = new DateOnly(2024, 6, 2);

        // With no first day given the week starts on Monday, so Sunday 2 June steps back to 27
        // May.
        Assert.Equal(new DateOnly(2024, 5, 27), SiteClock.StartOfWeek(sunday));
        Assert.Equal(sunday, SiteClock.StartOfWeek(sunday, DayOfWeek.Sunday));
    }
}
