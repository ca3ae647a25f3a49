using System.Text.RegularExpressions;
using PrinterPier.Core.Config;
using PrinterPier.Core.Snmp;

namespace PrinterPier.Core.Printers;

/// <summary>
/// Pulls a printer's identity, supplies, trays, alerts and page meter through the Host Resources
/// and Printer MIBs, and lays the printer's configured counter OIDs over the standard page meter.
/// </summary>
public sealed class PrinterReader
{
    /// <summary>
    /// Placeholder text some printers report instead of a supply description. Always cut out of
    /// supply descriptions, in any case.
    /// </summary>
    private static readonly Regex JunkWords = new(@"\b(?:HP\s+)?unknown\b|\(null\)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Words that appear in colorant names only to say what kind of thing it is ("Black Ink
    /// Cartridge", "HP Unknown"). Dropped before the remaining words are used as the colour, so
    /// a colorant that says nothing but those becomes empty and is guessed from its text.
    /// </summary>
    private static readonly Regex ColorantNoise = new(@"\b(?:ink|toner|cartridge|supply|HP|unknown)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex TriColor = new(@"tri[-\s]?colou?r|\b3[-\s]?colou?r\b|\bcmy\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Spaces = new(@"\s+", RegexOptions.Compiled);

    private readonly ISnmpClient client;

    public PrinterReader(ISnmpClient client) { this.client = client; }

    public async Task<PrinterReading> ReadAsync(SnmpEndpoint endpoint, PrinterConfig? config, DateTimeOffset nowUtc, CancellationToken ct)
    {
        var reading = new PrinterReading { AtUtc = nowUtc };
        try
        {
            // hrDeviceType: the device whose type is hrDevicePrinter gives the index of the printer.
            var deviceTypes = await this.client.WalkAsync(endpoint, "1.3.6.1.2.1.25.3.2.1.2", ct).ConfigureAwait(false);
            // Falls back to row "1" when no hrDeviceType entry names a printer, so a device that
            // never reports its type is still read at the usual first index.
            string printerIndex = deviceTypes.Where(t => t.Kind == SnmpValueKind.ObjectId && t.Text == "1.3.6.1.2.1.25.3.1.5").Select(t => Oids.Suffix(t.Oid, "1.3.6.1.2.1.25.3.2.1.2")).FirstOrDefault(s => s != null) ?? "1";
            var scalars = await this.client.GetAsync(endpoint, new[]
            {
                "1.3.6.1.2.1.1.1.0",                          // sysDescr
                "1.3.6.1.2.1.1.5.0",                          // sysName
                "1.3.6.1.2.1.1.6.0",                          // sysLocation
                "1.3.6.1.2.1.43.5.1.1.16." + printerIndex,    // prtGeneralPrinterName
                "1.3.6.1.2.1.43.5.1.1.17." + printerIndex,    // prtGeneralSerialNumber
                "1.3.6.1.2.1.25.3.2.1.3." + printerIndex,     // hrDeviceDescr
                "1.3.6.1.2.1.25.3.2.1.5." + printerIndex,     // hrDeviceStatus
                "1.3.6.1.2.1.25.3.5.1.1." + printerIndex,     // hrPrinterStatus
                "1.3.6.1.2.1.25.3.5.1.2." + printerIndex,     // hrPrinterDetectedErrorState
            }, ct).ConfigureAwait(false);
            reading.SysDescr = Clip(TextOf("1.3.6.1.2.1.1.1.0"), 200);
            reading.SysName = Clip(TextOf("1.3.6.1.2.1.1.5.0"), 100);
            reading.Location = Clip(TextOf("1.3.6.1.2.1.1.6.0"), 100);
            reading.Serial = Clip(TextOf("1.3.6.1.2.1.43.5.1.1.17." + printerIndex), 60);
            string description = TextOf("1.3.6.1.2.1.25.3.2.1.3." + printerIndex);
            string printerName = TextOf("1.3.6.1.2.1.43.5.1.1.16." + printerIndex);
            // The model falls back from hrDeviceDescr to prtGeneralPrinterName and then to the
            // already clipped sysDescr.
            reading.Model = Clip(description.Length > 0 ? description : printerName.Length > 0 ? printerName : reading.SysDescr, 100);
            reading.PrinterStatus = (int?)NumberOf("1.3.6.1.2.1.25.3.5.1.1." + printerIndex);
            reading.DeviceStatus = (int?)NumberOf("1.3.6.1.2.1.25.3.2.1.5." + printerIndex);
            byte[]? errorBytes = scalars.FirstOrDefault(IsErrorState)?.Bytes;
            reading.Errors = ParseErrorState(errorBytes);
            // Set only after the scalar get has answered. An unreachable error in a later walk
            // still lands in the outer catch, which sets this back to false while keeping the
            // fields already filled.
            reading.Reachable = true;

            // Each of these walks is independent. A pure copier can refuse one of them, and that
            // must not take away the rest of the reading.
            var colorants = await this.TryWalk(endpoint, "1.3.6.1.2.1.43.12.1.1", ct).ConfigureAwait(false);
            var supplies = await this.TryWalk(endpoint, "1.3.6.1.2.1.43.11.1.1", ct).ConfigureAwait(false);
            var inputs = await this.TryWalk(endpoint, "1.3.6.1.2.1.43.8.2.1", ct).ConfigureAwait(false);
            var markers = await this.TryWalk(endpoint, "1.3.6.1.2.1.43.10.2.1", ct).ConfigureAwait(false);
            var alerts = await this.TryWalk(endpoint, "1.3.6.1.2.1.43.18.1.1", ct).ConfigureAwait(false);

            reading.Supplies = ParseSupplies(Table(supplies, "1.3.6.1.2.1.43.11.1.1"), Table(colorants, "1.3.6.1.2.1.43.12.1.1"));
            reading.Trays = ParseTrays(Table(inputs, "1.3.6.1.2.1.43.8.2.1"));
            reading.Alerts = ParseAlerts(Table(alerts, "1.3.6.1.2.1.43.18.1.1"));
            reading.Meter = await this.ReadMeterAsync(endpoint, config, Table(markers, "1.3.6.1.2.1.43.10.2.1"), reading.Supplies, ct).ConfigureAwait(false);

            // Trims NUL padding as well as spaces, and an OID with no answer reads as empty.
            string TextOf(string oid) => (scalars.FirstOrDefault(v => v.Oid == oid)?.Text ?? "").Trim('\0', ' ');
            long? NumberOf(string oid)
            {
                var v = scalars.FirstOrDefault(v => v.Oid == oid);
                return v is { IsNumber: true } ? v.Integer : null;
            }
            bool IsErrorState(SnmpValue v) => v.Oid == "1.3.6.1.2.1.25.3.5.1.2." + printerIndex;
        }
        catch (SnmpUnreachableException e)
        {
            reading.Reachable = false;
            // Keeps only the text after the last colon of the exception message.
            reading.Error = "No answer from the printer (" + e.Message.Split(':').Last().Trim() + ")";
        }
        catch (SnmpRefusedException e)
        {
            reading.Reachable = false;
            reading.Refused = true;
            reading.Error = e.Message;
        }
        return reading;
    }

    private async Task<IReadOnlyList<SnmpValue>> TryWalk(SnmpEndpoint endpoint, string oid, CancellationToken ct)
    {
        try { return await this.client.WalkAsync(endpoint, oid, ct).ConfigureAwait(false); }
        catch (SnmpRefusedException refused) when (!refused.Auth) { return Array.Empty<SnmpValue>(); }
    }

    /// <summary>Groups a table walk back into rows keyed by the instance suffix, columns by number.</summary>
    public static Dictionary<string, Dictionary<int, SnmpValue>> Table(IReadOnlyList<SnmpValue> walk, string entryOid)
    {
        var d = new Dictionary<string, Dictionary<int, SnmpValue>>(StringComparer.Ordinal);
        foreach (var v in walk)
        {
            string instance = Oids.Suffix(v.Oid, entryOid);
            if (instance == null)
                continue;
            int dot = instance.IndexOf('.');
            // Skips instances that have no column part or a column that is not a number, so every
            // row key is what follows the column number. For example, "9.1.2" gives column 9, row
            // "1.2".
            if (dot <= 0 || !int.TryParse(instance.Substring(0, dot), out int col))
                continue;
            string row = instance.Substring(dot + 1);
            if (!d.TryGetValue(row, out Dictionary<int, SnmpValue>? columns))
                d[row] = columns = new Dictionary<int, SnmpValue>();
            columns[col] = v;
        }
        return d;
    }

    /// <summary>
    /// The HR-DEVICE error bitmap, RFC 2790: bit 0 is the most significant bit of the first byte,
    /// and the bits are named.
    /// </summary>
    public static ErrorFlags ParseErrorState(byte[]? bytes)
    {
        if (bytes == null || bytes.Length == 0)
            return ErrorFlags.None;
        int bits = 0;
        for (int i = 0; i < 16; i++)
        {
            int byteIndex = i / 8;
            if (byteIndex >= bytes.Length)
                break;
            // Bit i is tested in byte i / 8 against mask 0x80 >> (i % 8). For example, bit 0 is
            // 0x80 of the first byte and bit 9 is 0x40 of the second byte. Only the first 16 bits
            // are read, and any further bytes are ignored.
            if ((bytes[byteIndex] & (0x80 >> i % 8)) != 0)
                bits |= 1 << i;
        }
        return (ErrorFlags)bits;
    }

    /// <summary>
    /// A column that is missing or not a number gives the fallback, which is long.MinValue unless a
    /// fallback is passed.
    /// </summary>
    private static long N(Dictionary<int, SnmpValue> row, int col, long fallback = long.MinValue)
        => row.TryGetValue(col, out SnmpValue? v) && v.IsNumber ? v.Integer : fallback;

    private static string S(Dictionary<int, SnmpValue> row, int col)
        => row.TryGetValue(col, out SnmpValue? v) ? v.Text : "";

    /// <summary>
    /// Joins the marker-supplies table to the colorant table, in index order.
    /// </summary>
    public static List<SupplyReading> ParseSupplies(Dictionary<string, Dictionary<int, SnmpValue>> supplies, Dictionary<string, Dictionary<int, SnmpValue>> colorants)
    {
        var list = new List<SupplyReading>();
        foreach (var (key, row) in supplies.OrderBy(k => k.Key, NaturalComparer.Instance))
        {
            // A missing type reads as 0 and a missing class as 3, so a row without either becomes
            // Other.
            int type = (int)N(row, 5, 0);              // prtMarkerSuppliesType
            int suppliesClass = (int)N(row, 4, 3);     // prtMarkerSuppliesClass
            SupplyKind kind = type switch
            {
                3 or 21 => SupplyKind.Toner,
                5 or 6 or 7 => SupplyKind.Ink,
                4 or 8 or 14 or 24 or 26 => SupplyKind.Waste,
                _ => suppliesClass == 4 ? SupplyKind.Waste : SupplyKind.Other,
            };
            string description = CleanDescription(S(row, 6)); // prtMarkerSuppliesDescription
            // A missing level reads as -2, which gives no percentage.
            long level = N(row, 9, -2);      // prtMarkerSuppliesLevel
            long max = N(row, 8, -2);        // prtMarkerSuppliesMaxCapacity
            long unit = N(row, 7, 0);        // prtMarkerSuppliesSupplyUnit

            int? pct = null;
            if (level >= 0)
            {
                if (max > 0)
                    pct = (int)Math.Clamp(level * 100 / max, 0, 100);
                else if (unit == 19)
                {
                    // A level given in percent is taken as such only when the maximum capacity
                    // is not a real figure of its own.
                    if (max == 0 || max == -1 || max == -2)
                        pct = (int)Math.Clamp(level, 0, 100);
                }
            }

            string colour = "";
            long colorantIndex = N(row, 3, 0); // prtMarkerSuppliesColorantIndex
            if (colorantIndex > 0)
            {
                // The row key is "device.index", and the colorant is looked up in the same
                // device's colorant table.
                string device = key.Split('.')[0];
                if (colorants.TryGetValue(device + "." + colorantIndex, out Dictionary<int, SnmpValue>? c))
                    colour = CleanColor(S(c, 4)); // prtMarkerColorantValue
            }
            if (colour.Length == 0)
                colour = GuessColor(description);

            // A supply with no description is named by kind and row, for example "Toner 1.2".
            string name = description.Length > 0 ? description : $"{kind} {key}";
            list.Add(new SupplyReading(key, name, kind, colour, pct, level, max));
        }
        return list;
    }

    /// <summary>
    /// Strips placeholder words from a supply description, tidies its spacing and capitalises
    /// its first letter.
    /// </summary>
    public static string CleanDescription(string text)
    {
        // Placeholders become spaces, and the separators left at either end are trimmed. For
        // example, "HP Unknown, Black" gives " , Black", which becomes "Black".
        string d = Spaces.Replace(JunkWords.Replace(text, " "), " ").Trim(' ', '-', ',', ';', '\0');
        // Only an ASCII lowercase first letter is capitalised; the rest of the text is left as it
        // is.
        return d.Length > 0 && char.IsAsciiLetterLower(d[0]) ? char.ToUpperInvariant(d[0]) + d.Substring(1) : d;
    }

    /// <summary>
    /// Drops the kind words from a colorant name before it is used as the colour; a name left
    /// empty by that is guessed from its original text.
    /// </summary>
    public static string CleanColor(string text)
    {
        string d = Spaces.Replace(ColorantNoise.Replace(text, " "), " ").Trim(' ', '-', ',', ';', '\0');
        // For example, "Black Ink Cartridge" gives "Black". "Ink Cartridge" is left empty and is
        // guessed from its full text instead.
        return d.Length > 0 ? TriColor.IsMatch(d) ? "tri-color" : d : GuessColor(text);
    }

    /// <summary>
    /// Works the colour out from free text: a supply description, or a colorant value that carried
    /// none of its own. Found anywhere in the text, not just at the start.
    /// </summary>
    public static string GuessColor(string text)
    {
        string d = text.ToLowerInvariant();
        // The first word found wins, so "Photo Black" gives "black", not "photo".
        foreach (string key in new[] { "black", "cyan", "magenta", "yellow", "photo", "gray", "grey" })
        {
            if (d.Contains(key))
                return key;
        }
        if (TriColor.IsMatch(d))
            return "tri-color";
        if (d.Contains("color") || d.Contains("colour"))
            return "color";
        // Reached only when no colour word matched at all; the spaces around "k" keep it from
        // matching inside a word.
        return d.Contains("bk") || d.Contains(" k ") ? "black" : "";
    }

    public static List<TrayReading> ParseTrays(Dictionary<string, Dictionary<int, SnmpValue>> inputs)
    {
        var list = new List<TrayReading>();
        foreach (var (key, row) in inputs.OrderBy(k => k.Key, NaturalComparer.Instance))
        {
            long level = N(row, 10, -2);    // prtInputCurrentLevel
            long max = N(row, 9, -2);       // prtInputMaxCapacity
            // Negative levels and capacities are the MIB's "unknown" or "some remaining" markers,
            // so no percentage is given for them.
            int? pct = level >= 0 && max > 0 ? (int)Math.Clamp(level * 100 / max, 0, 100) : null;
            string name = S(row, 13); // prtInputName
            // A tray with no name is named after the last segment of its row, for example "Tray 3"
            // for "1.3".
            list.Add(new TrayReading(key, name.Length > 0 ? name : "Tray " + key.Split('.').Last(), pct, level, max));
        }
        return list;
    }

    public static List<DeviceAlert> ParseAlerts(Dictionary<string, Dictionary<int, SnmpValue>> alerts)
    {
        var list = new List<DeviceAlert>();
        // Alerts keep the walk's row order and are not sorted.
        foreach (var (key, row) in alerts)
        {
            list.Add(new DeviceAlert((int)N(row, 7, 0), (int)N(row, 4, 0), (int)N(row, 2, 0), S(row, 8).Trim('\0', ' ')));
        }
        return list;
    }

    /// <summary>
    /// Reads the standard meter from the marker table. Markers with one process colorant count as
    /// black, markers with more as colour; where that cannot be told, only the total is reported.
    /// </summary>
    public static MeterReading ParseMarkers(Dictionary<string, Dictionary<int, SnmpValue>> markers, IReadOnlyList<SupplyReading>? supplies = null)
    {
        // Life count and number of process colorants, per marker.
        var units = new List<(long Count, long Colorants)>();
        foreach (var (_, row) in markers)
        {
            long counterUnit = N(row, 3, 0); // prtMarkerCounterUnit
            // Markers counting in any other unit are skipped, so their counts never enter the
            // total.
            if (counterUnit is >= 0 and <= 2 or >= 7 and <= 8)
            {
                long count = N(row, 4, -1); // prtMarkerLifeCount
                if (count >= 0)
                    units.Add((count, N(row, 6, 0))); // prtMarkerProcessColorants
            }
        }
        if (units.Count == 0)
            return new MeterReading(null, null, null, "none");
        long total = units.Sum(r => r.Count);

        // A single marker is taken as black only when it has one colorant and every cartridge on
        // the printer is black.
        if (units.Count == 1)
            return units[0].Colorants is 1 && OnlyBlackCartridges(supplies)
                ? new MeterReading(total, total, 0, "Printer-MIB (mono)")
                : new MeterReading(total, null, null, "Printer-MIB (total only)");

        // A marker that does not state its colorants makes the split unknowable.
        if (units.Any(r => r.Colorants == 0))
            return new MeterReading(total, null, null, "Printer-MIB (total only)");

        // Every marker here states its colorants, so a marker with more than one counts wholly as
        // colour.
        long color = units.Where(r => r.Colorants > 1).Sum(r => r.Count);
        long black = units.Where(r => r.Colorants == 1).Sum(r => r.Count);
        return new MeterReading(total, black, color, "Printer-MIB (markers)");
    }

    /// <summary>
    /// Whether every toner or ink cartridge on the printer is a black one, which is what justifies
    /// calling a single marker's counter the black count.
    /// </summary>
    private static bool OnlyBlackCartridges(IReadOnlyList<SupplyReading>? supplies)
    {
        var cartridges = supplies == null
            ? null
            : supplies.Where(s => s.Kind is SupplyKind.Toner or SupplyKind.Ink).ToList();
        // With no toner or ink rows at all, this is false, so a single marker is then reported as
        // total only.
        return cartridges is { Count: > 0 }
            && cartridges.All(s => s.Color.Contains("black", StringComparison.OrdinalIgnoreCase) && !s.Description.Contains("color", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Reads the standard meter and lays the printer's configured counter OIDs over it.
    /// </summary>
    private async Task<MeterReading> ReadMeterAsync(SnmpEndpoint endpoint, PrinterConfig? config, Dictionary<string, Dictionary<int, SnmpValue>> markers, IReadOnlyList<SupplyReading>? supplies, CancellationToken ct)
    {
        var meter = ParseMarkers(markers, supplies);
        if (config == null)
            return meter;

        // Empty settings are dropped, and normalising before Distinct means one OID configured
        // twice is fetched only once.
        List<string> custom = new[] { config.TotalCounterOid, config.BlackCounterOid, config.ColorCounterOid }.Where(o => o.Length > 0).Select(Oids.Normalize).Distinct().ToList();
        if (custom.Count == 0)
            return meter;
        IReadOnlyList<SnmpValue> got;
        try
        {
            got = await this.client.GetAsync(endpoint, custom, ct).ConfigureAwait(false);
        }
        catch (SnmpRefusedException refused) when (!refused.Auth) { return meter; }

        // A counter OID that is not configured or gives no number reads as missing, not as zero.
        long? ReadCounter(string oid)
        {
            if (oid.Length == 0)
                return null;
            // The configured OID is normalised the same way as the request, so it matches the OID
            // in the answer.
            var v = got.FirstOrDefault(v => v.Oid == Oids.Normalize(oid));
            return v is { IsNumber: true } ? v.Integer : null;
        }

        // A configured total that is missing falls back to the standard total, which may itself be
        // null.
        long? total = ReadCounter(config.TotalCounterOid) ?? meter.Total;
        long? black = ReadCounter(config.BlackCounterOid);
        long? color = ReadCounter(config.ColorCounterOid);

        // Derive a missing figure from the total, but never as a negative one.
        if (black == null && color != null && total != null)
            black = total.Value >= color.Value ? total.Value - color.Value : null;
        if (color == null && black != null && total != null)
            color = total.Value >= black.Value ? total.Value - black.Value : null;

        // With no split of its own and the standard total, the standard split is kept.
        if (black == null && color == null && total == meter.Total)
        {
            black = meter.Black;
            color = meter.Color;
        }
        // The total is summed only when both parts are known, and only if no total was found so
        // far.
        total ??= black != null && color != null ? black.Value + color.Value : null;

        // Once the get has answered, the source is always "custom OIDs", even when every figure
        // came from the standard meter.
        return new MeterReading(total, black, color, "custom OIDs");
    }

    private static string Clip(string s, int max)
        => s.Length > max ? s.Substring(0, max) : s;
}

/// <summary>Sorts dotted-numeric OID suffixes by their numeric segments, not as strings.</summary>
public sealed class NaturalComparer : IComparer<string>
{
    public static NaturalComparer Instance { get; } = new();
    public int Compare(string? x, string? y)
    {
        string[] xs = (x ?? "").Split('.');
        string[] ys = (y ?? "").Split('.');
        for (int i = 0; i < Math.Min(xs.Length, ys.Length); i++)
        {
            // Segments compare as numbers when both parse, so "1.10" sorts after "1.9". Otherwise
            // they compare ordinally.
            int cmp = long.TryParse(xs[i], out long xv) && long.TryParse(ys[i], out long yv) ? xv.CompareTo(yv) : string.CompareOrdinal(xs[i], ys[i]);
            if (cmp != 0)
                return cmp;
        }
        // When one key is a prefix of the other, the shorter key sorts first, so "1.2" comes
        // before "1.2.1".
        return xs.Length.CompareTo(ys.Length);
    }
}
