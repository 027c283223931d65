/*
 * Checks InvoiceAnalyzer.Analyze on PDFs built by TestPdf.Write from (x, y, text) tuples. It fills
 * the invoice header, moves freight, weight and total rows into that header, and lists only item
 * rows as candidates. The third argument forces a number format, while null lets the analyzer
 * detect dot or comma decimals. InvoiceReadQuality.Score then rates the result.
 */
using IntrastatInvoiceAssistant.Models;
using IntrastatInvoiceAssistant.Services;

namespace IntrastatInvoiceAssistant.Tests;

public class InvoiceAnalyzerTests
{
    private readonly InvoiceAnalyzer _analyzer = new();

    [Fact]
    public void English_invoice_with_freight_and_total()
    {
        var pdf = TestPdf.Write(
            (50, 60, "Spice Traders BV"), (380, 60, "Invoice No:"), (440, 60, "INV-2026-0042"),
            (50, 75, "VAT NL123456789B01"), (380, 75, "Date: 14/08/2026"),
            (50, 90, "Buyer VAT MT12345678"), (380, 90, "Terms: FCA Rotterdam  Currency EUR"),
            (50, 200, "Description"), (300, 200, "Qty"), (350, 200, "Unit price"), (460, 200, "Amount"),
            (50, 220, "CHINA GINGER 13KG"), (305, 220, "2"), (365, 220, "25.00"), (465, 220, "50.00"),
            (50, 240, "TURMERIC POWDER 100G"), (305, 240, "30"), (365, 240, "1.50"), (465, 240, "45.00"),
            (50, 260, "Transport"), (465, 260, "12.50"),
            (50, 300, "Gross weight kg"), (465, 300, "31.20"),
            (360, 320, "Total"), (465, 320, "107.50"));

        // Only the two product rows become candidates; the Transport, Gross weight and Total rows
        // feed the header instead.
        var session = _analyzer.Analyze(pdf, new AppSettings(), null, null);

        var h = session.Header;
        // The VAT prefix is split off as the supplier country, and the consignment country follows
        // it.
        Assert.Equal(("Spice Traders BV", "NL", "123456789B01", "NL"), (h.SupplierName, h.SupplierVatCountry, h.SupplierVatNumber, h.CountryOfConsignment));
        // The date 14/08/2026 gives period 08/2026.
        Assert.Equal(("INV-2026-0042", new DateTime(2026, 8, 14), "08/2026"), (h.InvoiceNumber, h.InvoiceDate, h.Period));
        Assert.Equal(("FCA", true, "EUR", "11", "1"), (h.TermsOfDelivery, h.TermsDetectedFromInvoice, h.Currency, h.NatureOfTransaction, h.ModeOfTransport));
        // The Transport row becomes separate freight of 12.50, and 50 + 45 + 12.50 makes the
        // detected total of 107.50.
        Assert.Equal(("Separate freight detected on invoice", 12.50m), (h.FreightMode, h.FreightOrInsurance));
        Assert.Equal((107.50m, 31.20m, NumberFormatModes.DotDecimal), (h.DetectedInvoiceTotal, h.GrossWeight, h.NumberFormatMode));
        Assert.Equal(["CHINA GINGER 13KG", "TURMERIC POWDER 100G"], session.Candidates.Select(x => x.Description));
        Assert.Equal([50m, 45m], session.Candidates.Select(x => x.InvoiceValue));
        // The layout profile has a description column but is not enabled.
        Assert.Equal((pdf, 0, false, true), (session.PdfPath, session.CurrentCandidateIndex, session.LayoutProfile.IsEnabled, session.LayoutProfile.HasDescription));
        Assert.True(InvoiceReadQuality.Score(session.Candidates, h) >= 90);
    }

