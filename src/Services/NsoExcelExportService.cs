/*
 * Turns a recorded invoice session into an Excel workbook with two sheets: an "NSO Upload" sheet
 * built from the row dictionaries that XmlExportService produces, and a "Review" sheet read
 * directly from the session's recorded lines. Export validates first and stops before any workbook
 * is created if validation fails. It then builds the rows, writes both sheets in that order and
 * saves. The column order for the upload sheet comes from XmlExportService.ExportFieldOrder, so
 * the two services must agree on field names.
 */
using ClosedXML.Excel;
using IntrastatInvoiceAssistant.Models;

namespace IntrastatInvoiceAssistant.Services;

public sealed class NsoExcelExportService
{
    /// <summary>
    /// Upload fields whose parsed values are written as Excel numbers. Matching is ordinal, so
    /// names must match ExportFieldOrder exactly, including case.
    /// </summary>
    private static readonly HashSet<string> NumericFields = new(StringComparer.Ordinal)
    {
        "INVOICE_VALUE",
        "STAT_VALUE",
        "NET_MASS",
        "SUPP_QTY",
        "QUANTITY"
    };
    private readonly XmlExportService _xml;

    public NsoExcelExportService(XmlExportService xml)
    {
        _xml = xml;
    }

    public void Export(string path, InvoiceSession session, AppSettings settings, IProgress<string>? progress = null)
    {
        progress?.Report("Checking required invoice fields...");
        // Partial invoices pass this check because requireWholeInvoice is false. Any error aborts
        // the export with all messages joined one per line.
        var errors = _xml.GetValidationErrors(session, settings, requireWholeInvoice: false);
        if (errors.Count > 0)
            throw new InvalidOperationException(string.Join(Environment.NewLine, errors));

        progress?.Report("Preparing NSO Excel rows...");
        var rows = _xml.BuildExportRows(session, settings, progress);

        using var workbook = new XLWorkbook();
        WriteNsoUploadSheet(workbook, rows);
        WriteReviewSheet(workbook, session);

        progress?.Report("Saving Excel workbook...");
        workbook.SaveAs(path);
        progress?.Report("Excel workbook ready");
    }

    private static void WriteNsoUploadSheet(
        XLWorkbook workbook,
        List<Dictionary<string, string>> rows)
    {
        var worksheet = workbook.Worksheets.Add("NSO Upload");
        var columns = XmlExportService.ExportFieldOrder;

        for (var col = 0; col < columns.Count; col++)
        {
            var header = worksheet.Cell(1, col + 1);
            header.Value = columns[col];
            header.Style.Font.Bold = true;
            header.Style.Fill.BackgroundColor = XLColor.FromHtml("#FFF1E8");
            header.Style.Font.FontColor = XLColor.FromHtml("#121D31");
            header.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
            header.Style.Border.BottomBorderColor = XLColor.FromHtml("#F97316");
        }

        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            var row = rows[rowIndex];
            for (var col = 0; col < columns.Count; col++)
            {
                var field = columns[col];
                // A field missing from the row leaves raw null. TryParse then fails and the cell
                // is written as an empty text cell.
                row.TryGetValue(field, out var raw) ;
                var cell = worksheet.Cell(rowIndex + 2, col + 1);
                // The invariant culture with NumberStyles.Any accepts thousands separators, so
                // "1,234.5" becomes 1234.5.
                if (NumericFields.Contains(field) && decimal.TryParse(
                        raw,
                        System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var numeric))
                {
                    cell.Value = numeric;
                    // Format "0" only changes the display: 1234.5 shows as 1235, but the cell
                    // still holds 1234.5.
                    cell.Style.NumberFormat.Format = "0";
                }
                else
                {
                    cell.Value = raw ?? "";
                    // Non-numeric or unparsable values are stored as text, so Excel does not
                    // reinterpret them.
                    cell.Style.NumberFormat.Format = "@";
                }
            }
        }

