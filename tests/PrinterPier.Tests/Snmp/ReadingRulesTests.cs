/*
 * Checks the parsing rules behind a printer reading. Supply, colorant, tray and marker tables
 * become readings, error-state octets become flags, padded octet text is trimmed, and typed
 * address lists are expanded. Each table is built from short column.row suffixes that the Table
 * helper puts under an entry OID. PrinterReader.Table then turns them into the nested lookup the
 * parsers read, so each test writes only the cells that matter.
 */
using PrinterPier.Core.Discovery;
using PrinterPier.Core.Printers;
using PrinterPier.Core.Snmp;

namespace PrinterPier.Tests.Snmp;

/// <summary>The rules a printer reading rests on: the Printer-MIB tables and the range parser.</summary>
public sealed class ReadingRulesTests
{
    /// <summary>
    /// N gives an integer cell and S gives a text cell whose numeric part is zero.
    /// </summary>
    private static SnmpValue N(string oid, long v) => new(oid, SnmpValueKind.Integer, v);
    private static SnmpValue S(string oid, string t) => new(oid, SnmpValueKind.OctetString, 0, t);

    /// <summary>
    /// Each suffix gets the entry OID and a dot put in front, so "5.1.1" under
    /// "1.3.6.1.2.1.43.11.1.1" becomes "1.3.6.1.2.1.43.11.1.1.5.1.1" before Table groups it.
    /// </summary>
    private static Dictionary<string, Dictionary<int, SnmpValue>> Table(string entry, params SnmpValue[] walk) =>
        PrinterReader.Table(walk.Select(v => v with { Oid = entry + "." + v.Oid }).ToList(), entry);

    [Fact]
    public void Supplies_take_percent_kind_and_colour_from_the_tables()
    {
        // Row 1.1 is a full toner row with colorant 1, capacity 2000 and level 150. Row 1.2 has a
        // capacity of -2. Row 1.10 has no colorant and a level of -3.
        var supplies = Table("1.3.6.1.2.1.43.11.1.1",
            N("3.1.1", 1), N("5.1.1", 3), S("6.1.1", "HP Unknown, toner"), N("7.1.1", 13), N("8.1.1", 2000), N("9.1.1", 150),
            N("5.1.2", 4), S("6.1.2", "Waste Toner Box"), N("7.1.2", 19), N("8.1.2", -2), N("9.1.2", 97),
            N("5.1.10", 6), S("6.1.10", "Cyan ink"), N("9.1.10", -3));
        var colorants = Table("1.3.6.1.2.1.43.12.1.1", S("4.1.1", "Black Ink Cartridge"));

        var list = PrinterReader.ParseSupplies(supplies, colorants);

        // Rows come back in numeric order: a plain string sort would put "1.10" before "1.2".
        Assert.Equal(["1.1", "1.2", "1.10"], list.Select(s => s.Key));
        // The percent is truncated, since 150 of 2000 is 7.5 and gives 7. The colour "Black" comes
        // from the colorant row "Black Ink Cartridge", and type 3 comes out as Toner.
        Assert.Equal(new SupplyReading("1.1", "Toner", SupplyKind.Toner, "Black", 7, 150, 2000), list[0]);
        // With the capacity at -2, the level of 97 itself is expected as the percent.
        Assert.Equal((SupplyKind.Waste, 97), (list[1].Kind, list[1].Percent));
        // With no colorant, the colour is taken from the description "Cyan ink", and a level of -3
        // gives no percent.
        Assert.Equal((SupplyKind.Ink, "cyan", (int?)null), (list[2].Kind, list[2].Color, list[2].Percent));
    }

    /// <summary>
    /// The two trailing NULs are dropped, and the value is still read as text.
    /// </summary>
    [Fact]
    public void Text_padded_with_NULs_is_trimmed_not_taken_for_binary() =>
        Assert.Equal("PierJet", SharpSnmpClient.FromOctets("1.3.6.1.2.1.1.5.0", new Lextm.SharpSnmpLib.OctetString("PierJet\0\0")).Text);

