/*
 * Drives the meter report through a running service harness: the report command for a finished
 * month, for the month to date and for a month with no data, then the scheduled pass on an
 * injected clock, then the plan and range checks. WatchWithNovember seeds one printer with a
 * snapshot at the start of the month and another at the start of the next, and the report
 * subtracts the first from the second. The tests share the default data folder and pipe, so the
 * collection runs them one at a time.
 */
using ClosedXML.Excel;
using PrinterPier.Core.Config;
using PrinterPier.Core.Engine;
using PrinterPier.Core.Licensing;
using PrinterPier.Core.ReportMail;
using PrinterPier.Tests.Snmp;
using static PrinterPier.Tests.ServiceHarness;

namespace PrinterPier.Tests.Reports;

/// <summary>The report jobs against the running service: `report` on the command line and the scheduled pass.</summary>
[Collection("service")]
public sealed class ReportJobsTests
{

    /// <summary>
    /// Local midnight on the first day. A month's start snapshot is stored under that month, and
    /// its end snapshot is stored under the following month at this time.
    /// </summary>
    private static readonly DateTimeOffset Nov1 = new(new DateTime(2026, 11, 1, 0, 0, 0, DateTimeKind.Local));
    private static readonly DateTimeOffset Dec1 = new(new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Local));
    /// <summary>
    /// This resolves inside the default data folder. The harness deletes that folder on start and
    /// on dispose, so report folders never carry over from one test to the next.
    /// </summary>
    private static string ReportDir => DataFolders.Default.ReportDir;

    /// <summary>November's start (10,000 / 6,000 / 4,000) and end (11,234 / 6,800 / 4,434) snapshots, then the printer they belong to.</summary>
    private static async Task<Guid> WatchWithNovember(ServiceHarness service, string address, Action<Settings> more)
    {
        // The profile must exist before the printer below names it. Its community string arrives
        // on standard input.
        Assert.Equal(0, (await CliWithInput("public\n", "profile", "set", "lab", "v2c")).Code);
        var id = Guid.NewGuid();
        // The December snapshot is November's end reading. November therefore comes to 11,234 −
        // 10,000 = 1,234 total, 6,800 − 6,000 = 800 black and 4,434 − 4,000 = 434 color.
        service.Engine.Snapshots.Save(2026, 11, [new(id, Nov1, true, 10_000, 6_000, 4_000)]);
        service.Engine.Snapshots.Save(2026, 12, [new(id, Dec1, true, 11_234, 6_800, 4_434)]);
        // The test's extra options go through the same update as the printer, so the problems
        // checked below cover both together.
        service.Engine.UpdateSettings(s => { s.Printers.Add(new() { Id = id, Name = "Front desk", Address = address, ProfileName = "lab" }); more(s); return 0; }, out var problems);
        Assert.Empty(problems);
        return id;
    }

    [Fact]
    public async Task Report_writes_the_month_and_to_date_files_and_says_when_a_month_has_no_readings()
    {
        PollingJobsTests.Printer("start", "44");
        try
        {
            await using var service = new ServiceHarness(new PaidGate());
            // The scheduled pass is off so that it does not write the same files meanwhile.
            var id = await WatchWithNovember(service, "127.0.0.44", s => s.MonthlyReportEnabled = false);

            var (code, output) = await Cli("report", "2026-11");
            Assert.Equal(0, code);
            var xlsx = Path.Combine(ReportDir, "2026-11", "PrinterPier-Meter-2026-11.xlsx");
            // The command prints the path of the PDF it wrote, which sits beside the spreadsheet
            // in the month's folder.
            Assert.Contains(Path.ChangeExtension(xlsx, ".pdf"), output);
            Assert.True(File.Exists(Path.ChangeExtension(xlsx, ".pdf")));
            using (var book = new XLWorkbook(xlsx))
            {
                // Row 5 is the only data row here. Columns 6 to 10 hold start, end, pages, black
                // and color.
                var row = book.Worksheet("Meter 2026-11").Row(5);
                Assert.Equal(("Front desk", "127.0.0.44"), (row.Cell(1).GetString(), row.Cell(5).GetString()));
                Assert.Equal([10_000.0, 11_234.0, 1_234.0, 800.0, 434.0], Enumerable.Range(6, 5).Select(c => row.Cell(c).GetDouble()));
            }

            // To date: from this month's snapshot to the stand-in's meters (19,134 / 12,345 / 6,789).
            var now = DateTime.Now;
            service.Engine.Snapshots.Save(now.Year, now.Month, [new(id, new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Local), true, 19_000, 12_300, 6_700)]);
            // The forced poll gives the engine a current reading of the local printer, and the
            // to-date report uses that reading as its end.
            Assert.Equal(0, (await Cli("printer", "poll")).Code);
            (code, output) = await Cli("report", "to-date");
            Assert.Equal(0, code);
            // The figures run from this month's saved snapshot to the polled meters: 19,134 −
            // 19,000 = 134 total, 12,345 − 12,300 = 45 black and 6,789 − 6,700 = 89 color.
            Assert.Contains("1 printers, 134 pages (45 black, 89 color)", output);
            // The to-date run gets its own folder with a to-date suffix, while the file inside
            // keeps the plain month name.
            Assert.True(File.Exists(Path.Combine(ReportDir, $"{now:yyyy-MM}-to-date", $"PrinterPier-Meter-{now:yyyy-MM}.xlsx")));

            (code, output) = await Cli("report", "2026-09");
            // A month with no snapshots fails with exit code 1 and leaves no folder behind.
            Assert.Equal(1, code);
            Assert.Contains("There are no meter readings for that month yet.", output);
            Assert.False(Directory.Exists(Path.Combine(ReportDir, "2026-09")));
        }
        finally
        {
            PollingJobsTests.Printer("stop", "44");
        }
    }

    [Fact]
    public async Task The_scheduled_pass_builds_last_month_after_the_report_hour_on_the_1st()
    {
        // The harness reads its clock through a lambda that captures this local. Reassigning the
        // local later therefore moves the service's time; it starts at 05:00 on the first.
        var now = new DateTimeOffset(new DateTime(2026, 12, 1, 5, 0, 0, DateTimeKind.Local));
        var copy = Path.Combine(Path.GetTempPath(), "pp-report-copy-" + Guid.NewGuid().ToString("N"));
        await using var service = new ServiceHarness(new PaidGate(), () => now);
        var engine = service.Engine;
        await WatchWithNovember(service, "127.0.0.45", s => { s.ReportCopyFolder = copy; s.ReportMail.Mode = ReportMailMode.OwnSmtp; });
        var folder = Path.Combine(ReportDir, "2026-11");

        // Before the report hour (6 by default) nothing is built.
        await engine.RunScheduledAsync(CancellationToken.None);
        Assert.False(Directory.Exists(folder));

        // At 07:00 the clock is past the default report hour, so the pass builds the previous
        // month.
        now = now.AddHours(2);
        await engine.RunScheduledAsync(CancellationToken.None);
        Assert.True(File.Exists(Path.Combine(folder, "PrinterPier-Meter-2026-11.pdf")));
        Assert.True(File.Exists(Path.Combine(folder, "report.done")));
        // The copy folder receives both files. Ordering the names keeps the comparison independent
        // of the file system's listing order.
        Assert.Equal(["PrinterPier-Meter-2026-11.pdf", "PrinterPier-Meter-2026-11.xlsx"], Directory.GetFiles(copy).Select(Path.GetFileName).Order());
        Assert.Equal("2026-11", Assert.Single(engine.Mailer.Months()).Month);
        // Exactly one monthly-report event is published, and its text is the report folder.
        var published = Assert.Single(engine.Events.Recent(), e => e.Kind == "report.monthly");
        Assert.Equal(("Meter report for November 2026 built", folder), (published.Title, published.Text));
        Directory.Delete(copy, recursive: true);
    }

    [Fact]
    public async Task The_free_plan_refuses_the_report_and_a_month_out_of_range_is_refused_first()
    {
        await using var service = new ServiceHarness();
        var (code, output) = await Cli("report", "2026-11");
        Assert.Equal(1, code);
        Assert.StartsWith("Refused: The monthly meter report is part of the paid plans", output);
        Assert.False(Directory.Exists(Path.Combine(ReportDir, "2026-11")));
        (code, output) = await Cli("report", "1999-12");
        // The month range is checked before the plan. On the free plan, a month outside 2000 to
        // 2100 gets the range message rather than the plan refusal.
        Assert.Equal((1, "Refused: Choose a month between 2000 and 2100.\n"), (code, output));
    }
}
