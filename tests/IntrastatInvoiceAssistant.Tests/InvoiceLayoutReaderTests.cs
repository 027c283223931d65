/*
 * Checks InvoiceLayoutReader. TryBuildProfileFromTableHeaders finds the table header row and
 * records column positions as fractions of page width and height. Read then walks the rows below
 * that header using the profile. Item rows carry a 1-based SourceOrder and a PdfMarker giving
 * their place on the page.
 */
using IntrastatInvoiceAssistant.Models;
using IntrastatInvoiceAssistant.Services;

namespace IntrastatInvoiceAssistant.Tests;

public class InvoiceLayoutReaderTests
{
    private readonly InvoiceLayoutReader _reader = new();

    [Fact]
    public void Header_row_gives_the_column_positions_and_first_row()
    {
        var profile = _reader.TryBuildProfileFromTableHeaders(TestPdf.EnglishInvoice())!;

        // Positions are PDF points divided by TestPdf.PageWidth or PageHeight, so the description
        // column at x 50 becomes 50 / PageWidth.
        Assert.Equal(50 / TestPdf.PageWidth, profile.DescriptionX, 2);
        Assert.InRange(profile.QuantityX, 300 / TestPdf.PageWidth, 320 / TestPdf.PageWidth);
        Assert.InRange(profile.LineValueX, 460 / TestPdf.PageWidth, 500 / TestPdf.PageWidth);
        Assert.True(profile.HasUnitPrice);
        Assert.InRange(profile.FirstItemTop, 205 / TestPdf.PageHeight, 220 / TestPdf.PageHeight);
        // A page with no recognisable header row gives null.
        Assert.Null(_reader.TryBuildProfileFromTableHeaders(TestPdf.Write((50, 100, "Just a letter"), (50, 120, "Total 5.00"))));
    }

    [Fact]
    public void Three_rows_with_a_wrapped_description_and_no_total_row()
    {
        var pdf = TestPdf.EnglishInvoice();
        var items = _reader.Read(pdf, _reader.TryBuildProfileFromTableHeaders(pdf)!);

        Assert.Equal(3, items.Count);
        // The rice description wraps onto a second line and is joined into one description.
        Assert.Equal(["CHINA GINGER 13KG", "BASMATI RICE 12 X 500G EXTRA LONG GRAIN", "TURMERIC POWDER 100G"], items.Select(x => x.Description));
        Assert.Equal([50m, 30m, 15m], items.Select(x => x.InvoiceValue));
        Assert.Equal([2m, 3m, 10m], items.Select(x => x.Quantity));
        // Net mass is pack weight times quantity: 13 kg × 2 = 26, 12 × 500 g × 3 = 18, and 100 g ×
        // 10 = 1.
        Assert.Equal([26m, 18m, 1m], items.Select(x => x.NetMass));
        Assert.Equal([1, 2, 3], items.Select(x => x.SourceOrder));
        Assert.All(items, x => Assert.True(x.DetectionConfidence >= 88));
        Assert.Equal(1, items[1].Marker!.PageNumber);
        // The wrapped row's marker is taller than one 15-point line.
        Assert.True(items[1].Marker!.Height > 15 / TestPdf.PageHeight);
    }

    [Fact]
    public void Product_named_total_vat_column_and_a_subtotal_that_ends_page_one_only()
    {
        (double, double, string)[] header = [(50, 100, "Description"), (300, 100, "Qty"), (340, 100, "VAT %"), (390, 100, "Price"), (470, 100, "Amount")];
        // Page one has a product whose name starts with TOTAL and ends with a Subtotal. Page two
        // repeats the header and ends with the real Total.
        var pdf = TestPdf.WritePages(
            [.. header, (50, 120, "TOTAL CLEAN DETERGENT 1KG"), (305, 120, "2"), (345, 120, "0"), (395, 120, "5.00"), (475, 120, "10.00"),
                (50, 140, "WASHING POWDER 3KG"), (305, 140, "4"), (345, 140, "0"), (395, 140, "12.50"), (475, 140, "50.00"),
                (390, 200, "Subtotal"), (475, 200, "60.00")],
            [(50, 60, "Spice Traders BV"), .. header, (50, 120, "RED ONIONS 10KG"), (305, 120, "3"), (345, 120, "0"), (395, 120, "9.00"), (475, 120, "27.00"),
                (390, 200, "Total"), (475, 200, "87.00")]);

        var items = _reader.Read(pdf, _reader.TryBuildProfileFromTableHeaders(pdf)!);

        // The TOTAL product stays an item, the Subtotal ends only page one, and the VAT % column
        // is not read as the amount.
        Assert.Equal(["TOTAL CLEAN DETERGENT 1KG", "WASHING POWDER 3KG", "RED ONIONS 10KG"], items.Select(x => x.Description));
        Assert.Equal([10m, 50m, 27m], items.Select(x => x.InvoiceValue));
        Assert.Equal(2, items[2].Marker!.PageNumber);
        // IgnoredLineService does not drop the TOTAL product either.
        Assert.Equal(0, new IgnoredLineService(TestStorage.Create()).Apply(new InvoiceSession { Candidates = items }));
    }

    [Fact]
    public void Comma_decimals_and_a_missing_value_column()
    {
        var pdf = TestPdf.Write(
            (50, 200, "Omschrijving"), (300, 200, "Aantal"), (360, 200, "Prijs"), (460, 200, "Bedrag"),
            (50, 220, "GEMBER VERS"), (305, 220, "2"), (365, 220, "1.012,50"), (465, 220, "2.025,00"),
            (50, 240, "KURKUMA POEDER"), (305, 240, "4"), (365, 240, "1,25"), (465, 240, "5,00"),
            (360, 280, "Totaal"), (465, 280, "2.030,00"));
        var layout = _reader.TryBuildProfileFromTableHeaders(pdf)!;

        Assert.Equal([2025m, 5m], _reader.Read(pdf, layout).Select(x => x.InvoiceValue));
        // -1 marks the value column as absent, and the same line values still come out.
        layout.LineValueX = -1;
        Assert.Equal([2025m, 5m], _reader.Read(pdf, layout).Select(x => x.InvoiceValue));
        layout.NumberFormatMode = NumberFormatModes.DotDecimal;
        // Forcing dot decimals on the comma-formatted text changes the amounts to 202500 and 500.
        Assert.Equal([202500m, 500m], _reader.Read(pdf, layout).Select(x => x.InvoiceValue));
    }

    [Fact]
    public void Marker_region_text_row_top_and_samples()
    {
        var pdf = TestPdf.EnglishInvoice();
        var region = new PdfMarker { PageNumber = 1, Left = 45 / TestPdf.PageWidth, Top = 230 / TestPdf.PageHeight, Width = 200 / TestPdf.PageWidth, Height = 25 / TestPdf.PageHeight };

        Assert.Equal("BASMATI RICE 12 X 500G EXTRA LONG GRAIN", _reader.ExtractTextInRegion(pdf, region));
        // A y of 238 points snaps to a row top between 228 and 240 points.
        var top = _reader.SnapToRowTop(pdf, 1, 238 / TestPdf.PageHeight);
        Assert.InRange(top, 228 / TestPdf.PageHeight, 240 / TestPdf.PageHeight);
        var samples = _reader.GetFieldPreviewSamples(pdf, _reader.TryBuildProfileFromTableHeaders(pdf)!);
        Assert.Equal(("CHINA GINGER 13KG", "2", "50.00"), (samples["Item description"], samples["Quantity"], samples["Line total / invoice value"]));
    }
}
