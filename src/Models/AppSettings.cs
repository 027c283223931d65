namespace IntrastatInvoiceAssistant.Models;

/// <summary>
/// Trader and signatory details copied into every exported row, plus the defaults used for new
/// invoices.
/// </summary>
public sealed class AppSettings
{
    public string BuyerName { get; set; } = "";
    public string BuyerVatCountry { get; set; } = "MT";
    public string TraderVatNumber { get; set; } = "";
    public string Email { get; set; } = "";
    public string Signatory { get; set; } = "";
    public string IdCardNumber { get; set; } = "";
    public string Telephone { get; set; } = "";
    public string Locality { get; set; } = "";
    public string AgentVatNumber { get; set; } = "";
    public string TradingLicence { get; set; } = "";
    public string TradingDocumentId { get; set; } = "";
    public string AirwayLadingBillNo { get; set; } = "";
    public string DefaultNatureOfTransaction { get; set; } = "11";
    public string DefaultModeOfTransport { get; set; } = "1";
    public string DefaultCurrency { get; set; } = "EUR";
    public string DefaultTermsOfDelivery { get; set; } = "DAP";
    public string DefaultCountryOfConsignment { get; set; } = "";
    /// <summary>
    /// This CN year is used as a plain default and is not derived from the current date.
    /// </summary>
    public int CnYear { get; set; } = 2026;
    public int CnMappingRetentionDays { get; set; } = CnMappingRetentionOptions.DefaultDays;
    public string StatisticalValueMethod { get; set; } = StatisticalValueMethods.NsoGuided;
    /// <summary>
    /// Zero unless set. It presumably matters only for the custom percentage method, which is
    /// chosen by StatisticalValueMethod.
    /// </summary>
    public decimal StatisticalValueUpliftPercent { get; set; }
    /// <summary>
    /// How far the whole-number sum of statistical values may exceed the rounded-up invoice value
    /// plus freight.
    /// </summary>
    public decimal MaxStatisticalRoundingDifference { get; set; } = 1;
}

/// <summary>
/// Controls retention for unused saved CN mappings.
/// 0 means never delete automatically.
/// </summary>
public static class CnMappingRetentionOptions
{
    public const int Never = 0;
    public const int DefaultDays = 90;

    /// <summary>
    /// Any value other than 0, 30, 60 or 90 falls back to 90, so stored or hand-edited values
    /// outside the list are never used as they are.
    /// </summary>
    public static int Normalize(int days)
    {
        return days is Never or 30 or 60 or DefaultDays ? days : DefaultDays;
    }

    public static string Describe(int days)
    {
        var normalized = Normalize(days);
        return normalized == Never
            ? "Saved mappings are kept until you delete them."
            : $"Unused mappings are removed after {normalized} days.";
    }
}
