/*
 * Groups a supplier profile, its matched invoice pattern and layout, the item candidates read with
 * them, and a quality score.
 */
using System.Text.Json;
using System.Xml.Serialization;
using IntrastatInvoiceAssistant.Models;

namespace IntrastatInvoiceAssistant.Services;

/// <summary>
/// Record equality compares the Items list by reference, so two matches holding equal items in
/// separate lists are not equal.
/// </summary>
public sealed record SupplierPatternReadMatch(
    SupplierProfile Supplier,
    SupplierInvoicePattern Pattern,
    InvoiceLayoutProfile Layout,
    List<InvoiceItemCandidate> Items,
    double Quality);
