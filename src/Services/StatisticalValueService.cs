using IntrastatInvoiceAssistant.Models;

namespace IntrastatInvoiceAssistant.Services;

/// <summary>
/// Calculates the arrivals-side statistical value used for generated Intrastat lines.
/// </summary>
/// <remarks>
/// The current NSO arrivals rule is close to: Maltese border value = customs
/// invoice/value plus cost of freight and insurance up to the Maltese border, where
/// applicable. For mixed consignments with one lump transport cost, the amount is
/// allocated proportionally by item invoice value. The method remains user-editable
/// because practitioners still verify product-specific rules in the NSO Handbook.
/// </remarks>
public static class StatisticalValueService
{
    /// <summary>
    /// Non-positive mass becomes 0; any positive mass rounds half away from zero but never below 1,
    /// so 0.3 becomes 1 and 2.5 becomes 3.
    /// </summary>
    public static decimal RoundNetMassForNso(decimal netMass)
    {
        if (netMass <= 0m) return 0m;
        return Math.Max(1m, Math.Round(netMass, 0, MidpointRounding.AwayFromZero));
    }

    public static decimal RoundStatisticalValueForNso(decimal statisticalValue, decimal netMass)
    {
        // Rounds before clamping, so a negative value ends up as 0.
        var value = Math.Max(0m, Math.Round(statisticalValue, 0, MidpointRounding.AwayFromZero));
        var roundedNetMass = RoundNetMassForNso(netMass);

        // NSO Intrastat XML checks can reject a row when the integer statistical
        // value is exactly the same as the integer net mass. They suggest the
        // statistical value may need to be increased over the net mass. Keep the
        // cumulative supplier value balance in the batch path, but avoid that exact
        // equality in the actual generated row.
        if (value > 0m && value == roundedNetMass)
            return value + 1m;

        return value;
    }

    /// <summary>
    /// Calculates the statistical value and keeps the intermediate values traceable
    /// in the UI. For mixed-item freight, the lump amount is allocated by each item's
    /// invoice-value proportion so every line contains the same method and can be
    /// reviewed without hidden arithmetic.
    /// </summary>
    public static StatisticalValueBreakdown CalculateBreakdown(
        InvoiceHeader header,
        AppSettings settings,
        decimal invoiceValue,
        decimal totalGoodsValue)
    {
        // Negative inputs count as zero, so a negative line gets no freight share.
        invoiceValue = Math.Max(0m, invoiceValue);
        totalGoodsValue = Math.Max(0m, totalGoodsValue);

        var addition = CalculateAddition(header, settings, invoiceValue, totalGoodsValue);
        // Example: 100.40 + 12.35 = 112.75, which rounds to 113.
        var rounded = Math.Round(invoiceValue + addition, 0, MidpointRounding.AwayFromZero);
        return new StatisticalValueBreakdown(invoiceValue, addition, rounded);
    }

    public static StatisticalValueBreakdown CalculateBreakdown(
        InvoiceHeader header,
        decimal invoiceValue,
        decimal totalGoodsValue)
        => CalculateBreakdown(header, new AppSettings(), invoiceValue, totalGoodsValue);

    public static decimal Calculate(
        InvoiceHeader header,
        AppSettings settings,
        decimal invoiceValue,
        decimal totalGoodsValue)
        => CalculateBreakdown(header, settings, invoiceValue, totalGoodsValue).StatisticalValue;

    public static decimal Calculate(
        InvoiceHeader header,
        decimal invoiceValue,
        decimal totalGoodsValue)
        => CalculateBreakdown(header, invoiceValue, totalGoodsValue).StatisticalValue;

