using PrinterPier.Core.Config;
using PrinterPier.Core.Licensing;
using PrinterPier.Core.Printers;

namespace PrinterPier.Core.Engine;

public sealed partial class PollEngine
{
  /// <summary>The meters right now, one sample per watched printer: its last reading, or its last
  /// good meter while it does not answer (counters stay null when it never gave one).</summary>
  public List<MeterSample> CurrentSamples(Settings s, Plan plan, DateTimeOffset nowUtc)
  {
    var samples = new List<MeterSample>();
    lock (_lock)
      foreach (var p in WatchedPrinters(s, plan))
      {
        _states.TryGetValue(p.Id, out var st);
        var r = st?.Last;
        var good = r is { Reachable: true } && r.Meter.Total is not null;
        var meter = good ? r!.Meter : st?.LastMeter;
        var at = good ? r!.AtUtc : st?.LastMeterUtc ?? nowUtc;
        samples.Add(new MeterSample(p.Id, at, good, meter?.Total, meter?.Black, meter?.Color, p.DisplayName,
          p.Serial.Length > 0 ? p.Serial : r?.Serial ?? "", p.Model.Length > 0 ? p.Model : r?.Model ?? "",
          p.Location.Length > 0 ? p.Location : r?.Location ?? ""));
      }
    return samples;
  }

  /// <summary>Rebuilds a finished month's files without announcing them again; false when the month
  /// has no end snapshot or no meter data yet.</summary>
  public bool RebuildMonthReport(int year, int month) =>
    GenerateReport(year, month, toDate: false, _clock(), announce: false) is not null;
}
