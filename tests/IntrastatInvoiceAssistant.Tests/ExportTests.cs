/*
 * Exercises export: XmlExportService writes NSO declarations from a session and settings built by
 * TestStorage, and refuses to save when validation or a cached schema check fails.
 * NsoExcelExportService reuses it to build a workbook. Each test writes to a fresh temporary path,
 * so a file that is still absent after a throw shows the checks ran before saving.
 */
using System.Xml.Linq;
using ClosedXML.Excel;
using IntrastatInvoiceAssistant.Models;
using IntrastatInvoiceAssistant.Services;

namespace IntrastatInvoiceAssistant.Tests;

public class ExportTests
{
    [Fact]
    public void Xml_rows_follow_the_nso_field_order_and_rounding()
    {
        var xml = new XmlExportService(TestStorage.Create());
        var path = TestStorage.TempFile(".xml");

        xml.Export(path, TestStorage.ReadySession(), TestStorage.CompleteSettings());

        var decls = XDocument.Load(path).Root!.Elements("DECL").ToList();
        Assert.Equal(2, decls.Count);
        var first = decls[0];
        var names = first.Elements().Select(x => x.Name.LocalName).ToList();
        // Filtering ExportFieldOrder down to the names actually present, then comparing with those
        // names, proves two things: elements keep the export order, and empty fields such as
        // AGENT_VAT_NO are simply left out.
        Assert.Equal(XmlExportService.ExportFieldOrder.Where(names.Contains), names);
        Assert.DoesNotContain("AGENT_VAT_NO", names);
        // Period is written as the month, then the four-digit year, with no separator.
        Assert.Equal("082026", first.Element("Period")!.Value);
        Assert.Equal("12345678", first.Element("TRADE_VAT_NO")!.Value);
        Assert.Equal("123456789B01", first.Element("Suppliers_VAT_No")!.Value);
        Assert.Equal("HAMRUN", first.Element("Locality")!.Value);
        Assert.Equal(("09101100", "121", "100", "10"), (first.Element("HS_Code")!.Value, first.Element("STAT_VALUE")!.Value, first.Element("NET_MASS")!.Value, first.Element("QUANTITY")!.Value));
        // The second declaration has invoice value 40 and statistical value 41, and it has no
        // QUANTITY element at all.
        Assert.Equal(("40", "41", "40"), (decls[1].Element("INVOICE_VALUE")!.Value, decls[1].Element("STAT_VALUE")!.Value, decls[1].Element("NET_MASS")!.Value));
        Assert.Null(decls[1].Element("QUANTITY"));
    }

    [Fact]
    public void Validation_errors_are_listed_together_and_nothing_is_written()
    {
        var xml = new XmlExportService(TestStorage.Create());
        var session = TestStorage.ReadySession();
        session.Header.FreightMode = "Transport treatment needs review";
        // A 4-digit CN code breaks the 8-digit rule. With the empty AppSettings and the
        // unconfirmed freight mode, this gives three separate problems, all expected in one
        // exception message.
        session.RecordedLines[0].CnCode = "0910";
        var path = TestStorage.TempFile(".xml");

        var error = Assert.Throws<InvalidOperationException>(() => xml.Export(path, session, new AppSettings()));

        Assert.Contains("Signatory is missing in Settings.", error.Message);
        Assert.Contains("Transport/freight treatment still needs confirmation.", error.Message);
        Assert.Contains("Line 2: CN code must be 8 digits.", error.Message);
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void Cached_schema_is_checked_before_saving()
    {
        var storage = TestStorage.Create();
        // The cached schema allows only a Period element inside DECL, so the full declaration
        // cannot pass and the export must fail before the file is created.
        File.WriteAllText(storage.OfficialXmlSchemaPath, """
            <xs:schema xmlns:xs="http://www.w3.org/2001/XMLSchema">
              <xs:element name="SUPP_DECL"><xs:complexType><xs:sequence>
                <xs:element name="DECL" maxOccurs="unbounded"><xs:complexType><xs:sequence>
                  <xs:element name="Period" type="xs:string"/>
                </xs:sequence></xs:complexType></xs:element>
              </xs:sequence></xs:complexType></xs:element>
            </xs:schema>
            """);
        var xml = new XmlExportService(storage);
        var path = TestStorage.TempFile(".xml");

        var error = Assert.Throws<InvalidOperationException>(() => xml.Export(path, TestStorage.ReadySession(), TestStorage.CompleteSettings()));

        Assert.Contains("does not match the current official Malta NSO XML schema", error.Message);
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void Excel_has_the_upload_and_review_sheets()
    {
        var excel = new NsoExcelExportService(new XmlExportService(TestStorage.Create()));
        var path = TestStorage.TempFile(".xlsx");

        excel.Export(path, TestStorage.ReadySession(), TestStorage.CompleteSettings());

        using var wb = new XLWorkbook(path);
        var upload = wb.Worksheet("NSO Upload");
        Assert.Equal("Period", upload.Cell(1, 1).GetString());
        // ClosedXML columns start at 1, so the HS_Code column is its index in ExportFieldOrder
        // plus one. Row 1 holds the field names and data starts in row 2.
        Assert.Equal("09101100", upload.Cell(2, XmlExportService.ExportFieldOrder.ToList().IndexOf("HS_Code") + 1).GetString());
        var review = wb.Worksheet("Review");
        Assert.Equal(2, review.Cell(3, 1).GetValue<int>());
        Assert.Equal("Turmeric powder", review.Cell(3, 2).GetString());
        // Column 7 of this review row shows 41, the same statistical value as the second XML
        // declaration.
        Assert.Equal(41m, review.Cell(3, 7).GetValue<decimal>());
    }
}
