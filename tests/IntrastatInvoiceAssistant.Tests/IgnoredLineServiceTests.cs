/*
 * Checks IgnoredLineService, which removes invoice rows that match supplier-specific rules kept in
 * storage, plus totals and note rows that need no rule. Apply returns how many rows it removed.
 * Each removed candidate goes from Candidates, from PendingCandidateIds and from the RecordedLines
 * that point at it.
 */
using IntrastatInvoiceAssistant.Models;
using IntrastatInvoiceAssistant.Services;

namespace IntrastatInvoiceAssistant.Tests;

public class IgnoredLineServiceTests
{
    private static InvoiceHeader Supplier(string vat) => new() { SupplierName = "Spice Traders BV", SupplierVatNumber = vat };

    /// <summary>
    /// Every candidate is made pending and gets a recorded line linked by SourceCandidateId, so one
    /// removal can be checked in all three lists.
    /// </summary>
    private static InvoiceSession Session(string vat, params InvoiceItemCandidate[] rows)
    {
        var session = new InvoiceSession { Header = Supplier(vat), Candidates = rows.ToList() };
        session.PendingCandidateIds.AddRange(rows.Select(x => x.Id));
        session.RecordedLines.AddRange(rows.Select(x => new IntrastatLine { SourceCandidateId = x.Id }));
        return session;
    }

    [Fact]
    public void Remembered_row_is_removed_for_the_same_supplier_only_and_survives_a_new_service()
    {
        var storage = TestStorage.Create();
        new IgnoredLineService(storage).Remember(Supplier("NL123456789B01"), new InvoiceItemCandidate { Description = "Pallet deposit EUR-pallet" });

        var service = new IgnoredLineService(storage);
        // The lower-case VAT number and the upper-case, hyphen-free description still match the
        // remembered rule.
        var same = Session("nl123456789b01", new InvoiceItemCandidate { Description = "PALLET DEPOSIT EUR PALLET", InvoiceValue = 8 }, new InvoiceItemCandidate { Description = "CHINA GINGER", InvoiceValue = 50 });
        var other = Session("DE999999999", new InvoiceItemCandidate { Description = "Pallet deposit EUR-pallet", InvoiceValue = 8 });

        Assert.Equal(1, service.Apply(same));
        Assert.Equal("CHINA GINGER", Assert.Single(same.Candidates).Description);
        Assert.Single(same.RecordedLines);
        Assert.Single(same.PendingCandidateIds);
        // The same description under a different VAT number stays, because rules are keyed by
        // supplier.
        Assert.Equal(0, service.Apply(other));
    }

    [Fact]
    public void Zero_value_rule_removes_the_row_only_at_zero()
    {
        var service = new IgnoredLineService(TestStorage.Create());
        var header = Supplier("NL123456789B01");
        // alwaysIgnore creates a zero-value rule: a row is removed only while its InvoiceValue is
        // 0, and a priced row with the same description is kept.
        service.Remember(header, new InvoiceItemCandidate { Description = "Free sample chilli sauce" }, alwaysIgnore: true);

        var atZero = Session("NL123456789B01", new InvoiceItemCandidate { Description = "Free sample chilli sauce", Quantity = 1 });
        var priced = new InvoiceItemCandidate { Description = "Free sample chilli sauce", Quantity = 1, InvoiceValue = 12.50m };

        Assert.Equal(1, service.Apply(atZero));
        Assert.Equal(0, service.Apply(Session("NL123456789B01", priced)));
        Assert.True(service.HasZeroValueRule(header, priced));
        Assert.False(service.HasZeroValueRule(header, new InvoiceItemCandidate { Description = "Chilli sauce" }));
    }

    [Fact]
    public void Totals_and_notes_are_dropped_and_deleted_rules_go_after_reload()
    {
        var storage = TestStorage.Create();
        var service = new IgnoredLineService(storage);
        // Even with an empty VAT number and no rules, the total row and the dash-only row are
        // dropped while the onion row stays.
        var session = Session("", new InvoiceItemCandidate { Description = "Total carried forward" },
            new InvoiceItemCandidate { Description = "--" }, new InvoiceItemCandidate { Description = "RED ONIONS 10KG", InvoiceValue = 9 });

        Assert.Equal(2, service.Apply(session));
        Assert.Equal("RED ONIONS 10KG", Assert.Single(session.Candidates).Description);

        service.Remember(Supplier("NL1"), session.Candidates[0]);
        // The stored rules are emptied and then reloaded, so the onion rule remembered just before
        // no longer applies.
        storage.SaveIgnoredLineRules([]);
        service.Reload();
        Assert.Equal(0, service.Apply(Session("NL1", new InvoiceItemCandidate { Description = "RED ONIONS 10KG", InvoiceValue = 9 })));
    }
}