        // Covers the header plus every data row. With no rows, the filter spans the header row
        // alone.
        worksheet.Range(1, 1, Math.Max(1, rows.Count + 1), columns.Count).SetAutoFilter();
        worksheet.SheetView.FreezeRows(1);
        worksheet.Columns().AdjustToContents();
        // Caps the auto-fit widths at 8 to 24 characters, so long values do not produce very wide
        // columns.
        for (var col = 1; col <= columns.Count; col++)
            worksheet.Column(col).Width = Math.Clamp(worksheet.Column(col).Width, 8, 24);
    }

    private static void WriteReviewSheet(XLWorkbook workbook, InvoiceSession session)
    {
        var worksheet = workbook.Worksheets.Add("Review");
        var review = new[] { "Line", "Product", "CN", "Origin", "Invoice value", "Allocated freight", "Stat value", "Net kg", "Quantity" };
        for (var col = 0; col < review.Length; col++)
        {
            var header = worksheet.Cell(1, col + 1);
            header.Value = review[col];
            header.Style.Font.Bold = true;
            header.Style.Fill.BackgroundColor = XLColor.FromHtml("#ECFDF5");
            header.Style.Font.FontColor = XLColor.FromHtml("#064E3B");
            header.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
            header.Style.Border.BottomBorderColor = XLColor.FromHtml("#10B981");
        }

        // Rows are written in LineNo order, whatever order the session stores them in.
        var lines = session.RecordedLines.OrderBy(x => x.LineNo).ToList();
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            var row = i + 2;
            worksheet.Cell(row, 1).Value = line.LineNo;
            worksheet.Cell(row, 2).Value = line.Description;
            worksheet.Cell(row, 3).Value = line.CnCode;
            worksheet.Cell(row, 3).Style.NumberFormat.Format = "@";
            worksheet.Cell(row, 4).Value = line.CountryOfOrigin;
            worksheet.Cell(row, 5).Value = line.InvoiceValue;
            worksheet.Cell(row, 6).Value = line.AllocatedFreight;
            // The rounded net mass is computed first because the statistical-value rounding takes
            // it as an input. Columns 7 and 8 therefore show the same rounded figures that go to
            // NSO.
            var netKg = StatisticalValueService.RoundNetMassForNso(line.NetMass);
            worksheet.Cell(row, 7).Value = StatisticalValueService.RoundStatisticalValueForNso(line.StatisticalValue, netKg);
            worksheet.Cell(row, 8).Value = netKg;
            // A line with no quantity leaves column 9 blank.
            if (line.Quantity.HasValue)
                worksheet.Cell(row, 9).Value = line.Quantity.Value;
        }

        // Skips one blank row after the data. For example, three lines fill rows 2 to 4, leave row
        // 5 empty, and put the totals in row 6 with SUM(E2:E4).
        var totalRow = lines.Count + 3;
        worksheet.Cell(totalRow, 4).Value = "Totals";
        worksheet.Cell(totalRow, 4).Style.Font.Bold = true;
        worksheet.Cell(totalRow, 5).FormulaA1 = $"SUM(E2:E{lines.Count + 1})";
        worksheet.Cell(totalRow, 6).FormulaA1 = $"SUM(F2:F{lines.Count + 1})";
        worksheet.Cell(totalRow, 7).FormulaA1 = $"SUM(G2:G{lines.Count + 1})";
        worksheet.Cell(totalRow, 8).FormulaA1 = $"SUM(H2:H{lines.Count + 1})";
        worksheet.Range(totalRow, 4, totalRow, 8).Style.Font.Bold = true;
        worksheet.SheetView.FreezeRows(1);
        worksheet.Columns().AdjustToContents();
        worksheet.Column(2).Width = Math.Clamp(worksheet.Column(2).Width, 18, 52);
        // Applied to the whole columns after writing, so the totals row also shows two decimals.
        // Quantity in column 9 keeps the default format.
        for (var col = 5; col <= 8; col++)
            worksheet.Column(col).Style.NumberFormat.Format = "#,##0.00";
    }
}
