using IntrastatInvoiceAssistant.Models;

namespace IntrastatInvoiceAssistant.Services;

/// <summary>
/// Local statistical-value calculator for Intrastat declarations.
///
/// This is a deterministic, offline estimate based on the invoice goods value plus
/// either the separate transport/insurance amount or a user-defined percentage uplift,
/// depending on the selected method.
/// </summary>
public static class StatisticalValueService
{
    /// <summary>
    /// Net mass is rounded to whole units, and any positive mass below one unit becomes 1 so it
    /// never rounds down to zero. Zero or negative input gives 0.
    /// </summary>
    public static decimal RoundNetMassForNso(decimal netMass)
    {
        if (netMass <= 0m)
        {
            return 0m;
        }

        return Math.Max(1m, Math.Round(netMass, 0, MidpointRounding.AwayFromZero));
    }

    public static decimal RoundStatisticalValueForNso(decimal statisticalValue, decimal netMass)
    {
        // NSO does not accept negative numeric values.
        decimal rounded = Math.Max(0m, Math.Round(statisticalValue, 0, MidpointRounding.AwayFromZero));
        decimal safeNetMass = RoundNetMassForNso(netMass);
        // If the rounded value equals the rounded net mass, it is bumped by one so the two figures
        // always differ. For example, a value of 12.4 with a mass of 11.6 both round to 12, so the
        // value becomes 13.
        if (rounded > 0m && rounded == safeNetMass)
        {
            rounded += 1m;
        }
        return rounded;
    }

    public static StatisticalValueBreakdown CalculateBreakdown(
        InvoiceHeader header,
        AppSettings settings,
        decimal invoiceValue,
        decimal totalGoodsValue)
    {
        // Negative inputs are clamped to zero, so a credit line yields a breakdown of 0 instead of
        // a negative value.
        invoiceValue = Math.Max(0m, invoiceValue);
        totalGoodsValue = Math.Max(0m, totalGoodsValue);
        decimal addition = CalculateAddition(header, settings, invoiceValue, totalGoodsValue);
        // The addition is already rounded to cents. Only the sum is rounded to whole units here,
        // so the breakdown keeps the unrounded addition.
        decimal statistical = Math.Round(invoiceValue + addition, 0, MidpointRounding.AwayFromZero);
        return new StatisticalValueBreakdown(invoiceValue, addition, statistical);
    }

    // Backward-compatible overload.
    public static StatisticalValueBreakdown CalculateBreakdown(
        InvoiceHeader header,
        decimal invoiceValue,
        decimal totalGoodsValue)
    {
        // A default AppSettings is used, so the result depends on whatever method that default
        // selects.
        return CalculateBreakdown(header, new AppSettings(), invoiceValue, totalGoodsValue);
    }

    public static decimal Calculate(
        InvoiceHeader header,
        AppSettings settings,
        decimal invoiceValue,
        decimal totalGoodsValue)
    {
        return CalculateBreakdown(header, settings, invoiceValue, totalGoodsValue).StatisticalValue;
    }

    // Backward-compatible overload.
    public static decimal Calculate(InvoiceHeader header, decimal invoiceValue, decimal totalGoodsValue)
    {
        return CalculateBreakdown(header, invoiceValue, totalGoodsValue).StatisticalValue;
    }

    public static IReadOnlyList<StatisticalValueBreakdown> CalculateBatch(
        InvoiceHeader header,
        AppSettings settings,
        IReadOnlyList<decimal> invoiceValues,
        decimal totalGoodsValue)
    {
        // An empty list returns early, before any total is compared or any residue is placed.
        if (invoiceValues.Count == 0)
        {
            return Array.Empty<StatisticalValueBreakdown>();
        }

        totalGoodsValue = Math.Max(0m, totalGoodsValue);
        var safeValues = invoiceValues.Select(x => Math.Max(0m, x)).ToList();
        var result = safeValues.Select(v => CalculateBreakdown(header, settings, v, totalGoodsValue)).ToList();

        // If the line values are close to the invoice total, allocate the full
        // invoice-level addition deliberately across lines so the line values
        // add up to the invoice-level amount.
        decimal safeSum = safeValues.Sum();
        bool hasTotal = totalGoodsValue > 0m;
        // The tolerance is the larger of 0.02 and 0.01% of the total. For a 1000.00 total that is
        // 0.10, and for a 500000.00 total it is 50.00.
        bool sumMatchesTotal = hasTotal && Math.Abs(safeSum - totalGoodsValue) <= Math.Max(0.02m, totalGoodsValue * 0.0001m);
        if (!sumMatchesTotal)
        {
            return result;
        }

        decimal targetAddition = GetTargetTotalAddition(header, settings, totalGoodsValue);
        if (targetAddition <= 0m)
        {
            return result;
        }

        decimal currentAddition = result.Sum(x => x.AllocatedFreight);
        // Per-line additions are each rounded to cents, so their sum can drift from the
        // invoice-level amount. For example, 10.00 split over three equal lines gives 3.33 each,
        // so the delta here is 0.01.
        decimal delta = Math.Round(targetAddition - currentAddition, 2, MidpointRounding.AwayFromZero);
        if (delta == 0m)
        {
            return result;
        }

        // Put rounding residues on the last positive invoice line.
        int target = LastPositiveIndex(safeValues);
        // If every line is zero, there is no target and the residue is dropped.
        if (target >= 0)
        {
            var row = result[target];
            // The adjusted addition is clamped at zero, so a large negative delta can leave the
            // lines summing above the target.
            decimal adjustedAddition = Math.Max(0m, row.AllocatedFreight + delta);
            result[target] = row with
            {
                AllocatedFreight = adjustedAddition,
                StatisticalValue = Math.Round(row.InvoiceValue + adjustedAddition, 0, MidpointRounding.AwayFromZero)
            };
        }

        return result;
    }

