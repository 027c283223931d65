/*
 * Holds an invoice value, its allocated freight, and a statistical value.
 */
namespace IntrastatInvoiceAssistant.Services;

public sealed record StatisticalValueBreakdown(
    decimal InvoiceValue,
    decimal AllocatedFreight,
    decimal StatisticalValue);
