/*
 * Checks GroceryProductInterpreter, which turns one invoice description and a quantity into
 * commodity, condition, physical form, pack and estimated net mass. Also checks how
 * CnCatalogService.Search and ProductClassificationGuard use that result. The second argument of
 * Interpret multiplies the pack weight, so 0 gives no mass estimate.
 */
using IntrastatInvoiceAssistant.Models;
using IntrastatInvoiceAssistant.Services;

namespace IntrastatInvoiceAssistant.Tests;

public class GroceryProductInterpreterTests
{
    [Fact]
    public void Fresh_vegetable_is_one_concept_in_different_wordings()
    {
        var china = GroceryProductInterpreter.Interpret("CHINA GINGER", 1);
        var fresh = GroceryProductInterpreter.Interpret("GINGER FRESH 13KG", 2);

        Assert.Equal("ginger", china.Commodity);
        Assert.Equal("Fresh/chilled", china.Condition);
        Assert.True(china.ConditionInferred);
        Assert.False(fresh.ConditionInferred);
        // Both wordings must give the same ConceptKey so they count as one product. Fresh is
        // inferred only where no condition word appears.
        Assert.Equal(china.ConceptKey, fresh.ConceptKey);
        // 13 kg per unit times quantity 2 gives 26 kg.
        Assert.Equal(26m, fresh.EstimatedNetMassKg);
        // Feeding UnderstoodAs back in keeps the same key, so the readable wording is stable.
        Assert.Equal(china.ConceptKey, GroceryProductInterpreter.Interpret(china.UnderstoodAs, 0).ConceptKey);
    }

    [Fact]
    public void Ground_spice_and_frozen_item_carry_the_guard_labels()
    {
        var turmeric = GroceryProductInterpreter.Interpret("HALDI TURMERIC POWDER 100G", 0);
        var prawns = GroceryProductInterpreter.Interpret("FROZEN PRAWNS 1KG", 0);

        Assert.Equal(("turmeric", "Ground/powder", ""), (turmeric.Commodity, turmeric.PhysicalForm, turmeric.Condition));
        // The powder form adds "ground" to SearchText although the description never says it.
        Assert.Contains("ground", turmeric.SearchText);
        Assert.Equal(("prawns shrimp", "Frozen"), (prawns.Commodity, prawns.Condition));
        Assert.False(prawns.ConditionInferred);
    }

    [Fact]
    public void Pack_weight_times_quantity()
    {
        var rice = GroceryProductInterpreter.Interpret("BASMATI RICE 12 X 500G", 3);

        Assert.Equal("basmati rice", rice.Commodity);
        // 12 packs of 500 g make 6 kg per unit; times quantity 3 that is 18 kg, while quantity 0
        // gives 0.
        Assert.Equal(18.000m, rice.EstimatedNetMassKg);
        Assert.Equal("12 × 500 g", rice.PackSummary);
        Assert.Equal(0m, GroceryProductInterpreter.Interpret("BASMATI RICE 12 X 500G", 0).EstimatedNetMassKg);
    }

    [Fact]
    public void Misspelt_word_is_matched_by_edit_distance()
    {
        var result = GroceryProductInterpreter.Interpret("TURMERIK POWDER", 0);

        Assert.Equal("turmeric", result.Commodity);
        Assert.True(result.UsedFuzzyMatch);
        // A word found only by edit distance sets UsedFuzzyMatch, and CURRY PASTE is not an exact
        // commodity.
        Assert.False(GroceryProductInterpreter.Interpret("CURRY PASTE", 0).ExactCommodityRecognized);
    }

    [Fact]
    public void Powder_is_not_fresh_and_a_misspelt_commodity_is_not_demanded_of_the_cn_code()
    {
        var cn = new CnCatalogService(TestStorage.Create(), new AppSettings());
        var csv = TestStorage.TempFile(".csv");
        // The user CN file is semicolon separated with a header line. It offers fresh garlic,
        // dried garlic powder and fresh bitter gourd codes.
        File.WriteAllLines(csv, ["code;description", "07032000;Garlic, fresh or chilled",
            "07129090;Dried vegetables, whole, cut, sliced, broken or in powder: garlic", "07099990;Other vegetables, fresh or chilled: bitter gourd"]);
        cn.ImportUserCnFile(csv);

        var garlic = GroceryProductInterpreter.Interpret("GARLIC POWDER 12 X 100G", 1);
        var gourd = GroceryProductInterpreter.Interpret("BITTER GOURD 5KG", 1);

        Assert.Equal(("", "Ground/powder", false), (garlic.Condition, garlic.PhysicalForm, garlic.ConditionInferred));
        // With the interpretation passed in, the powder description ranks the dried-powder code
        // first, ahead of fresh garlic.
        Assert.Equal("07129090", cn.Search("GARLIC POWDER 12 X 100G", 5, garlic)[0].Code);
        Assert.Equal((false, true), (gourd.ExactCommodityRecognized, gourd.UsedFuzzyMatch));
        // Because the gourd commodity is not exact, the guard does not insist on its family word
        // and allows this line.
        Assert.True(ProductClassificationGuard.Evaluate(gourd, "Other vegetables, fresh or chilled: bitter gourd").Allowed);
    }

    [Fact]
    public void Unknown_and_blank_text()
    {
        var unknown = GroceryProductInterpreter.Interpret("ZXQ WIDGET ASSEMBLY", 2);

        Assert.Equal("No clear product meaning detected", unknown.UnderstoodAs);
        Assert.Equal("", unknown.ConceptKey);
        // Unrecognised text gets a fixed explanatory wording and an empty key; blank text gives
        // empty wording.
        Assert.Equal("", GroceryProductInterpreter.Interpret("  ", 1).UnderstoodAs);
    }

    [Fact]
    public void Tokens_and_stable_wording()
    {
        Assert.Equal(["Rice", "5KG", "bag"], GroceryProductInterpreter.Tokenize("Rice, 5KG/bag"));
        // The leading line number, pack size, numeric code, unit word and price are dropped,
        // leaving only the product words.
        Assert.Equal("TILDA BASMATI RICE", GroceryProductInterpreter.StableProductWording("4 TILDA BASMATI RICE 12 X 500G 1234567 CTN 10,50"));
    }
}