    public static string GetMethodExplanation(AppSettings settings)
    {
        return settings.StatisticalValueMethod switch
        {
            "Invoice value only" =>
                "Statistical value = invoice value. Use this only when the value already represents the Maltese border value or no additional incidental costs apply.",
            "Custom percentage uplift" =>
                $"Statistical value = invoice value × (1 + {Math.Max(0m, settings.StatisticalValueUpliftPercent):0.###}% / 100). This is a user-defined coefficient, not a universal NSO formula.",
            _ =>
                "NSO-guided arrivals method: invoice goods value + applicable separate transport/insurance up to the Maltese border. If one lump transport amount covers the invoice, the app allocates it proportionally by each item's invoice value."
        };
    }

    /// <summary>
    /// Zero or negative totals give no addition under any method. For example, a 4% uplift on
    /// 1234.56 gives 49.38.
    /// </summary>
    public static decimal GetTargetTotalAddition(InvoiceHeader header, AppSettings settings, decimal totalGoodsValue)
    {
        totalGoodsValue = Math.Max(0m, totalGoodsValue);
        if (totalGoodsValue <= 0m)
        {
            return 0m;
        }

        return settings.StatisticalValueMethod switch
        {
            "Invoice value only" => 0m,
            "Custom percentage uplift" => Math.Round(totalGoodsValue * Math.Max(0m, settings.StatisticalValueUpliftPercent) / 100m, 2, MidpointRounding.AwayFromZero),
            _ => UsesSeparateTransport(header) ? Math.Round(Math.Max(0m, header.FreightOrInsurance), 2, MidpointRounding.AwayFromZero) : 0m
        };
    }

    private static decimal CalculateAddition(
        InvoiceHeader header,
        AppSettings settings,
        decimal invoiceValue,
        decimal totalGoodsValue)
    {
        // Zero-value lines never receive a share of freight or uplift.
        if (invoiceValue <= 0m)
        {
            return 0m;
        }

        if (settings.StatisticalValueMethod == "Invoice value only")
        {
            return 0m;
        }

        if (settings.StatisticalValueMethod == "Custom percentage uplift")
        {
            return Math.Round(invoiceValue * Math.Max(0m, settings.StatisticalValueUpliftPercent) / 100m, 2, MidpointRounding.AwayFromZero);
        }

        // Separate transport or insurance is properly added to the statistical value.
        // We do not invent dispatcher markups, profit margins, handling fees, or
        // risk premiums. If no separate transport amount is present, the goods value
        // is the only defensible value available from the invoice.
        if (!UsesSeparateTransport(header) || header.FreightOrInsurance <= 0m || totalGoodsValue <= 0m)
        {
            return 0m;
        }

        // Apportion the declared transport/insurance amount by item value.
        decimal proportion = invoiceValue / totalGoodsValue;
        return Math.Round(header.FreightOrInsurance * proportion, 2, MidpointRounding.AwayFromZero);
    }

    private static bool UsesSeparateTransport(InvoiceHeader header)
    {
        // Only these two exact mode strings count as separate transport. Any other text, including
        // a different spelling, falls back to adding nothing.
        return header.FreightMode is "Separate freight detected on invoice" or "Freight entered manually";
    }

    private static int LastPositiveIndex(IReadOnlyList<decimal> values)
    {
        for (int i = values.Count - 1; i >= 0; i--)
        {
            if (values[i] > 0m)
            {
                return i;
            }
        }
        return -1;
    }
}