    /// <summary>
    /// Calculates all generated rows together. Existing callers can still show a
    /// per-line transport amount, but the final line absorbs the tiny cents caused by
    /// proportional allocation/rounding so the total statistical invoice target is
    /// exactly invoice value + separate transport/insurance.
    /// </summary>
    public static IReadOnlyList<StatisticalValueBreakdown> CalculateBatch(
        InvoiceHeader header,
        AppSettings settings,
        IReadOnlyList<decimal> invoiceValues,
        decimal totalGoodsValue)
    {
        if (invoiceValues.Count == 0) return Array.Empty<StatisticalValueBreakdown>();

        totalGoodsValue = Math.Max(0m, totalGoodsValue);
        var values = invoiceValues.Select(x => Math.Max(0m, x)).ToList();
        var breakdowns = values
            .Select(v => CalculateBreakdown(header, settings, v, totalGoodsValue))
            .ToList();

        var sumValues = values.Sum();
        // The tolerance is the larger of 0.02 and 0.01% of the total, so a 50,000 total allows
        // 5.00. Only then is the freight remainder corrected.
        var usesDocumentTotal = totalGoodsValue > 0m &&
            Math.Abs(sumValues - totalGoodsValue) <= Math.Max(0.02m, totalGoodsValue * 0.0001m);

        if (!usesDocumentTotal)
        {
            return breakdowns;
        }

        var expectedFreight = GetTargetTotalAddition(header, settings, totalGoodsValue);
        if (expectedFreight <= 0m) return breakdowns;

        var allocated = breakdowns.Sum(x => x.AllocatedFreight);
        // Per-line cent rounding leaves a remainder. For example, 10.00 freight over three equal
        // lines gives 3.33 each (9.99), so 0.01 is left over.
        var delta = Math.Round(expectedFreight - allocated, 2, MidpointRounding.AwayFromZero);
        if (delta == 0m) return breakdowns;

        // Zero-value lines received no freight, so the remainder goes to the last positive line.
        // With none, the rows stay as they are.
        var adjustmentIndex = LastPositiveIndex(values);
        if (adjustmentIndex < 0) return breakdowns;

        var adjusted = breakdowns[adjustmentIndex];
        // A negative remainder larger than this line's share would push it below zero, so it is
        // clamped.
        var adjustedFreight = Math.Max(0m, adjusted.AllocatedFreight + delta);
        breakdowns[adjustmentIndex] = adjusted with
        {
            AllocatedFreight = adjustedFreight,
            StatisticalValue = Math.Round(adjusted.InvoiceValue + adjustedFreight, 0, MidpointRounding.AwayFromZero)
        };

        return breakdowns;
    }

    /// <summary>
    /// Balances the two constraints in one place: the invoice-level statistical
    /// value target and NSO's exact integer rule. The exact per-line
    /// arithmetic is retained in each breakdown so nothing becomes opaque, then
    /// the generated integer rows are adjusted by at most one unit per affected
    /// line until their total fits within its allowed rounding tolerance.
    /// </summary>
    public static IReadOnlyList<StatisticalValueBreakdown> CalculateBalancedBatch(
        InvoiceHeader header,
        AppSettings settings,
        IReadOnlyList<decimal> invoiceValues,
        IReadOnlyList<decimal> netMasses,
        decimal totalGoodsValue)
    {
        var exact = CalculateBatch(header, settings, invoiceValues, totalGoodsValue).ToList();
        if (exact.Count == 0) return exact;

        // Rounds from the unrounded sum rather than from StatisticalValue. A missing net mass
        // counts as 0, which turns off the equality bump for that row.
        var rounded = exact.Select((x, i) =>
            RoundStatisticalValueForNso(
                x.InvoiceValue + x.AllocatedFreight,
                i < netMasses.Count ? netMasses[i] : 0m))
            .ToList();

        // Example: an exact total of 1234.10 gives a target of 1235. A negative tolerance setting
        // counts as 0.
        var targetInvoiceValue = Math.Ceiling(exact.Sum(x => x.InvoiceValue + x.AllocatedFreight));
        var maximumTotal = targetInvoiceValue + Math.Max(0m, settings.MaxStatisticalRoundingDifference);

        // Each pass lowers by one the row rounded furthest above its exact value. Rows at 0 are
        // skipped, as are rows whose decrement would equal their rounded net mass. If no row
        // qualifies, the total can stay above the maximum.
        while (rounded.Sum() > maximumTotal)
        {
            var reducibleIndex = Enumerable.Range(0, rounded.Count)
                .Where(i => rounded[i] > 0m &&
                    rounded[i] - 1m != RoundNetMassForNso(i < netMasses.Count ? netMasses[i] : 0m))
                .OrderByDescending(i => rounded[i] - (exact[i].InvoiceValue + exact[i].AllocatedFreight))
                .FirstOrDefault(-1);

            if (reducibleIndex < 0) break;
            rounded[reducibleIndex]--;
        }

        // Raises the row furthest below its exact value, skipping rows that would land on their
        // rounded net mass. The sum stops at the target, which is never above the maximum. If no
        // row qualifies, the total can stay short.
        while (rounded.Sum() < targetInvoiceValue)
        {
            var increasableIndex = Enumerable.Range(0, rounded.Count)
                .Where(i => rounded[i] + 1m != RoundNetMassForNso(i < netMasses.Count ? netMasses[i] : 0m))
                .OrderByDescending(i => exact[i].InvoiceValue + exact[i].AllocatedFreight - rounded[i])
                .FirstOrDefault(-1);

            if (increasableIndex < 0) break;
            rounded[increasableIndex]++;
        }

        // Only StatisticalValue changes; the exact invoice value and freight stay visible for
        // review.
        for (var i = 0; i < exact.Count; i++)
            exact[i] = exact[i] with { StatisticalValue = rounded[i] };

        return exact;
    }