    [Fact]
    public void Dutch_comma_invoice_is_detected_and_a_forced_format_reads_other_values()
    {
        var pdf = TestPdf.Write(
            (50, 60, "Groenten Handel BV"), (380, 60, "Factuurnummer: 2026118"),
            (50, 75, "BTW NL812345678B01"), (380, 75, "Factuurdatum 03-09-2026"),
            (50, 200, "Omschrijving"), (300, 200, "Aantal"), (360, 200, "Prijs"), (460, 200, "Bedrag"),
            (50, 220, "GEMBER VERS 13KG"), (305, 220, "2"), (365, 220, "1.012,50"), (465, 220, "2.025,00"),
            (50, 240, "UIEN ROOD 10KG"), (305, 240, "4"), (365, 240, "1,25"), (465, 240, "5,00"),
            (360, 280, "Totaal"), (465, 280, "2.030,00"));

        var detected = _analyzer.Analyze(pdf, new AppSettings(), null, null);
        var forced = _analyzer.Analyze(pdf, new AppSettings(), NumberFormatModes.DotDecimal, null);

        // Dots as thousands separators and commas as decimals are detected, so 2.025,00 reads as
        // 2025. The date 03-09-2026 falls in period 09/2026.
        Assert.Equal(NumberFormatModes.CommaDecimal, detected.Header.NumberFormatMode);
        Assert.Equal([2025m, 5m], detected.Candidates.Select(x => x.InvoiceValue));
        Assert.Equal((2030m, "2026118", "09/2026"), (detected.Header.DetectedInvoiceTotal, detected.Header.InvoiceNumber, detected.Header.Period));
        Assert.Equal(NumberFormatModes.DotDecimal, forced.Header.NumberFormatMode);
        // Forcing dot decimals reads the same text into different amounts.
        Assert.NotEqual(detected.Candidates.Select(x => x.InvoiceValue), forced.Candidates.Select(x => x.InvoiceValue));
    }

    [Fact]
    public void Lowercase_words_are_no_codes_and_weight_and_transport_totals_are_totals_only()
    {
        var pdf = TestPdf.Write(
            (50, 60, "Groenten Handel BV"), (380, 60, "Factuurnummer: 2026118"),
            (50, 200, "Omschrijving"), (300, 200, "Aantal"), (360, 200, "Prijs"), (460, 200, "Bedrag"),
            (50, 220, "GEMBER VERS 13KG"), (305, 220, "2"), (365, 220, "50,00"), (465, 220, "100,00"),
            (50, 240, "UIEN ROOD 10KG"), (305, 240, "4"), (365, 240, "10,25"), (465, 240, "41,00"),
            (50, 260, "Transport"), (465, 260, "10,00"),
            (300, 280, "Totaal netto gewicht kg"), (465, 280, "127,200"),
            (300, 300, "Totaal excl. BTW"), (465, 300, "141,00"),
            (300, 320, "Totaal incl. transport"), (465, 320, "151,00"),
            (50, 360, "Wij verzoeken u dat bedrag binnen 30 dagen te voldoen."));

        var h = _analyzer.Analyze(pdf, new AppSettings(), null, null).Header;

        // No terms appear on the invoice, so DAP is used and marked as not detected. The
        // lower-case "dat" in the closing sentence is not taken as a terms code.
        Assert.Equal(("DAP", false), (h.TermsOfDelivery, h.TermsDetectedFromInvoice));
        // Of the three Totaal rows, the net-weight and excl. BTW lines are skipped, 151,00 incl.
        // transport becomes the total, and the Transport row gives freight 10.
        Assert.Equal((151m, 10m), (h.DetectedInvoiceTotal, h.FreightOrInsurance));
    }

    [Fact]
    public void Lines_without_a_table_header_need_quantity_and_value_and_a_letter_has_no_rows()
    {
        var loose = _analyzer.Analyze(TestPdf.Write(
            (50, 150, "Via Roma 25"),
            (50, 200, "FRESH GARLIC 10KG"), (300, 200, "3"), (460, 200, "36.00"),
            (50, 220, "Freight"), (460, 220, "9.00"),
            (360, 260, "Total"), (460, 260, "45.00")), new AppSettings(), null, null);
        var letter = _analyzer.Analyze(TestPdf.Write((50, 100, "Dear customer,"), (50, 120, "thank you for your order.")), new AppSettings(), null, null);

        // Without a table header, only the row with both a quantity and a value is kept. The
        // street address and the Freight and Total rows do not become items.
        var row = Assert.Single(loose.Candidates);
        // Net mass 30 is 10 kg times quantity 3.
        Assert.Equal(("FRESH GARLIC 10KG", 3m, 36m, 30m), (row.Description, row.Quantity, row.InvoiceValue, row.NetMass));
        // A row found without a header scores below 88.
        Assert.True(row.DetectionConfidence < 88);
        Assert.Empty(letter.Candidates);
        Assert.Equal(0, InvoiceReadQuality.Score(letter.Candidates, letter.Header));
        // With no freight row, the freight mode is left as needing review.
        Assert.Equal("Transport treatment needs review", letter.Header.FreightMode);
    }
}
