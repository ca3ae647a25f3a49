/*
 * Renders a MeterReport into two in-memory files, a PDF built with MigraDoc and rendered by
 * PdfSharpCore, and an XLSX workbook built with ClosedXML. WriteBoth calls both builders and saves
 * their bytes under names from BaseName, while PathsFor only computes where a month's files sit.
 * Before the first PDF is rendered, EnsureFonts sets up the font resolver once per process,
 * guarded by a lock and a flag shared by all callers. Both builders format counters with the fixed
 * en-US culture or the "#,##0" number format, and show a missing value as "-" or "n/a".
 */
using System.Globalization;
using ClosedXML.Excel;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharpCore.Fonts;

namespace PrinterPier.Core.Reports;

/// <summary>
/// Builds the two files of a meter report (a PDF to print from and an XLSX spreadsheet) from a
/// <see cref="MeterReport"/>.
///
/// Both files contain the same information and only that: every decision about what the
/// report means is already taken in <see cref="MeterReport"/> and its <see cref="MeterRow"/>.
/// </summary>
public static class ReportFiles
{
    /// <summary>
    /// A fixed culture makes "N0" format the same on every machine: 1234567 becomes "1,234,567"
    /// whatever the local settings are.
    /// </summary>
    private static readonly CultureInfo Us = CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// FontGate and _fontsConfigured together make EnsureFonts do its work once, even when several
    /// threads build PDFs at the same time.
    /// </summary>
    private static readonly object FontGate = new();
    private static bool _fontsConfigured;

    /// <summary>File name without the dot and the extension: PrinterPier-Meter-2026-09.</summary>
    public static string BaseName(MeterReport r) => BaseName(r.Year, r.Month);

    /// <summary>
    /// D4 and D2 zero-pad the numbers, so year 2026 and month 9 give PrinterPier-Meter-2026-09, and
    /// file names sort by date.
    /// </summary>
    public static string BaseName(int year, int month) => $"PrinterPier-Meter-{year:D4}-{month:D2}";

    /// <summary>The two paths a month is stored under. Nothing is read or written here.</summary>
    public static (string Pdf, string Xlsx) PathsFor(string reportDir, int year, int month)
    {
        // PathsFor adds a "2026-09" style subfolder, but WriteBoth writes straight into the folder
        // it is given. The two give the same paths only when the caller passes reportDir combined
        // with that subfolder.
        var folder = Path.Combine(reportDir, $"{year:D4}-{month:D2}");
        return (Path.Combine(folder, BaseName(year, month) + ".pdf"), Path.Combine(folder, BaseName(year, month) + ".xlsx"));
    }

    /// <summary>
    /// Writes both files of <paramref name="report"/> in <paramref name="folder"/>, which is created
    /// if needed, and returns their paths.
    /// </summary>
    public static (string Pdf, string Xlsx) WriteBoth(MeterReport report, string folder)
    {
        // CreateDirectory does nothing when the folder already exists, so writing a month again
        // replaces its files.
        Directory.CreateDirectory(folder);
        var pdf = Path.Combine(folder, BaseName(report) + ".pdf");
        var xlsx = Path.Combine(folder, BaseName(report) + ".xlsx");
        // The PDF is written first, so if BuildXlsx throws, the PDF is already on disk and the
        // XLSX is not.
        File.WriteAllBytes(pdf, BuildPdf(report));
        File.WriteAllBytes(xlsx, BuildXlsx(report));
        return (pdf, xlsx);
    }
    // ------------------------------------------------------------------ PDF

