using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace IntrastatInvoiceAssistant.Tests;

/// <summary>
/// Writes a one-page A4 invoice with text at known positions, given in points from the top-left.
/// </summary>
internal static class TestPdf
{
    public const double PageWidth = 595, PageHeight = 842;

    public static string Write(params (double X, double Y, string Text)[] texts) => WritePages(texts);

    /// <summary>The same, one A4 page for each list of texts.</summary>
    public static string WritePages(params (double X, double Y, string Text)[][] pages)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        foreach (var texts in pages)
        {
            var page = builder.AddPage(PageSize.A4);
            foreach (var (x, y, text) in texts)
                page.AddText(text, 9, new PdfPoint(x, PageHeight - y), font);
        }
        var path = TestStorage.TempFile(".pdf");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, builder.Build());
        return path;
    }

    /// <summary>An English invoice: header row, three items (the second wraps) and a total.</summary>
    public static string EnglishInvoice(string invoiceNumber = "INV-2026-0042", string firstItem = "CHINA GINGER 13KG") => Write(
        (50, 60, "Spice Traders BV"), (380, 60, "Invoice No:"), (440, 60, invoiceNumber),
        (50, 200, "Description"), (300, 200, "Qty"), (350, 200, "Unit price"), (460, 200, "Amount"),
        (50, 220, firstItem), (305, 220, "2"), (365, 220, "25.00"), (465, 220, "50.00"),
        (50, 240, "BASMATI RICE 12 X 500G"), (305, 240, "3"), (365, 240, "10.00"), (465, 240, "30.00"),
        (50, 251, "EXTRA LONG GRAIN"),
        (50, 270, "TURMERIC POWDER 100G"), (305, 270, "10"), (365, 270, "1.50"), (465, 270, "15.00"),
        (360, 320, "Total"), (465, 320, "95.00"));
}
