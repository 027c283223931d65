using IntrastatInvoiceAssistant.Models;

namespace IntrastatInvoiceAssistant.Services;

/// <summary>
/// Quality is a double score that is carried alongside the matched supplier, pattern, layout and
/// items.
/// </summary>
public sealed record SupplierPatternReadMatch(
    SupplierProfile Supplier,
    SupplierInvoicePattern Pattern,
    InvoiceLayoutProfile Layout,
    List<InvoiceItemCandidate> Items,
    double Quality);