    /// <summary>
    /// Legacy compatibility helper for callers that cannot yet pass net masses.
    /// New invoice processing should prefer <see cref="CalculateBalancedBatch"/> so
    /// NSO net-mass constraints are applied before Intrastat XML is generated.
    /// </summary>
    public static decimal GetCalculatedInvoiceTarget(InvoiceHeader header, AppSettings settings, decimal totalGoodsValue)
    {
        // Example: 1000 + 12.30 = 1012.30, which gives 1013.
        return Math.Ceiling(Math.Max(0m, totalGoodsValue) + GetTargetTotalAddition(header, settings, totalGoodsValue));
    }

    public static string GetMethodExplanation(AppSettings settings)
    {
        // Method names are compared as exact strings; any other value uses the NSO-guided method.
        if (settings.StatisticalValueMethod == "Invoice value only")
            return "Statistical value = invoice value. Use this only when the value already represents the Maltese border value or no additional incidental costs apply.";

        if (settings.StatisticalValueMethod == "Custom percentage uplift")
            return $"Statistical value = invoice value × (1 + {Math.Max(0m, settings.StatisticalValueUpliftPercent):0.###}% / 100). This is a user-defined coefficient, not a universal NSO formula.";

        return "NSO-guided arrivals method: invoice goods value + applicable separate transport/insurance up to the Maltese border. If one lump transport amount covers the invoice, the app allocates it proportionally by each item's invoice value.";
    }

    /// <summary>
    /// Invoice-level addition in cents. A zero or negative goods total returns 0.
    /// </summary>
    public static decimal GetTargetTotalAddition(InvoiceHeader header, AppSettings settings, decimal totalGoodsValue)
    {
        totalGoodsValue = Math.Max(0m, totalGoodsValue);
        if (totalGoodsValue <= 0m) return 0m;

        return settings.StatisticalValueMethod switch
        {
            "Invoice value only" => 0m,
            "Custom percentage uplift" => Math.Round(totalGoodsValue * Math.Max(0m, settings.StatisticalValueUpliftPercent) / 100m, 2, MidpointRounding.AwayFromZero),
            _ => UsesSeparateTransport(header)
                ? Math.Round(Math.Max(0m, header.FreightOrInsurance), 2, MidpointRounding.AwayFromZero)
                : 0m
        };
    }

    private static decimal CalculateAddition(
        InvoiceHeader header,
        AppSettings settings,
        decimal invoiceValue,
        decimal totalGoodsValue)
    {
        if (invoiceValue <= 0m) return 0m;

        if (settings.StatisticalValueMethod == "Invoice value only")
            return 0m;

        if (settings.StatisticalValueMethod == "Custom percentage uplift")
        {
            return Math.Round(
                invoiceValue * Math.Max(0m, settings.StatisticalValueUpliftPercent) / 100m,
                2,
                MidpointRounding.AwayFromZero);
        }

        // NSO recommended method: add transport configuration costs and insurance needed
        // to bring goods to the Maltese arrival point. Do not add duty, VAT or port charges.
        if (!UsesSeparateTransport(header) || header.FreightOrInsurance <= 0m || totalGoodsValue <= 0m)
            return 0m;

        // Example: a 300 line out of 1200 of goods with 50 freight gets 12.50.
        var share = invoiceValue / totalGoodsValue;
        return Math.Round(header.FreightOrInsurance * share, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Only these two exact mode strings add separate freight.
    /// </summary>
    private static bool UsesSeparateTransport(InvoiceHeader header)
        => header.FreightMode is "Separate freight detected on invoice" or "Freight entered manually";

    private static int LastPositiveIndex(IReadOnlyList<decimal> values)
    {
        for (var i = values.Count - 1; i >= 0; i--)
        {
            if (values[i] > 0m) return i;
        }

        return -1;
    }
}
