// Stands in for the maker's TelteFen.NotificationCentral library (no registry serves it): net48 lacks the TimeOnly that QuietHoursSetting carries.
#if NETFRAMEWORK
using System.Text.Json;
using System.Text.Json.Serialization;

namespace System;

/// <summary>A time of day, written to JSON as "HH:mm:ss" like .NET's own.</summary>
[JsonConverter(typeof(TimeOnlyJson))]
public readonly record struct TimeOnly(long Ticks)
{
    public static TimeOnly FromDateTime(DateTime d) => new(d.TimeOfDay.Ticks);
    public TimeSpan ToTimeSpan() => new(Ticks);
    public override string ToString() => ToTimeSpan().ToString(@"hh\:mm\:ss");
}

internal sealed class TimeOnlyJson : JsonConverter<TimeOnly>
{
    public override TimeOnly Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
        => new(TimeSpan.Parse(reader.GetString()!, Globalization.CultureInfo.InvariantCulture).Ticks);
    public override void Write(Utf8JsonWriter writer, TimeOnly value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString());
}
#endif
