/*
 * Turns supply and tray readings into a level of Bad, Warn, Ok or Unknown, and into a short line
 * of text. Classify judges one reading and Worst folds many readings into the most serious level.
 * Summary builds its labels through Letter.
 */
using PrinterPier.Core.Printers;

namespace PrinterPier.UI;

/// <summary>How bad a reading is.</summary>
internal static class SupplyRules
{
    public static Level Classify(SupplyReading s, int threshold)
    {
        if (s.Kind == SupplyKind.Waste)
        {
            // For a waste receptacle the percent counts how full it is, so high is bad: 95 and up
            // is Bad and 80 to 94 is Warn. The threshold is not used here.
            return s.Percent is null ? Level.Unknown :
                s.Percent >= 95 ? Level.Bad : s.Percent >= 80 ? Level.Warn : Level.Ok;
        }
        if (s.IsEmpty)
        {
            // The empty flag wins over any percent the reading carries.
            return Level.Bad;
        }
        if (s.Percent is not int p)
        {
            return Level.Unknown;
        }
        // Example: threshold 10 gives Bad below 10, Warn below 20 and Ok from 20. Threshold 2
        // gives Warn below 7, because threshold + 5 exceeds double the threshold.
        return p < threshold ? Level.Bad : p < Math.Max(threshold * 2, threshold + 5) ? Level.Warn : Level.Ok;
    }

    public static Level Classify(TrayReading t)
    {
        // Empty is Bad, over 10 percent is Ok, 10 or less is Warn, and no percent is Unknown.
        return t.IsEmpty ? Level.Bad : t.Percent is int p ? (p > 10 ? Level.Ok : Level.Warn) : Level.Unknown;
    }

    /// <summary>Every reading as one short line: ink levels and a waste
    /// receptacle; paper is shown elsewhere.</summary>
    public static string Summary(IEnumerable<SupplyReading> supplies)
    {
        var parts = new List<string>();
        foreach (var s in supplies)
        {
            // A known percent is shown even when the empty flag is set; "0%" appears only when
            // there is no percent.
            var value = s.Percent is int p ? p + "%" : s.IsEmpty ? "0%" : "?";
            if (s.Kind == SupplyKind.Waste)
            {
                parts.Add("Waste " + value);
            }
            else
            {
                parts.Add(Letter(s) + " " + value);
            }
        }
        return string.Join("  ", parts);
    }

    /// <summary>A short name for the colour of a supply, falling back on the
    /// first word of its description.</summary>
    public static string Letter(SupplyReading s)
    {
        var color = (s.Color ?? "").ToLowerInvariant();
        // Order matters, since earlier checks win: "photo black" yields K, "light cyan" yields C
        // and "tri-color" yields CMY.
        if (color.Contains("black")) return "K";
        if (color.Contains("cyan")) return "C";
        if (color.Contains("magenta")) return "M";
        if (color.Contains("yellow")) return "Y";
        if (color.Contains("tri")) return "CMY";
        if (color == "color" || color == "colour") return "Col";
        if (color.Contains("photo")) return "P";
        if (color.Contains("gray") || color.Contains("grey")) return "G";
        var description = (s.Description ?? "").Trim();
        if (description.Length == 0)
        {
            return "?";
        }
        var first = description.Split(' ')[0];
        // Example: a description of "Cartridge XL" gives "Cartri".
        return first.Length <= 6 ? first : first.Substring(0, 6);
    }

    public static Level Worst(IEnumerable<SupplyReading> supplies, int threshold)
    {
        // Unknown ranks below Ok, so one known reading outweighs any number of unknown ones. A
        // sequence with no readings gives Unknown.
        var rank = supplies.Select(s => Classify(s, threshold)).DefaultIfEmpty(Level.Unknown)
            .Max(l => l switch { Level.Bad => 3, Level.Warn => 2, Level.Ok => 1, _ => 0 });
        return rank switch { 3 => Level.Bad, 2 => Level.Warn, 1 => Level.Ok, _ => Level.Unknown };
    }
}
