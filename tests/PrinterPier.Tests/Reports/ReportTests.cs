/*
 * Checks the report builder's arithmetic and notes on snapshots held in memory, then the PDF and
 * spreadsheet it writes. November builds one report from three printers: a normal one, one with
 * only a total counter, and one that was off at the end with counters below their start. The
 * second test writes both files to a temporary folder and reads them back. It pulls the text runs
 * out of the PDF page's content streams, then checks cells, the frozen header and number formats
 * in the workbook.
 */
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using PrinterPier.Core.Config;
using PrinterPier.Core.Control;
using PrinterPier.Core.Engine;
using PrinterPier.Core.Printers;
using PrinterPier.Core.Reports;
using PdfSharpCore.Pdf.IO;

namespace PrinterPier.Tests.Reports;

public sealed class ReportTests
{
    private static readonly DateTimeOffset Start = new(new DateTime(2026, 11, 1, 0, 0, 0, DateTimeKind.Local));
    private static readonly DateTimeOffset End = new(new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Local));
    private static readonly PrinterConfig Desk = new() { Name = "Front desk", Address = "10.0.0.5", Location = "Lobby", Serial = "S1" };
    private static readonly PrinterConfig Accounts = new() { Name = "Accounts", Address = "10.0.0.6" };
    private static readonly PrinterConfig Store = new() { Name = "Store", Address = "10.0.0.7" };

    /// <summary>Desk: a normal month with a split. Accounts: total only. Store: switched off at the end, counters reset.</summary>
    private static MeterReport November() => MeterReportBuilder.Build(2026, 11, "Northwind", [Desk, Accounts, Store],
        [new(Desk.Id, Start, true, 10_000, 6_000, 4_000), new(Accounts.Id, Start, true, 50_000, null, null), new(Store.Id, Start, true, 9_000, 5_000, 4_000)],
        [new(Desk.Id, End, true, 11_234, 6_800, 4_434), new(Accounts.Id, End, true, 51_500, null, null), new(Store.Id, End, false, 100, 60, 40)],
        [], DateTimeOffset.UtcNow);

    [Fact]
    public void Builder_notes_what_the_figures_rest_on_and_never_bills_a_backwards_counter()
    {
        var report = November();
        var rows = report.Rows.ToDictionary(r => r.Name);
        // Rows come out sorted by name, not in the order the printers were given.
        Assert.Equal(["Accounts", "Front desk", "Store"], report.Rows.Select(r => r.Name));
        Assert.Equal((1_234L, 800L, 434L, ""), (rows["Front desk"].Total!.Value, rows["Front desk"].Black!.Value, rows["Front desk"].Color!.Value, rows["Front desk"].Note));
        Assert.Equal("total only: black/color split not available from this printer", rows["Accounts"].Note);
        Assert.True(rows["Accounts"].TotalOnly);
        // Store fell from 9,000 to 100, so it bills no figures at all. Its note joins both reasons
        // with a semicolon.
        Assert.Equal((null, null, null), (rows["Store"].Total, rows["Store"].Black, rows["Store"].Color));
        Assert.Equal("end counters are the last known values (printer was off); counter went backwards (replaced or reset): check this printer by hand", rows["Store"].Note);

        // The split alone went backwards; a start taken from history; no readings at all.
        var late = new PrinterConfig { Name = "Late" };
        var none = new PrinterConfig { Name = "None" };
        // Front desk's total rises from 1,000 to 1,100 while black and color both fall. Late has
        // no start snapshot, and its two history lines are given out of time order.
        var r = MeterReportBuilder.Build(2026, 11, "", [Desk, late, none],
            [new(Desk.Id, Start, true, 1_000, 600, 400)], [new(Desk.Id, End, true, 1_100, 500, 300), new(late.Id, End, true, 700, null, null)],
            [new HistoryLine(Start.AddDays(9), late.Id, true, 200, null, null, "ok"), new HistoryLine(Start.AddDays(3), late.Id, true, 100, null, null, "ok")],
            DateTimeOffset.UtcNow);
        rows = r.Rows.ToDictionary(x => x.Name);
        // The 100 total is still billed; only the split is dropped and noted.
        Assert.Equal((100L, "black/color counters went backwards (replaced or reset)"), (rows["Front desk"].Total!.Value, rows["Front desk"].Note));
        // The start is the earliest history line, day 3 at 100, even though it is listed second,
        // so 700 − 100 = 600.
        Assert.Equal((100L, 600L), (rows["Late"].StartTotal!.Value, rows["Late"].Total!.Value));
        Assert.StartsWith("counted from ", rows["Late"].Note);
        Assert.Equal("no reading at the start of the month; no reading at the end of the month", rows["None"].Note);
    }

    [Fact]
    public void The_pdf_and_the_spreadsheet_hold_the_rows_and_totals()
    {
        var (pdf, xlsx) = ReportFiles.WriteBoth(November(), Path.Combine(Path.GetTempPath(), "pp-report-" + Guid.NewGuid().ToString("N")));

        // MigraDoc writes each word as its own text run.
        var page = PdfReader.Open(pdf, PdfDocumentOpenMode.Import).Pages[0];
        // Each content stream of the first page is decoded as Latin-1 so that the string operands
        // of the Tj operators can be matched as text.
        var content = string.Concat(Enumerable.Range(0, page.Contents.Elements.Count)
            .Select(i => System.Text.Encoding.Latin1.GetString(page.Contents.Elements.GetDictionary(i)!.Stream.UnfilteredValue)));
        // The runs are rejoined with single spaces, so each asserted phrase below must match word
        // for word, thousands separators included.
        var text = string.Join(" ", Regex.Matches(content, @"\((.*?)\) Tj").Select(m => m.Groups[1].Value));
        Assert.Contains("Meter report - November 2026", text);
        Assert.Contains("Front desk Lobby S1 10,000 11,234 1,234 800 434", text);
        // 2,734 = 1,234 from Front desk + 1,500 from Accounts, and Store adds nothing. Black and
        // color come from Front desk alone.
        Assert.Contains("Total 2,734 800 434", text);
        // The embedded font depends on the operating system.
        Assert.Contains(OperatingSystem.IsWindows() ? "Arial" : "Liberation#20Sans", System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(pdf)));

        using var book = new XLWorkbook(xlsx);
        var sheet = book.Worksheet("Meter 2026-11");
        // The sheet is frozen below row 4, which is the header row.
        Assert.Equal(4, sheet.SheetView.SplitRow);
        Assert.Equal("Printer", sheet.Cell(4, 1).GetString());
        Assert.Equal(("Front desk", "10.0.0.5", 1_234.0, 800.0, "#,##0"), (sheet.Cell(6, 1).GetString(), sheet.Cell(6, 5).GetString(), sheet.Cell(6, 8).GetDouble(), sheet.Cell(6, 9).GetDouble(), sheet.Cell(6, 8).Style.NumberFormat.Format));
        // Name order puts Accounts in row 5, with n/a for color, and Store in row 7, with a dash
        // for total.
        Assert.Equal(("n/a", "-"), (sheet.Cell(5, 9).GetString(), sheet.Cell(7, 8).GetString()));
        // The totals row comes right after the three printer rows.
        Assert.Equal(("Total", 2_734.0), (sheet.Cell(8, 1).GetString(), sheet.Cell(8, 8).GetDouble()));
    }
}
