/*
 * Checks the UI's rating rules. SupplyRules rates supplies against a low-level threshold, rates
 * trays, builds the short summary and picks the worst level. ReadingText turns one reading into
 * advice on what to check.
 */
using PrinterPier.Core.Printers;
using PrinterPier.UI;

namespace PrinterPier.UI.Tests;

public class RulesTests
{
    /// <summary>
    /// Capacity is fixed at 100. The level defaults to 50, and the name is the colour plus "
    /// toner".
    /// </summary>
    private static SupplyReading Supply(SupplyKind kind, string color, int? percent, long level = 50) =>
        new("1", color + " toner", kind, color, percent, level, 100);

    [Fact]
    public void SupplyRulesRateLevelsWasteAndSummary()
    {
        // With threshold 10, a level of 9 percent is Bad, 19 is Warn and 20 is Ok.
        Assert.Equal(Level.Bad, SupplyRules.Classify(Supply(SupplyKind.Toner, "black", 9), 10));
        Assert.Equal(Level.Warn, SupplyRules.Classify(Supply(SupplyKind.Toner, "black", 19), 10));
        Assert.Equal(Level.Ok, SupplyRules.Classify(Supply(SupplyKind.Toner, "black", 20), 10));
        // With threshold 2, 6 percent still rates Warn.
        Assert.Equal(Level.Warn, SupplyRules.Classify(Supply(SupplyKind.Toner, "black", 6), 2));
        // A level of 0 is Bad even when the percent says 60.
        Assert.Equal(Level.Bad, SupplyRules.Classify(Supply(SupplyKind.Toner, "black", 60, level: 0), 10));
        Assert.Equal(Level.Unknown, SupplyRules.Classify(Supply(SupplyKind.Toner, "black", null), 10));
        // Waste is rated by how full it is.
        Assert.Equal(Level.Bad, SupplyRules.Classify(Supply(SupplyKind.Waste, "", 95), 10));
        Assert.Equal(Level.Ok, SupplyRules.Classify(Supply(SupplyKind.Waste, "", 5), 10));
        // A tray at 10 percent rates Warn, and no threshold is passed for trays.
        Assert.Equal(Level.Warn, SupplyRules.Classify(new TrayReading("1", "Tray 1", 10, 5, 50)));
        var all = new[] { Supply(SupplyKind.Toner, "black", 80), Supply(SupplyKind.Toner, "cyan", 15), Supply(SupplyKind.Waste, "", 40) };
        // Black and cyan show as K and C, with two spaces between entries.
        Assert.Equal("K 80%  C 15%  Waste 40%", SupplyRules.Summary(all));
        // The worst of the three is the cyan at 15 percent, which is Warn. An empty list is
        // Unknown.
        Assert.Equal(Level.Warn, SupplyRules.Worst(all, 10));
        Assert.Equal(Level.Unknown, SupplyRules.Worst([], 10));
    }

    [Fact]
    public void ReadingTextSaysWhatToCheck()
    {
        // A refused reading points to the SNMPv3 user name. A plain unreachable one points to the
        // community string.
        Assert.Contains("SNMPv3 user name", ReadingText.Describe(new PrinterReading { Reachable = false, Refused = true }));
        Assert.Contains("community string", ReadingText.Describe(new PrinterReading { Reachable = false }));
        var text = ReadingText.Describe(new PrinterReading
        {
            Reachable = true, PrinterStatus = 3, Model = "LabJet 9",
            Meter = new MeterReading(1234, null, null, "prtMarkerLifeCount"),
            Supplies = [Supply(SupplyKind.Toner, "black", 42)],
        });
        // Printer status 3 reads as "Idle".
        Assert.StartsWith("The printer answered: Idle.", text);
        Assert.Contains("Model: LabJet 9", text);
        Assert.Contains("black toner: 42%", text);
        // A meter with no black or colour count gets the total-only note.
        Assert.Contains("(total only, black/color not available)", text);
    }
}
