/*
 * Wraps TimeOnly with a fixed HH:mm text form. Create throws for an hour outside 0–23 or a minute
 * outside 0–59. ToString(9, 5) zero-pads both parts, and IsValid rejects "25:00" or "09:05:00".
 */
using System;

namespace FENRENOR.Infrastructure.OS;

public class Time
{
    private const string TIME_FORMAT = "HH:mm";
    private readonly TimeOnly _time;

    private Time(int hour, int minute)
    {
        _time = new TimeOnly(hour, minute);
    }

    public static Time Create(int hour, int minute)
    {
        return new Time(hour, minute);
    }

    public static bool IsValid(string time)
    {
        return TimeOnly.TryParseExact(time, TIME_FORMAT, out _);
    }

    public static string ToString(int hour, int minute)
    {
        return Time.Create(hour, minute).ToString();
    }

    public override string ToString()
    {
        return _time.ToString(TIME_FORMAT);
    }
}
