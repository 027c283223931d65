/*
 * ProductClassificationGuard.Evaluate uses a GroceryProductInterpretation to decide whether a CN
 * description is allowed. Condition, exact commodity and physical form each rule out descriptions
 * that contradict them.
 */
using IntrastatInvoiceAssistant.Services;

namespace IntrastatInvoiceAssistant.Tests;

public class ProductClassificationGuardTests
{
    [Fact]
    public void Fresh_product_rejects_a_frozen_branch()
    {
        var onion = new GroceryProductInterpretation { Condition = "Fresh/chilled" };

        // Fresh/chilled rules out frozen, but a description that lists fresh among alternatives
        // passes. A Dried product passes the same fresh-or-dried line.
        Assert.False(ProductClassificationGuard.Evaluate(onion, "Onions, frozen").Allowed);
        Assert.True(ProductClassificationGuard.Evaluate(onion, "Onions and shallots, fresh or chilled").Allowed);
        Assert.True(ProductClassificationGuard.Evaluate(onion, "Onions, fresh or dried").Allowed);
        Assert.True(ProductClassificationGuard.Evaluate(new GroceryProductInterpretation { Condition = "Dried" }, "Onions, fresh or dried").Allowed);
    }

    [Fact]
    public void Exactly_recognised_commodity_needs_its_family_word()
    {
        var ginger = new GroceryProductInterpretation { Commodity = "ginger", ExactCommodityRecognized = true };

        // An exactly recognised commodity must appear in the description.
        Assert.False(ProductClassificationGuard.Evaluate(ginger, "Onions and shallots, fresh or chilled").Allowed);
        Assert.True(ProductClassificationGuard.Evaluate(ginger, "Ginger, neither crushed nor ground").Allowed);
    }

    [Fact]
    public void Ground_spice_rejects_a_whole_branch()
    {
        var pepper = new GroceryProductInterpretation { PhysicalForm = "Ground/powder" };

        // Ground/powder rules out "neither crushed nor ground".
        Assert.False(ProductClassificationGuard.Evaluate(pepper, "Pepper, neither crushed nor ground").Allowed);
        Assert.True(ProductClassificationGuard.Evaluate(pepper, "Pepper, crushed or ground").Allowed);
    }
}