    private static void EnsureFonts()
    {
        lock (FontGate)
        {
            // The flag is read inside the lock, so a second thread that waited on the lock returns
            // here and does not wrap the resolver a second time.
            if (_fontsConfigured)
            {
                return;
            }
            // Windows has Arial, and the library's own resolver finds it there. Elsewhere Arial is
            // served by the metric-compatible Liberation Sans (Debian: fonts-liberation); a resolver
            // that someone else already put in place is kept.
            if (!System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows) &&
                GlobalFontSettings.FontResolver is PdfSharpCore.Utils.FontResolver library)
            {
                // The wrapper is installed only over the library's own resolver type and keeps it
                // as the inner resolver. Any other resolver already in place is left alone.
                GlobalFontSettings.FontResolver = new ArialAsLiberationSans(library);
            }
            // The flag is set on every platform, so the OS and resolver check runs only once per
            // process.
            _fontsConfigured = true;
        }
    }

    /// <summary>The library's resolver, with Arial asked for as Liberation Sans.</summary>
    private sealed class ArialAsLiberationSans(IFontResolver inner) : IFontResolver
    {
        public string DefaultFontName => inner.DefaultFontName;

        /// <summary>
        /// Only the family name "Arial" (any casing) is changed; bold and italic pass through, and
        /// every other family goes to the inner resolver unchanged.
        /// </summary>
        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) =>
            inner.ResolveTypeface(familyName.Equals("Arial", StringComparison.OrdinalIgnoreCase) ? "Liberation Sans" : familyName, isBold, isItalic);

        public byte[] GetFont(string faceName) => inner.GetFont(faceName);
    }

    /// <summary>
    /// A null value prints as "-", for example a printer with no reading at one end of the month.
    /// </summary>
    private static string N(long? v) => v?.ToString("N0", Us) ?? "-";

    public static byte[] BuildPdf(MeterReport r)
    {
        // Fonts must be set up before MigraDoc renders, because BuildPdf asks for Arial.
        EnsureFonts();

        var doc = new Document();
        doc.Info.Title = "Meter report " + r.MonthName;
        doc.Info.Author = "PrinterPier";

        Style normal = doc.Styles["Normal"];
        // Arial is the family that ArialAsLiberationSans maps away from Windows.
        normal.Font.Name = "Arial";
        normal.Font.Size = 9;

        Section s = doc.AddSection();
        s.PageSetup.LeftMargin = s.PageSetup.RightMargin = Unit.FromCentimeter(1.5);
        s.PageSetup.Orientation = Orientation.Landscape;

        HeaderFooter footer = s.Footers.Primary;
        // GeneratedUtc is shown in the local time of the machine that builds the file.
        footer.AddParagraph($"Generated by PrinterPier on {r.GeneratedUtc.ToLocalTime():yyyy-MM-dd HH:mm}. " +
                            "This report was built on this computer from the printers' own page counters.")
              .Format.Font.Size = 7;

        if (r.Title.Length > 0)
        {
            Paragraph t = s.AddParagraph(r.Title);
            t.Format.Font.Size = 11;
            t.Format.Font.Color = Colors.DimGray;
        }

        Paragraph heading = s.AddParagraph("Meter report - " + r.MonthName);
        heading.Format.Font.Size = 18;
        heading.Format.Font.Bold = true;
        heading.Format.Font.Color = Colors.DarkSlateGray;

        // Without a split, the summary reads like "12 printers. Pages printed: 3,400 in total.";
        // the note about unsplit pages appears only when HasSplit is true and UnsplitPages is
        // above zero.
        Paragraph summary = s.AddParagraph(
            $"{r.Rows.Count} printers. Pages printed: {N(r.TotalPages)} in total" +
            (r.HasSplit
                ? $", {N(r.BlackPages)} black and {N(r.ColorPages)} color" +
                  (r.UnsplitPages > 0 ? " (" + N(r.UnsplitPages) + " pages from printers without a black/color split are in the total only)" : "") + "."
                : "."));
        summary.Format.SpaceBefore = 4;
        summary.Format.SpaceAfter = 8;

        Table table = s.AddTable();
        table.Borders.Width = 0.25;
        table.Borders.Color = Colors.LightGray;
        table.Format.Font.Size = 8;
        // There are ten widths, 26.4 cm in all, one for each entry in headers below. Indices 4 to
        // 8 are the numeric columns that are right-aligned.
        foreach (double cm in new[] { 3.4, 2.4, 3.6, 2.7, 1.9, 1.9, 1.9, 1.6, 1.6, 5.4 })
        {
            table.AddColumn(Unit.FromCentimeter(cm));
        }

        Row header = table.AddRow();
        header.Shading.Color = Colors.LightGray;
        header.Format.Font.Bold = true;
        // HeadingFormat repeats this row at the top of each page when the table runs over more
        // than one page.
        header.HeadingFormat = true;
        string[] headers = { "Printer", "Location", "Model", "Serial", "Start counter", "End counter", "Pages total", "Black", "Color", "Note" };
        for (int i = 0; i < headers.Length; i++)
        {
            header.Cells[i].AddParagraph(headers[i]);
            if (i >= 4 && i <= 8)
            {
                header.Cells[i].Format.Alignment = ParagraphAlignment.Right;
            }
        }

        foreach (MeterRow row in r.Rows)
        {
            Row tr = table.AddRow();
            // Rows marked TotalOnly show "n/a" in the Black and Color columns rather than "-",
            // which keeps "not available" apart from "no reading".
            string[] cells =
            {
                row.Name, row.Location, row.Model, row.Serial,
                N(row.StartTotal), N(row.EndTotal), N(row.Total),
                row.TotalOnly ? "n/a" : N(row.Black), row.TotalOnly ? "n/a" : N(row.Color), row.Note
            };
            for (int i = 0; i < cells.Length; i++)
            {
                tr.Cells[i].AddParagraph(cells[i]);
                if (i >= 4 && i <= 8)
                {
                    tr.Cells[i].Format.Alignment = ParagraphAlignment.Right;
                }
                // Index 6 is "Pages total", the figure that is made bold in each row.
                if (i == 6)
                {
                    tr.Cells[i].Format.Font.Bold = true;
                }
            }
        }

        // Only the label and the three page columns (6, 7 and 8) of the total row are filled; the
        // other cells stay empty.
        Row total = table.AddRow();
        total.Format.Font.Bold = true;
        total.Shading.Color = Colors.WhiteSmoke;
        total.Cells[0].AddParagraph("Total");
        total.Cells[6].AddParagraph(N(r.TotalPages));
        total.Cells[6].Format.Alignment = ParagraphAlignment.Right;
        total.Cells[7].AddParagraph(r.HasSplit ? N(r.BlackPages) : "n/a");
        total.Cells[7].Format.Alignment = ParagraphAlignment.Right;
        total.Cells[8].AddParagraph(r.HasSplit ? N(r.ColorPages) : "n/a");
        total.Cells[8].Format.Alignment = ParagraphAlignment.Right;

        var renderer = new PdfDocumentRenderer { Document = doc };
        renderer.RenderDocument();

        using var ms = new MemoryStream();
        // false keeps the MemoryStream open after saving, so ToArray can still read it.
        renderer.PdfDocument.Save(ms, false);
        return ms.ToArray();
    }
    // ------------------------------------------------------------------ XLSX

    public static byte[] BuildXlsx(MeterReport r)
    {
        using var wb = new XLWorkbook();
        // The sheet name has the form "Meter 2026-09".
        IXLWorksheet ws = wb.AddWorksheet("Meter " + r.Year + "-" + r.Month.ToString("D2"));

        // With a title, the heading goes on row 2 and the column headers on row 4; without a title
        // they go on rows 1 and 3.
        int row = 1;
        if (r.Title.Length > 0)
        {
            ws.Cell(row++, 1).SetValue(r.Title);
        }
        ws.Cell(row, 1).SetValue("Meter report - " + r.MonthName).Style.Font.SetBold().Font.SetFontSize(14);
        row += 2;

        // Unlike the PDF table, the sheet has an Address column, so every later column moves one
        // place to the right: the counters are columns 6 to 10.
        string[] headers = { "Printer", "Location", "Model", "Serial", "Address", "Start counter", "End counter", "Pages total", "Black", "Color", "Note" };
        for (int i = 0; i < headers.Length; i++)
        {
            ws.Cell(row, i + 1).SetValue(headers[i]);
        }
        ws.Range(row, 1, row, headers.Length).Style.Font.SetBold().Fill.SetBackgroundColor(XLColor.LightGray);
        int firstData = row + 1;

        foreach (MeterRow mr in r.Rows)
        {
            row++;
            ws.Cell(row, 1).SetValue(mr.Name);
            ws.Cell(row, 2).SetValue(mr.Location);
            ws.Cell(row, 3).SetValue(mr.Model);
            ws.Cell(row, 4).SetValue(mr.Serial);
            ws.Cell(row, 5).SetValue(mr.Address);
            SetNumber(ws.Cell(row, 6), mr.StartTotal);
            SetNumber(ws.Cell(row, 7), mr.EndTotal);
            SetNumber(ws.Cell(row, 8), mr.Total);
            SetNumber(ws.Cell(row, 9), mr.Black, mr.TotalOnly);
            SetNumber(ws.Cell(row, 10), mr.Color, mr.TotalOnly);
            ws.Cell(row, 11).SetValue(mr.Note);
        }

        row++;
        ws.Cell(row, 1).SetValue("Total").Style.Font.SetBold();
        // With no rows, the total row has only its label.
        if (r.Rows.Count > 0)
        {
            foreach (int col in new[] { 8, 9, 10 })
            {
                IXLCell c = ws.Cell(row, col);
                // Column 8 (Pages total) always gets a number. Black and Color get "n/a" when the
                // report has no split.
                if (col != 8 && !r.HasSplit)
                {
                    c.SetValue("n/a");
                    c.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                    c.Style.Font.SetBold();
                }
                else
                {
                    c.SetValue(col == 8 ? r.TotalPages : col == 9 ? r.BlackPages : r.ColorPages);
                    c.Style.Font.SetBold();
                    c.Style.NumberFormat.Format = "#,##0";
                }
            }
        }
        // The footnote goes on the row below the totals and uses the same condition as the PDF
        // summary sentence.
        if (r.HasSplit && r.UnsplitPages > 0)
        {
            ws.Cell(row + 1, 1).SetValue($"{N(r.UnsplitPages)} pages are from printers without a black/color split: they are in Pages total only.");
        }

        ws.Columns().AdjustToContents();
        // FreezeRows(firstData - 1) freezes everything down to and including the header row.
        ws.SheetView.FreezeRows(firstData - 1);
        using var ms = new MemoryStream();
        wb.SaveAs(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// A missing value becomes text, "n/a" when the printer has no black/color split and "-"
    /// otherwise, and is right-aligned to line up with the numbers around it. A present value is
    /// stored as a number so that spreadsheet formulas can use it.
    /// </summary>
    private static void SetNumber(IXLCell cell, long? value, bool notAvailable = false)
    {
        if (value is null)
        {
            cell.SetValue(notAvailable ? "n/a" : "-");
            cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            return;
        }
        cell.SetValue(value.Value);
        cell.Style.NumberFormat.Format = "#,##0";
    }
}
