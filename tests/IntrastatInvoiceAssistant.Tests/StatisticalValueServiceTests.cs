/*
 * Checks StatisticalValueService: freight shared out in proportion to invoice value, rounding of
 * batches to whole numbers, and NSO rounding of mass and value.
 */
using IntrastatInvoiceAssistant.Models;
using IntrastatInvoiceAssistant.Services;

namespace IntrastatInvoiceAssistant.Tests;

public class StatisticalValueServiceTests
{
    private static InvoiceHeader WithFreight(decimal freight) =>
        new() { FreightMode = "Separate freight detected on invoice", FreightOrInsurance = freight };

    [Fact]
    public void Freight_is_shared_by_invoice_value()
    {
        // Freight 50 on an item worth 300 of a 1200 invoice gives 50 × 300 / 1200 = 12.50, and
        // 312.50 rounds up to 313.
        var breakdown = StatisticalValueService.CalculateBreakdown(WithFreight(50m), new AppSettings(), 300m, 1200m);

        Assert.Equal(12.50m, breakdown.AllocatedFreight);
        Assert.Equal(313m, breakdown.StatisticalValue);
    }

    [Fact]
    public void Batch_remainder_lands_on_the_last_positive_line()
    {
        var rows = StatisticalValueService.CalculateBatch(WithFreight(10m), new AppSettings(), [100m, 100m, 100m, 0m], 300m);

        // Splitting 10 over three lines of 100 gives 3.33 each. The last positive line takes the
        // leftover cent, and the zero line gets nothing.
        Assert.Equal([3.33m, 3.33m, 3.34m, 0m], rows.Select(x => x.AllocatedFreight));
    }

    [Fact]
    public void Balanced_batch_avoids_the_net_mass_and_stays_within_the_allowed_difference()
    {
        var header = new InvoiceHeader { FreightMode = "Freight already included in item prices" };
        var strict = new AppSettings { MaxStatisticalRoundingDifference = 0 };

        var rows = StatisticalValueService.CalculateBalancedBatch(header, strict, [10.5m, 10.5m, 10.5m], [10m, 0m, 0m], 31.5m);

        // Each 10.5 would round to 11. With MaxStatisticalRoundingDifference 0, the second line
        // drops to 10, giving 32 against 31.5, while default settings give 33.
        Assert.Equal([11m, 10m, 11m], rows.Select(x => x.StatisticalValue));
        var loose = StatisticalValueService.CalculateBalancedBatch(header, new AppSettings(), [10.5m, 10.5m, 10.5m], [10m, 0m, 0m], 31.5m);
        Assert.Equal(33m, loose.Sum(x => x.StatisticalValue));
    }

    [Fact]
    public void Nso_rounding_of_net_mass_and_value()
    {
        // Positive masses round up to whole kilograms, so 0.3 becomes 1 and 2.5 becomes 3, while 0
        // stays 0.
        Assert.Equal(0m, StatisticalValueService.RoundNetMassForNso(0m));
        Assert.Equal(1m, StatisticalValueService.RoundNetMassForNso(0.3m));
        Assert.Equal(3m, StatisticalValueService.RoundNetMassForNso(2.5m));
        // A value of 5.4 with second argument 5 becomes 6, and a negative value becomes 0.
        Assert.Equal(6m, StatisticalValueService.RoundStatisticalValueForNso(5.4m, 5m));
        Assert.Equal(0m, StatisticalValueService.RoundStatisticalValueForNso(-3m, 1m));
    }
}
