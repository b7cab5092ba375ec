using System;
using System.Collections.Generic;
using System.Linq;

namespace AlveTia.Core.Helpers;

/// <summary>
/// Site-local day and hour conversion. The site's time zone anchors every
/// "today / this week / hour to hour" window.
/// </summary>
public sealed class SiteClock
{
    private readonly TimeZoneInfo _timeZone;

    public SiteClock(TimeZoneInfo timeZone)
    {
        ArgumentNullException.ThrowIfNull(timeZone);
        _timeZone = timeZone;
    }

    public TimeZoneInfo TimeZone => _timeZone;

    public string TimeZoneId => _timeZone.Id;

    /// <summary>
    /// Resolves a time zone id, falling back to the host zone for an empty or unknown id.
    /// </summary>
    public static SiteClock FromId(string? timeZoneId)
    {
        // An empty id or an id the host does not know falls back to the host's zone rather than
        // throwing, so the site's hours follow that machine's rules.
        if (string.IsNullOrWhiteSpace(timeZoneId))
            return new SiteClock(TimeZoneInfo.Local);

        try
        {
            return new SiteClock(TimeZoneInfo.FindSystemTimeZoneById(timeZoneId));
        }
        catch (TimeZoneNotFoundException)
        {
            return new SiteClock(TimeZoneInfo.Local);
        }
        catch (InvalidTimeZoneException)
        {
            return new SiteClock(TimeZoneInfo.Local);
        }
    }

    public DateOnly LocalDateOf(DateTime utc) => DateOnly.FromDateTime(ToLocal(utc));

    public int LocalHourOf(DateTime utc) => ToLocal(utc).Hour;

    public DateTime ToLocal(DateTime utc)
    {
        // Any kind is treated as UTC. A Local or Unspecified value is reinterpreted rather than
        // converted.
        var value = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
        return TimeZoneInfo.ConvertTimeFromUtc(value, _timeZone);
    }

    public DateOnly Today(DateTime? nowUtc = null) => LocalDateOf(nowUtc ?? DateTime.UtcNow);

    public DateTime DayStartUtc(DateOnly localDate) => ToUtc(localDate.ToDateTime(TimeOnly.MinValue));

    public DateTime DayEndUtc(DateOnly localDate) => DayStartUtc(localDate.AddDays(1));

    /// <summary>
    /// Minutes in the site-local day, 60 * 23 on a spring-forward day, etc.
    /// </summary>
    public int MinutesInDay(DateOnly localDate)
        => (int)Math.Round((DayEndUtc(localDate) - DayStartUtc(localDate)).TotalMinutes);

    /// <summary>
    /// The site-local day split into hour windows, in UTC.
    /// </summary>
    public IReadOnlyList<EnergyHourWindow> HoursIn(DateOnly localDate)
    {
        var start = DayStartUtc(localDate);
        var end = DayEndUtc(localDate);
        var hours = new List<EnergyHourWindow>();

        // The loop steps in UTC hours, so a 23-hour day yields 23 windows and a 25-hour day yields
        // 25, with the repeated local hour appearing twice. The clamp keeps the last window inside
        // the day when the offset shift is not a whole hour.
        for (var cursor = start; cursor < end; cursor = cursor.AddHours(1))
        {
            var next = cursor.AddHours(1);
            if (next > end)
                next = end;

            hours.Add(new EnergyHourWindow(cursor, next, localDate, LocalHourOf(cursor)));
        }

        return hours;
    }

    public static DateOnly StartOfWeek(DateOnly date, DayOfWeek firstDayOfWeek = DayOfWeek.Monday)
    {
        // Adding 7 keeps the difference non-negative before the modulo. For example, Sunday (0)
        // with Monday (1) gives (0-1+7)%7 = 6 days back.
        var shift = ((int)date.DayOfWeek - (int)firstDayOfWeek + 7) % 7;
        return date.AddDays(-shift);
    }

    public static DateOnly StartOfMonth(DateOnly date) => new(date.Year, date.Month, 1);

    private DateTime ToUtc(DateTime localWallClock)
    {
        var local = DateTime.SpecifyKind(localWallClock, DateTimeKind.Unspecified);

        if (_timeZone.IsInvalidTime(local))
        {
            // Spring-forward gap: the wall-clock time does not exist, so resolve to
            // the first instant after the gap.
            for (var minuteStep = 1; minuteStep <= 24 * 60; minuteStep++)
            {
                var candidate = local.AddMinutes(minuteStep);
                if (!_timeZone.IsInvalidTime(candidate))
                    return TimeZoneInfo.ConvertTimeToUtc(candidate, _timeZone);
            }
        }

        if (_timeZone.IsAmbiguousTime(local))
        {
            // Fall-back overlap: take the earlier (first occurrence) instant.
            var offsets = _timeZone.GetAmbiguousTimeOffsets(local);
            // UTC = local - offset, so the larger offset gives the earlier instant. Daylight
            // +02:00 comes before standard +01:00.
            var earlier = offsets.Max();
            return DateTime.SpecifyKind(local - earlier, DateTimeKind.Utc);
        }

        return TimeZoneInfo.ConvertTimeToUtc(local, _timeZone);
    }
}

/// <summary>
/// One UTC window of a site-local day; shorter than an hour only where a clock shift is not a
/// whole hour.
/// </summary>
public sealed record EnergyHourWindow(DateTime StartUtc, DateTime EndUtc, DateOnly LocalDate, int LocalHour)
{
    public int Minutes => (int)Math.Round((EndUtc - StartUtc).TotalMinutes);
}
