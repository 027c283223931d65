/*
 * Tests CnCatalogService on fresh storage per test. The tests cover importing user CN files from
 * xlsx, csv and json, finding codes by words and by code, and keeping learned supplier-item codes
 * across service instances. They also check that remapping and forgetting those codes works and
 * that old learned mappings expire. TestStorage gives each test its own store and files, so no
 * test sees another's catalogue.
 */
using ClosedXML.Excel;
using IntrastatInvoiceAssistant.Models;
using IntrastatInvoiceAssistant.Services;

namespace IntrastatInvoiceAssistant.Tests;

public class CnCatalogServiceTests
{
    /// <summary>
    /// Only the four eight-digit rows count as imported. The two-, four- and six-digit rows are
    /// headings that the leaf descriptions take up.
    /// </summary>
    private static (AppStorage Storage, CnCatalogService Cn) CatalogueFromXlsx()
    {
        var storage = TestStorage.Create();
        var cn = new CnCatalogService(storage, new AppSettings());
        var path = TestStorage.TempFile(".xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.Worksheets.Add("CN");
            ws.Cell(1, 1).Value = "CN code";
            ws.Cell(1, 2).Value = "Description";
            string[][] rows =
            [
                ["09", "Coffee, tea, maté and spices"],
                ["0910", "Ginger, saffron, turmeric (curcuma), thyme, bay leaves, curry and other spices"],
                ["091011", "Ginger"],
                ["09101100", "Neither crushed nor ground"],
                ["09101200", "Crushed or ground"],
                ["09103000", "Turmeric (curcuma)"],
                ["07", "Edible vegetables"],
                ["07031019", "Onions, fresh or chilled, other"],
            ];
            for (var i = 0; i < rows.Length; i++)
            {
                ws.Cell(i + 2, 1).Value = rows[i][0];
                ws.Cell(i + 2, 2).Value = rows[i][1];
            }
            wb.SaveAs(path);
        }
        Assert.Equal(4, cn.ImportUserCnFile(path));
        return (storage, cn);
    }

    [Fact]
    public void Xlsx_leaves_carry_their_headings_and_are_found_by_words_and_code()
    {
        var (_, cn) = CatalogueFromXlsx();

        // A spaced code prefix works, and Single fails if 09101200 or any other code also matches
        // "0910 11".
        var leaf = cn.Search("0910 11", 5).Single();
        Assert.Equal("09101100", leaf.Code);
        // The description runs from the chapter heading down to the leaf, with levels joined by ›.
        Assert.Contains("Ginger › Neither crushed nor ground", leaf.Description);
        Assert.StartsWith("Coffee, tea", leaf.Description);
        Assert.Equal("09101100", cn.Search("fresh ginger root", 5)[0].Code);
        // No mapping is learned for this supplier, so the onion code comes from the words of the
        // description.
        Assert.Equal("07031019", cn.Suggest("Spice Traders", "RED ONIONS 10KG")!.Code);
    }

    [Fact]
    public void Csv_and_json_catalogues_import()
    {
        var storage = TestStorage.Create();
        var cn = new CnCatalogService(storage, new AppSettings());
        var csv = TestStorage.TempFile(".csv");
        // Only the eight-digit row imports. The header, the line without a separator and the
        // six-digit code are skipped.
        File.WriteAllLines(csv, ["code;description", "07031019;Onions, fresh or chilled", "bad line", "0910 11;too short"]);
        var json = TestStorage.TempFile(".json");
        File.WriteAllText(json, """{"data":[{"CN code":"0709 99 90","Description":"Other vegetables, fresh or chilled"},{"CN code":"12","Description":"x"}]}""");

        Assert.Equal(1, cn.ImportUserCnFile(csv));
        Assert.Equal(1, cn.ImportUserCnFile(json));
        Assert.True(cn.ContainsCode("07099990"));
        // After the json import, the csv's onion code is gone, so each import replaces the
        // catalogue.
        Assert.False(cn.ContainsCode("07031019"));
    }

    [Fact]
    public void Remembered_code_survives_a_new_service_then_remap_and_forget()
    {
        var (storage, cn) = CatalogueFromXlsx();
        cn.Remember("NL123456789B01", "CHINA GINGER 13KG", "09101100");

        // A new service on the same storage still knows the remembered code.
        var again = new CnCatalogService(storage, new AppSettings());
        var suggestion = again.Suggest("NL123456789B01", "CHINA GINGER 13KG")!;
        // An exact supplier and description match scores 100.
        Assert.Equal(("09101100", 100d), (suggestion.Code, suggestion.Score));
        Assert.Equal("09101100", again.Suggest("NL123456789B01", "GINGER FRESH")!.Code);

        // Remap replaces the locked code, and Forget reports success and removes the mapping.
        again.Remap("NL123456789B01", "CHINA GINGER 13KG", "09101200");
        Assert.Equal("09101200", again.GetExactLockedMapping("NL123456789B01", "CHINA GINGER 13KG")!.Code);
        Assert.True(again.Forget("NL123456789B01", "CHINA GINGER 13KG"));
        Assert.Null(again.GetExactLockedMapping("NL123456789B01", "CHINA GINGER 13KG"));
    }

    [Fact]
    public void Retention_removes_an_unused_mapping()
    {
        var storage = TestStorage.Create();
        _ = new CnCatalogService(storage, new AppSettings());
        storage.SaveLearnedMappings([new LearnedCnMapping { SupplierKey = "S", ItemKey = "OLD ITEM", Code = "07031019", UpdatedAt = DateTime.Now.AddDays(-200), CreatedAt = DateTime.Now.AddDays(-300) }]);

        // The mapping was last updated 200 days ago. Retention 0 keeps it, and retention 90
        // removes it while the service is constructed.
        Assert.Equal(1, new CnCatalogService(storage, new AppSettings { CnMappingRetentionDays = 0 }).SavedMappingCount);
        Assert.Equal(0, new CnCatalogService(storage, new AppSettings { CnMappingRetentionDays = 90 }).SavedMappingCount);
    }
}
