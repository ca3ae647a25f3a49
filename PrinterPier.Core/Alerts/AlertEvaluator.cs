using PrinterPier.Core.Config;
using PrinterPier.Core.Printers;

namespace PrinterPier.Core.Alerts;

/// <summary>
/// State that has to survive between polls: which conditions are currently raised and how
/// long each has been true. Kept on disk so a restart neither re-raises an alert nor
/// forgets that the printer is offline.
/// </summary>
public sealed class PrinterState
{
    public Guid Id { get; set; }
    public PrinterReading? Last { get; set; }
    public DateTimeOffset? LastOkUtc { get; set; }
    /// <summary>
    /// Counts unreachable polls in a row. It is reset to 0 by the first reading that gets through.
    /// </summary>
    public int FailedPolls { get; set; }
    public List<ConditionTrack> Conditions { get; set; } = [];

    /// <summary>The UTC time the last history reading was stored, to thin the history out.</summary>
    public DateTimeOffset? LastHistoryUtc { get; set; }

    /// <summary>The meter readings at the last history sample, to work out a monthly delta.</summary>
    public MeterReading? LastMeter { get; set; }

    /// <summary>When <see cref="LastMeter"/> was taken.</summary>
    public DateTimeOffset? LastMeterUtc { get; set; }

    /// <summary>When the printer was last polled, for the Printers page between alert pulses.</summary>
    public DateTimeOffset? LastPollUtc { get; set; }

    /// <summary>The conditions that are raised right now.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public IEnumerable<ConditionTrack> Open => Conditions.Where(c => c.Raised);
}

/// <summary>One condition being followed for a printer: how long it has held or been gone, and whether it is raised.</summary>
public sealed class ConditionTrack
{
    /// <summary>
    /// Offline is 0, so a track whose Kind was never set reads as Offline.
    /// </summary>
    public AlertKind Kind { get; set; }
    public bool Raised { get; set; }
    public int OnStreak { get; set; }
    public int OffStreak { get; set; }
    public DateTimeOffset? SinceUtc { get; set; }
    /// <summary>
    /// The key is what ties a track to a condition from poll to poll, and it is compared exactly.
    /// </summary>
    public string Key { get; set; } = "";
    public string Title { get; set; } = "";
    public string Text { get; set; } = "";
}

/// <summary>The conditions an alert can be about.</summary>
public enum AlertKind
{
    Offline = 0,
    TonerLow = 1,
    TonerEmpty = 2,
    Jam = 3,
    PaperOut = 4,
    WasteFull = 5,
}

/// <summary>
/// Turns the newest reading into alerts. Confirmation is per condition, on both sides:
/// a fault has to hold for <c>ConfirmPolls</c> polls before it is raised, and has to be
/// gone for the same number of polls before it is resolved. That is what stops one stray
/// power-cycle, one dip while fusing finishes, or one dropped UDP packet telling staff the
/// printer jammed and then cleared.
/// </summary>
public static class AlertEvaluator
{
    /// <summary>
    /// Works out what changed. The state is updated to match the reading, and the returned
    /// changes are the ones worth sending: each one is raised once and resolved once.
    /// </summary>
    /// <param name="settings">Per-check switches and thresholds.</param>
    /// <param name="printer">The printer the reading is for, so a per-printer threshold wins.</param>
    /// <param name="state">The printer's state; updated in place.</param>
    /// <param name="reading">The newest reading for the printer.</param>
    /// <returns>The raised and resolved changes to deliver.</returns>
    public static List<AlertChange> Evaluate(
        Settings settings, PrinterConfig printer, PrinterState state, PrinterReading reading)
    {
        List<AlertChange> changes = [];
        // This is stored even for an unreachable reading.
        state.Last = reading;
        DateTimeOffset now = reading.AtUtc;

        if (!reading.Reachable)
        {
            state.FailedPolls++;
            // With offline alerts off, nothing in the state moves on a failed poll except the
            // counter and the last reading.
            if (!settings.AlertOffline)
            {
                return changes;
            }
            var offline = new List<(string Key, AlertKind Kind, string Title, string Text)>();
            // Offline joins the list only once FailedPolls reaches OfflineAfterPolls. It is then
            // raised on that same poll, because it is tracked with a confirmation of 1. With
            // OfflineAfterPolls at 3, the third failed poll in a row raises it, and ConfirmPolls
            // plays no part.
            if (state.FailedPolls >= settings.OfflineAfterPolls)
            {
                offline.Add(("offline", AlertKind.Offline,
                    $"{printer.DisplayName} is offline",
                    reading.Refused
                        ? (reading.Error ?? "The printer refused the SNMP request.")
                        : $"The printer has not answered for {state.FailedPolls} polls. {reading.Error}"));
            }
            // A failed poll says nothing about the other conditions, so only offline moves.
            Track(state, offline, changes, now, 1, 1, ["offline"], keepOthers: true);
            return changes;
        }

        state.FailedPolls = 0;
        state.LastOkUtc = now;

        var active = Conditions(settings, printer, reading);
        int confirmOn = settings.ConfirmPolls;
        // Both sides use the same count. The Track call below covers every key, so offline, which
        // is never in a working reading's list, counts as absent and clears after one poll.
        int confirmOff = settings.ConfirmPolls;

        // Offline clears on the first reading that gets through.
        Track(state, active, changes, now, confirmOn, confirmOff, null, false, ["offline"]);
        return changes;
    }

