using IntrastatInvoiceAssistant.Models;

namespace IntrastatInvoiceAssistant.Services;

/// <summary>
/// Learned non-product rows per supplier, kept with AppStorage's ignored_line_rules. A rule whose
/// PatternKey starts with <see cref="ZeroValuePrefix"/> is the zero-value kind: it removes a row only
/// while the row's value is 0. Thread-safe, as the upload applies the rules on a background thread.
/// </summary>
public sealed class IgnoredLineService
{
    public const string ZeroValuePrefix = "ZERO:";

    private readonly AppStorage _storage;
    private readonly object _gate = new();
    private List<IgnoredLineRule> _rules;

    public IgnoredLineService(AppStorage storage)
    {
        _storage = storage;
        _rules = storage.LoadIgnoredLineRules();
    }

    public void Reload()
    {
        var rules = _storage.LoadIgnoredLineRules();
        lock (_gate) _rules = rules;
    }

    public void Remember(InvoiceHeader header, InvoiceItemCandidate item, bool alwaysIgnore = false)
    {
        var supplierKey = SupplierKey(header);
        var patternKey = PatternKey(item);
        if (supplierKey.Length == 0 || patternKey.Length == 0) return;
        if (alwaysIgnore) patternKey = ZeroValuePrefix + patternKey;
        lock (_gate)
        {
            _rules.RemoveAll(x => x.SupplierKey == supplierKey && x.PatternKey == patternKey);
            _rules.Add(new IgnoredLineRule { SupplierKey = supplierKey, PatternKey = patternKey, ExampleText = item.Description, UpdatedAt = DateTime.Now });
            _storage.SaveIgnoredLineRules(_rules.ToList());
        }
    }

    public bool HasZeroValueRule(InvoiceHeader header, InvoiceItemCandidate item) =>
        HasRule(SupplierKey(header), ZeroValuePrefix + PatternKey(item));

    /// <summary>
    /// Removes the rows this supplier's rules match and the rows that are no product at all
    /// (headers, totals, notes, transport), with their ids in the other lists. Returns the count.
    /// </summary>
    public int Apply(InvoiceSession session)
    {
        var supplierKey = SupplierKey(session.Header);
        var removed = session.Candidates.Where(item =>
        {
            var key = PatternKey(item);
            return IsNonProduct(item)
                || (supplierKey.Length > 0 && key.Length > 0 &&
                    (HasRule(supplierKey, key) || (item.InvoiceValue == 0 && HasRule(supplierKey, ZeroValuePrefix + key))));
        }).Select(x => x.Id).ToHashSet();
        if (removed.Count == 0) return 0;

        session.Candidates.RemoveAll(x => removed.Contains(x.Id));
        session.RecordedLines.RemoveAll(x => removed.Contains(x.SourceCandidateId));
        session.PendingCandidateIds.RemoveAll(removed.Contains);
        session.SkippedCandidateIds.RemoveAll(removed.Contains);
        session.CurrentCandidateIndex = Math.Min(session.CurrentCandidateIndex, session.Candidates.Count);
        return removed.Count;
    }

    private bool HasRule(string supplierKey, string patternKey)
    {
        lock (_gate) return _rules.Any(x => x.SupplierKey == supplierKey && x.PatternKey == patternKey);
    }

    private static bool IsNonProduct(InvoiceItemCandidate item)
    {
        var text = item.Description;
        if (InvoiceTextRules.IsTransport(text)) return true;
        // A row with a value or quantity is kept even when its text is poor or names a total, so
        // no product is lost.
        if (item.InvoiceValue != 0 || item.Quantity != 0) return false;
        return InvoiceTextRules.IsHardBoundary(text) || !InvoiceTextRules.IsUsefulProductDescription(text);
    }

    /// <summary>The supplier's VAT number, else its name, as the storage normalises keys.</summary>
    private static string SupplierKey(InvoiceHeader header)
    {
        var identity = string.IsNullOrWhiteSpace(header.SupplierVatNumber) ? header.SupplierName : header.SupplierVatNumber;
        return string.Join(" ", GroceryProductInterpreter.Tokenize(identity)).ToUpperInvariant();
    }

    private static string PatternKey(InvoiceItemCandidate item) =>
        InvoiceTextRules.NormalizeProductKey(string.IsNullOrWhiteSpace(item.Description) ? item.RawText : item.Description);
}
