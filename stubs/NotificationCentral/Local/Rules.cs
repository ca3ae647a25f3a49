// Stands in for the maker's TelteFen.NotificationCentral library (no registry serves it): the rules local delivery follows.
namespace TelteFen.NotificationCentral.Local;

public static class LocalDispatchRules
{
    /// <summary>"*" takes every event, an exact id that event, and "prefix.*" every id under prefix (not prefix itself).</summary>
    public static bool EventTypeMatches(IEnumerable<string> patterns, string eventId) =>
        patterns.Any(p => p == "*" || p == eventId
            || (p.EndsWith(".*", StringComparison.Ordinal) && eventId.StartsWith(p.Substring(0, p.Length - 1), StringComparison.Ordinal)));

    /// <summary>Error 3, Warning 2, Success 1; anything else (Info, null) 0.</summary>
    internal static int Rank(string? severity) => (severity ?? "").ToLowerInvariant() switch
    {
        "error" => 3,
        "warning" => 2,
        "success" => 1,
        _ => 0,
    };
}

/// <summary>Quiet hours: from Start to End (over midnight when End is earlier) in TimeZoneId, or this computer's zone.</summary>
public sealed record QuietHoursSetting(bool Enabled, TimeOnly Start, TimeOnly End, string? TimeZoneId)
{
    public bool TryValidate(out string? error)
    {
        error = Enabled && Start == End ? "Quiet hours need an end time that differs from the start time."
            : TimeZoneId is not null && Zone() is null ? "The time zone \"" + TimeZoneId + "\" is not known on this computer."
            : null;
        return error is null;
    }

    private TimeZoneInfo? Zone()
    {
        if (TimeZoneId is null) return TimeZoneInfo.Local;
        try { return TimeZoneInfo.FindSystemTimeZoneById(TimeZoneId); }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException) { return null; }
    }

    internal bool IsQuietAt(DateTimeOffset utc)
    {
        if (!Enabled || Start == End) return false;
        var t = TimeZoneInfo.ConvertTime(utc, Zone() ?? TimeZoneInfo.Local).TimeOfDay;
        TimeSpan s = Start.ToTimeSpan(), e = End.ToTimeSpan();
        return s < e ? t >= s && t < e : t >= s || t < e;
    }
}