    /// <summary>
    /// Works out what a working reading adds up to, as <c>(key, kind, title, text)</c>
    /// tuples. The key identifies the thing being reported (one per cartridge, one per tray),
    /// so a toner alert and a later waste alert are different conditions even if they both
    /// start as "supplies".
    /// </summary>
    /// <param name="settings">Per-check switches and thresholds.</param>
    /// <param name="printer">The printer, for its own toner threshold.</param>
    /// <param name="r">The reading.</param>
    /// <returns>The conditions that are true right now.</returns>
    public static List<(string Key, AlertKind Kind, string Title, string Text)> Conditions(
        Settings settings, PrinterConfig printer, PrinterReading r)
    {
        var list = new List<(string Key, AlertKind Kind, string Title, string Text)>();
        string name = printer.DisplayName;
        // A printer's own threshold, when set, wins over the global one.
        int threshold = printer.TonerLowPercent ?? settings.TonerLowPercent;

        if (settings.AlertTonerLow)
        {
            // Toner and ink only. Waste containers go to the waste check.
            bool sawToner = false;
            // An empty cartridge never reaches the percentage branch, so it cannot be both low and
            // empty in one poll. Going from low to empty switches keys: the empty condition is
            // raised while the low one resolves on its own count.
            foreach (SupplyReading s in r.Supplies.Where(s => s.Kind is SupplyKind.Toner or SupplyKind.Ink))
            {
                string thing = SupplyLabel(s);
                if (s.IsEmpty)
                {
                    sawToner = true;
                    list.Add(("toner_empty:" + s.Key, AlertKind.TonerEmpty,
                        $"{name}: {thing} is empty", $"{thing} reports 0. Replace it to keep printing."));
                }
                else if (s.Percent is int p)
                {
                    // This is set even above the threshold, so a device-wide low or empty flag is
                    // ignored once any cartridge gives a percentage.
                    sawToner = true;
                    // The comparison is strict: with a threshold of 10, 10% is not low and 9% is.
                    if (p < threshold)
                    {
                        list.Add(("toner_low:" + s.Key, AlertKind.TonerLow,
                            $"{name}: {thing} is low ({p}%)", $"{thing} is at {p}%, below the alert level of {threshold}%."));
                    }
                }
            }

            // Devices that only give a level per device: use those when no per-cartridge
            // reading exists.
            if (!sawToner)
            {
                // When both flags are set, only the empty condition is reported.
                if (r.Errors.HasFlag(ErrorFlags.NoToner))
                {
                    list.Add(("toner_empty:device", AlertKind.TonerEmpty,
                        $"{name}: toner is empty", "The printer reports that it is out of toner."));
                }
                else if (r.Errors.HasFlag(ErrorFlags.LowToner))
                {
                    list.Add(("toner_low:device", AlertKind.TonerLow,
                        $"{name}: toner is low", "The printer reports low toner (it does not give a percentage)."));
                }
            }
        }

        if (settings.AlertJam)
        {
            // Alert code 8 counts as a jam here, alongside the flag. The text comes from the first
            // code-8 alert and falls back when there is none or it is blank.
            bool jam = r.Errors.HasFlag(ErrorFlags.Jammed) || r.Alerts.Any(a => a.Code == 8);
            if (jam)
            {
                string? text = r.Alerts.FirstOrDefault(a => a.Code == 8)?.Text;
                list.Add(("jam", AlertKind.Jam, $"{name}: paper jam",
                    string.IsNullOrWhiteSpace(text) ? "The printer reports a paper jam." : text));
            }
        }

        if (settings.AlertPaperOut)
        {
            List<string> emptyTrays = r.Trays.Where(t => t.IsEmpty && !IsBypass(t.Name)).Select(t => t.Name).ToList();
            bool device = r.Errors.HasFlag(ErrorFlags.NoPaper) || r.Alerts.Any(a => a.Code == 808);
            if (device || emptyTrays.Count > 0)
            {
                string text = emptyTrays.Count > 0
                    ? "Empty: " + string.Join(", ", emptyTrays) + "."
                    : "The printer reports that it is out of paper.";
                // One key covers all trays, so a change in which trays are empty only updates the
                // text and never raises a second alert.
                list.Add(("paper_out", AlertKind.PaperOut, $"{name}: out of paper", text));
            }
        }

        if (settings.AlertWasteFull)
        {
            // A waste container with no percentage never matches. 95% itself counts as full.
            foreach (SupplyReading s in r.Supplies.Where(s => s.Kind == SupplyKind.Waste && s.Percent is >= 95))
            {
                string thing = s.Description;
                list.Add((
                    "waste_full:" + s.Key,
                    AlertKind.WasteFull,
                    $"{name}: {thing} is full",
                    $"{thing} is {s.Percent}% full. Empty or replace it."));
            }
            bool wasteFull = r.Alerts.Any(a => a.Code is 1109 or 1110);
            // The device-wide waste condition is added only when no single container already
            // reported full.
            if (wasteFull && !list.Any(c => c.Kind == AlertKind.WasteFull))
            {
                list.Add(("waste_full:device", AlertKind.WasteFull,
                    $"{name}: waste container is full", "The printer reports that a waste container is full."));
            }
        }

        return list;
    }

