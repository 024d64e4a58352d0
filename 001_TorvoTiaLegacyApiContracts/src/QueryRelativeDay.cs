/*
 * Resolves a calendar date relative to an instant in a named time zone: the UTC anchor is shifted
 * by the zone's offset at that instant, its local day is taken, and DayOffset days are added.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace TorvoTia.LegacyApi.Contracts;

/// <summary>
/// Unknown JSON properties make deserialization fail.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record QueryRelativeDay(string TimeZone, string AsOfUtc, int DayOffset = 0)
{
    /// <summary>
    /// Checks only the zone name's shape and the timestamp format, not whether the zone exists.
    /// </summary>
    internal bool HasValidArguments() => TryParseAnchor(out _);

    public bool TryResolve(out DateOnly date)
    {
        date = default;
        if (!TryParseAnchor(out var instant) || !TimeZoneInfo.TryFindSystemTimeZoneById(TimeZone, out var zone))
            return false;
        // At 23:00 UTC with a +2h offset, the local time is 01:00 on the next day, so that day is
        // the base.
        var localTicks = instant.UtcTicks + zone.GetUtcOffset(instant).Ticks;
        if (localTicks < DateTime.MinValue.Ticks || localTicks > DateTime.MaxValue.Ticks)
            return false;
        // The sum is computed as long so that a large DayOffset cannot overflow int; any result
        // outside the DateOnly range returns false.
        var day = (long)DateOnly.FromDateTime(new DateTime(localTicks)).DayNumber + DayOffset;
        if (day < DateOnly.MinValue.DayNumber || day > DateOnly.MaxValue.DayNumber)
            return false;
        date = DateOnly.FromDayNumber((int)day);
        return true;
    }

    private bool TryParseAnchor(out DateTimeOffset instant)
    {
        instant = default;
        // The anchor must match the format exactly, with a trailing Z and no fractional seconds.
        return TimeZone is { Length: > 0 and <= 128 } zone
            && char.IsAsciiLetterOrDigit(zone[0])
            && !zone.Contains("..", StringComparison.Ordinal)
            && zone.All(character => char.IsAsciiLetterOrDigit(character) || character is '+' or '-' or '_' or '/' or '.' or ' ')
            && DateTimeOffset.TryParseExact(AsOfUtc, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out instant);
    }
}
