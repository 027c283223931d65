/*
 * Checks SupplierProfileService, which keeps supplier profiles and learned invoice layouts in
 * storage. It recognises the supplier on later invoices by VAT number, page text or layout.
 */
using IntrastatInvoiceAssistant.Models;
using IntrastatInvoiceAssistant.Services;

namespace IntrastatInvoiceAssistant.Tests;

public class SupplierProfileServiceTests
{
    private static InvoiceHeader Header() => new() { SupplierName = "Spice Traders BV", SupplierVatCountry = "NL", SupplierVatNumber = "NL123456789B01", NumberFormatMode = NumberFormatModes.DotDecimal };

    [Fact]
    public void Remembered_supplier_and_layout_are_found_on_a_second_invoice()
    {
        var storage = TestStorage.Create();
        var reader = new InvoiceLayoutReader();
        var first = TestPdf.EnglishInvoice();
        var detected = reader.TryBuildProfileFromTableHeaders(first)!;
        var suppliers = new SupplierProfileService(storage);
        // The profile and its layout pattern are saved through one service instance and read back
        // through a new one, so they must persist in storage.
        var profile = suppliers.SaveOrUpdate(Header(), first)!;
        suppliers.SaveInvoicePattern(profile, detected, detected);

        var again = new SupplierProfileService(storage);
        var second = TestPdf.EnglishInvoice("INV-2026-0107", "FRESH GARLIC 10KG");
        var detectedAgain = reader.TryBuildProfileFromTableHeaders(second)!;
        // VAT lookup ignores case and spaces.
        Assert.Equal(profile.Id, again.FindByHeader(new InvoiceHeader { SupplierVatNumber = "nl 123456789 b01" })!.Id);
        Assert.NotNull(again.FindBestInvoicePattern(profile, detectedAgain));
        // The saved pattern is applied to the second invoice and its items are read with it, so
        // the match carries both the supplier and the new rows.
        var match = again.FindPatternByReadQuality(second, detectedAgain, [], Header(), reader)!;
        Assert.Equal(profile.Id, match.Supplier.Id);
        Assert.Equal("FRESH GARLIC 10KG", match.Items[0].Description);
        Assert.Null(again.FindByHeader(new InvoiceHeader { SupplierName = "Other Foods Ltd" }));
    }

    [Fact]
    public void Web_address_identifies_the_supplier_but_dates_and_amounts_do_not()
    {
        var suppliers = new SupplierProfileService(TestStorage.Create());
        suppliers.SaveOrUpdate(Header(), TestPdf.Write((50, 60, "www.spicetraders.nl"), (380, 60, "Date 12.03.2026"), (465, 320, "1.250,00")));

        Assert.NotNull(suppliers.FindBestMatch(TestPdf.Write((50, 60, "www.spicetraders.nl")), new InvoiceHeader()));
        // A shared date and amount alone do not identify the supplier, but the web address does.
        Assert.Null(suppliers.FindBestMatch(TestPdf.Write((50, 60, "Other Foods Ltd"), (380, 60, "Date 12.03.2026"), (465, 320, "1.250,00")), new InvoiceHeader()));
    }

    [Fact]
    public void Invoice_number_learned_on_one_invoice_is_read_on_another()
    {
        var suppliers = new SupplierProfileService(TestStorage.Create());
        var first = TestPdf.EnglishInvoice();
        var profile = suppliers.SaveOrUpdate(Header(), first)!;

        Assert.True(suppliers.LearnInvoiceNumber(profile, first, "INV-2026-0042"));
        // Learning succeeds only when the given number appears on the invoice.
        Assert.False(suppliers.LearnInvoiceNumber(profile, first, "NOT-THERE-999"));
        // The learned position reads the new number from another invoice rather than the passed
        // guess.
        Assert.Equal("INV-2026-0107", suppliers.ReadLearnedInvoiceNumber(profile, TestPdf.EnglishInvoice("INV-2026-0107"), "guess"));
    }
}