    /// <summary>
    /// Whether a tray is one that is normally empty. The manual-feed tray reports empty
    /// whenever nobody is feeding it a sheet, so it does not mean the printer is out of paper.
    /// </summary>
    private static bool IsBypass(string name)
    {
        string n = name.ToLowerInvariant();
        // This is substring matching, so any name containing one of these words, or starting with
        // "mp", is treated as a bypass tray.
        return n.Contains("bypass") || n.Contains("manual") || n.Contains("multi")
            || n.Contains("mp ") || n.StartsWith("mp", StringComparison.Ordinal)
            || n.Contains("envelope");
    }

    /// <summary>The best label for a supply: its colour and kind, else its own description, else its kind.</summary>
    private static string SupplyLabel(SupplyReading s)
    {
        // The colour is used only when it is set and the description does not already name it.
        // Colour "cyan" with description "Cartridge" gives "Cyan toner".
        if (s.Color.Length > 0 && !s.Description.Contains(s.Color, StringComparison.OrdinalIgnoreCase))
        {
            string kind = s.Kind == SupplyKind.Ink ? "ink" : "toner";
            return $"{char.ToUpperInvariant(s.Color[0])}{s.Color[1..]} {kind}";
        }
        return s.Description.Length > 0 ? s.Description : s.Kind == SupplyKind.Ink ? "Ink" : "Toner";
    }

