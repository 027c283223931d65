/*
 * Checks InvoiceNumberParser, which detects and parses dot- or comma-decimal numbers, and
 * InvoiceWeightInference.
 */
using IntrastatInvoiceAssistant.Services;

namespace IntrastatInvoiceAssistant.Tests;

public class InvoiceParsingTests
{
    [Fact]
    public void Dot_and_comma_formats_are_detected_and_parsed()
    {
        Assert.Equal(NumberFormatModes.DotDecimal, InvoiceNumberParser.Detect(["Rice 10 2.50 25.00", "Total 1,234.50"]));
        Assert.Equal(NumberFormatModes.CommaDecimal, InvoiceNumberParser.Detect(["Rijst 10 2,50 25,00", "Totaal 1.234,50"]));
        Assert.Equal(1234.5m, InvoiceNumberParser.ParseField("1.234,50", NumberFormatModes.CommaDecimal, "Money"));
        Assert.Equal(1234.5m, InvoiceNumberParser.ParseField("1,234.50", NumberFormatModes.DotDecimal, "Money"));
        // Under comma decimals, 1,250 is 1.25 as a weight but 1250 as money, so the field kind
        // decides whether three trailing digits form a thousands group.
        Assert.Equal(1.25m, InvoiceNumberParser.ParseField("1,250", NumberFormatModes.CommaDecimal, "Weight"));
        Assert.Equal(1250m, InvoiceNumberParser.ParseField("1,250", NumberFormatModes.CommaDecimal, "Money"));
        // User entries read either separator as the decimal point.
        Assert.Equal(1.25m, InvoiceNumberParser.ParseUserEntry("1,250"));
        Assert.Equal(1.125m, InvoiceNumberParser.ParseUserEntry("1.125"));
    }

    [Fact]
    public void Net_mass_is_inferred_from_a_described_pack()
    {
        Assert.Equal(25m, InvoiceWeightInference.InferNetMassKg("ONIONS 25KG BAG", 1));
        // A pack marked GROSS gives no net mass.
        Assert.Equal(0m, InvoiceWeightInference.InferNetMassKg("ONIONS 25KG GROSS", 1));
    }
}
