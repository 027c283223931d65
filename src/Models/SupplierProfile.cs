/*
 * Plain data classes kept per supplier: the supplier's identity and default declaration fields,
 * its remembered item-table layouts, and where its invoice number is printed. Each object gets a
 * fresh id when created, and the two pattern classes point back to their supplier through
 * SupplierId.
 */
namespace IntrastatInvoiceAssistant.Models;

public sealed class SupplierProfile
{
    /// <summary>
    /// Guid format N gives 32 hex digits without hyphens, so a new profile never starts with an
    /// empty id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string VatCountry { get; set; } = "";
    public string VatNumber { get; set; } = "";
    public List<string> MatchTerms { get; set; } = [];
    public DateTime LastSeenUtc { get; set; }
    /// <summary>
    /// The number format is kept as mode text, with the automatic mode as the default.
    /// </summary>
    public string NumberFormatMode { get; set; } = "Auto detect";
    public string Currency { get; set; } = "EUR";
    public string TermsOfDelivery { get; set; } = "DAP";
    public string CountryOfConsignment { get; set; } = "";
    public string NatureOfTransaction { get; set; } = "11";
    public string ModeOfTransport { get; set; } = "1";
}

/// <summary>
/// A remembered item-table layout of one supplier.
/// </summary>
public sealed class SupplierInvoicePattern
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string SupplierId { get; set; } = "";
    public string Name { get; set; } = "Invoice layout";
    /// <summary>
    /// A new pattern always has a Layout object, while DetectionSignature starts as null.
    /// </summary>
    public InvoiceLayoutProfile Layout { get; set; } = new();
    /// <summary>The layout read from the table headers; null when there was none.</summary>
    public InvoiceLayoutProfile? DetectionSignature { get; set; }
    public int SuccessCount { get; set; }
    public DateTime LastUsedUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}

/// <summary>
/// Where one supplier prints its invoice number; positions of -1 mean no anchor.
/// </summary>
public sealed class SupplierInvoiceNumberPattern
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string SupplierId { get; set; } = "";
    public string AnchorText { get; set; } = "INVOICE";
    public int Page { get; set; } = 1;
    /// <summary>
    /// All four positions start at -1, so a new pattern has no anchor until they are set.
    /// </summary>
    public double AnchorLeft { get; set; } = -1;
    public double AnchorTop { get; set; } = -1;
    public double NumberLeft { get; set; } = -1;
    public double NumberTop { get; set; } = -1;
    public string NumberMask { get; set; } = "";
    public int SuccessCount { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}