    /// <summary>
    /// Raises conditions that have held for <paramref name="confirmOn"/> polls and resolves
    /// ones that have been gone for <paramref name="confirmOff"/> polls.
    /// </summary>
    /// <param name="state">The printer's state; updated in place.</param>
    /// <param name="active">The conditions true in this poll.</param>
    /// <param name="changes">Receives the raised and resolved changes.</param>
    /// <param name="now">The time to stamp changes with.</param>
    /// <param name="confirmOn">Polls a condition must hold before it is raised.</param>
    /// <param name="confirmOff">Polls it must be absent before it is resolved.</param>
    /// <param name="onlyKeys">
    /// When set, only these conditions are confirmed; the rest are left alone. Used when a
    /// reading failed: every other fault is still there and must not move.
    /// </param>
    /// <param name="keepOthers">
    /// When a poll fails, conditions not in the failure's own list are not counted as
    /// cleared, because there is no evidence they went away.
    /// </param>
    /// <param name="fastClear">Conditions that resolve after a single poll without them.</param>
    private static void Track(
        PrinterState state,
        List<(string Key, AlertKind Kind, string Title, string Text)> active,
        List<AlertChange> changes,
        DateTimeOffset now,
        int confirmOn,
        int confirmOff,
        string[]? onlyKeys,
        bool keepOthers,
        string[]? fastClear = null)
    {
        bool Covered(string key) => onlyKeys is null || onlyKeys.Contains(key, StringComparer.Ordinal);

        foreach ((string key, AlertKind kind, string title, string text) in active.Where(a => Covered(a.Key)))
        {
            ConditionTrack? c = state.Conditions.FirstOrDefault(x => x.Key == key);
            if (c is null)
            {
                c = new ConditionTrack { Key = key, Kind = kind };
                state.Conditions.Add(c);
            }
            // Any poll with the condition present resets OffStreak, so clearing needs confirmOff
            // absent polls in a row.
            c.OffStreak = 0;
            // Title and text are refreshed on every present poll, so the resolve message repeats
            // the last text that was seen.
            c.Title = title;
            c.Text = text;
            if (!c.Raised)
            {
                c.OnStreak++;
                // With confirmOn at 3, the condition is raised on its third poll in a row. One
                // absent poll before then removes the entry below, and the count starts again from
                // zero.
                if (c.OnStreak >= confirmOn)
                {
                    c.Raised = true;
                    c.SinceUtc = now;
                    changes.Add(new AlertChange(kind, key, false, title, text, now));
                }
            }
        }

        // Clear conditions that have left the reading.
        foreach (ConditionTrack c in state.Conditions.ToList())
        {
            // On a failed poll every condition except offline is skipped here, so its streaks and
            // raised flag stay as they were.
            if (!Covered(c.Key) && keepOthers)
            {
                continue;
            }
            if (active.Any(a => a.Key == c.Key))
            {
                continue;
            }
            c.OnStreak = 0;
            // A condition that never got raised is dropped on its first absent poll.
            if (!c.Raised)
            {
                // It never made it past confirmation, so there is nothing to resolve.
                state.Conditions.Remove(c);
                continue;
            }
            c.OffStreak++;
            // Keys in fastClear resolve on the first absent poll, whatever confirmOff is.
            int wantOff = fastClear is not null && fastClear.Contains(c.Key, StringComparer.Ordinal)
                ? 1
                : confirmOff;
            if (c.OffStreak >= wantOff)
            {
                // Removing inside the loop is possible because the loop walks a copy. Once
                // removed, a condition that returns starts a fresh count.
                state.Conditions.Remove(c);
                changes.Add(new AlertChange(c.Kind, c.Key, true, c.Title, "Back to normal: " + c.Text, now));
            }
        }
    }
}

/// <summary>One confirmed change: a condition that is now raised, or one that has cleared.</summary>
public sealed record AlertChange(AlertKind Kind, string Key, bool Resolved, string Title, string Text, DateTimeOffset AtUtc);