    [Fact]
    public void Trays_give_percent_only_for_real_levels_and_a_name_from_the_row()
    {
        // Tray 1 holds 250 of 500. Tray 3 has no name cell and only negative capacity and level.
        var trays = PrinterReader.ParseTrays(Table("1.3.6.1.2.1.43.8.2.1",
            N("9.1.1", 500), N("10.1.1", 250), S("13.1.1", "Tray 1"),
            N("9.1.3", -2), N("10.1.3", -3)));

        // 250 of 500 gives 50 percent.
        Assert.Equal(new TrayReading("1.1", "Tray 1", 50, 250, 500), trays[0]);
        // The missing name becomes "Tray 3" from the row number, and the negative values give no
        // percent.
        Assert.Equal(new TrayReading("1.3", "Tray 3", null, -3, -2), trays[1]);
        Assert.Equal("has paper", trays[1].StateText);
    }

    [Fact]
    public void Markers_split_black_and_colour_only_when_the_colorants_tell()
    {
        var black = new SupplyReading("1.1", "Black Toner", SupplyKind.Toner, "black", 50, 50, 100);
        var cyan = black with { Key = "1.2", Color = "cyan" };
        // Both marker rows have the counter unit 7. The colorant counts are 1 and 4, and the
        // counts are 100 and 40.
        var two = Table("1.3.6.1.2.1.43.10.2.1", N("3.1.1", 7), N("4.1.1", 100), N("6.1.1", 1), N("3.1.2", 7), N("4.1.2", 40), N("6.1.2", 4));
        var one = Table("1.3.6.1.2.1.43.10.2.1", N("3.1.1", 7), N("4.1.1", 100), N("6.1.1", 1));

        // With colorant counts on both rows, the total is 140, split into 100 black and 40 colour.
        Assert.Equal(new MeterReading(140, 100, 40, "Printer-MIB (markers)"), PrinterReader.ParseMarkers(two));
        // One marker with a single black supply reads as mono, so all 100 is black and colour is
        // 0.
        Assert.Equal(new MeterReading(100, 100, 0, "Printer-MIB (mono)"), PrinterReader.ParseMarkers(one, [black]));
        // The same marker with a cyan supply beside the black one cannot be split.
        Assert.True(PrinterReader.ParseMarkers(one, [black, cyan]).TotalOnly);
        // Without the unit column, the counts 9 and 1 give only a total.
        Assert.True(PrinterReader.ParseMarkers(Table("1.3.6.1.2.1.43.10.2.1", N("4.1.1", 9), N("4.1.2", 1), N("6.1.2", 1))).TotalOnly);
        // A marker whose unit is 4 rather than 7 yields no meter, and the source is "none".
        Assert.Equal("none", PrinterReader.ParseMarkers(Table("1.3.6.1.2.1.43.10.2.1", N("3.1.1", 4), N("4.1.1", 100))).Source);
    }

    [Fact]
    public void Error_state_bits_count_from_the_top_of_the_first_octet()
    {
        // 0x20 is the third bit from the top of the first octet.
        Assert.Equal(ErrorFlags.LowToner, PrinterReader.ParseErrorState([0x20]));
        // 0x40 in the first octet sets bit 1, and 0x40 in the second sets bit 9. The third octet,
        // 0xFF, adds nothing.
        Assert.Equal(ErrorFlags.NoPaper | ErrorFlags.OutputTrayMissing, PrinterReader.ParseErrorState([0x40, 0x40, 0xFF]));
        Assert.Equal(ErrorFlags.None, PrinterReader.ParseErrorState(null));
    }

    [Fact]
    public void Address_ranges_expand_in_order_and_refuse_in_words()
    {
        Assert.True(AddressRanges.TryExpand("10.0.0.5-7; 10.0.0.6 printer-2 10.0.0.8/30", out var list, out _));
        Assert.Equal(["10.0.0.5", "10.0.0.6", "10.0.0.7", "printer-2", "10.0.0.9", "10.0.0.10"], list);

        // A /19 holds 8192 addresses, twice the 4096 allowed.
        Assert.False(AddressRanges.TryExpand("10.0.0.0/19", out _, out var error));
        Assert.Contains("Use /20 or smaller", error);
        Assert.False(AddressRanges.TryExpand("10.0.0.1-10.0.16.1", out _, out error));
        Assert.Contains("more than 4096 addresses", error);
        Assert.False(AddressRanges.TryExpand(" ", out _, out error));
        Assert.StartsWith("Enter at least one address", error);
    }
}
