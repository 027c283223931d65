using System.IO;
using System.Xml.Linq;
using System.Xml.Schema;
using IntrastatInvoiceAssistant.Models;

namespace IntrastatInvoiceAssistant.Services;

/// <summary>
/// Builds the FLOW A arrivals declaration: one DECL element per recorded invoice line, with trader,
/// header and line values repeated on every row.
/// </summary>
public sealed class XmlExportService
{
    // NSO Online FLOW A data entry fields, in official visual order. Optional fields below
    // are omitted when empty so local schemas using blank string sub-types do not produce
    // invalid self-closing tags.
    public static readonly IReadOnlyList<string> ExportFieldOrder =
    [
        "Period", "TRADE_VAT_NO", "Email", "AGENT_VAT_NO", "TRADING_LICENCE", "TRADING_DOCUMENT_ID",
        "AIRWAY_LADING_BILL_NO", "Signatory", "ID_card_no", "Tel_No", "Decleration_Date",
        "Locality", "FLOW", "VAT_CTRY_ID", "Suppliers_VAT_No", "HS_Code", "COO", "COC",
        "MOT", "TOD", "INV_CURR", "NOT", "INVOICE_VALUE", "STAT_VALUE", "NET_MASS",
        "SUPP_QTY", "SUPP_UNIT", "QUANTITY", "TOC", "RANGE"
    ];

    /// <summary>
    /// Only these fields are dropped when blank; every other field is always written, even as an
    /// empty element, so the required structure stays complete.
    /// </summary>
    private static readonly HashSet<string> OptionalFields = new(StringComparer.Ordinal)
    {
        "AGENT_VAT_NO", "TRADING_LICENCE", "TRADING_DOCUMENT_ID", "AIRWAY_LADING_BILL_NO",
        "SUPP_QTY", "SUPP_UNIT", "QUANTITY", "TOC", "RANGE"
    };

    private readonly AppStorage _storage;

    public XmlExportService(AppStorage storage)
    {
        _storage = storage;
    }

    /// <summary>
    /// Schema validation happens only when the cached file exists; without it the XML is saved
    /// after field checks alone.
    /// </summary>
    public bool HasOfficialSchema => File.Exists(_storage.OfficialXmlSchemaPath);

    /// <summary>
    /// Order matters: field validation throws before any XML is built, and schema validation throws
    /// before the file is written, so a failed export never leaves a partial file at path.
    /// </summary>
    public void Export(string path, InvoiceSession session, AppSettings settings, IProgress<string>? progress = null)
    {
        progress?.Report("Checking required invoice fields…");
        // Export deliberately allows pending rows to remain in session.PendingCandidateIds;
        // the XML exporter writes only the rows that are already in session.RecordedLines.
        Validate(session, settings, requireWholeInvoice: false);
        progress?.Report("Required fields ready");
        progress?.Report($"Statistical calculation ready • {settings.StatisticalValueMethod}");

        var doc = BuildDocument(session, settings, progress);
        if (HasOfficialSchema)
        {
            progress?.Report("Checking official NSO XML structure…");
            ValidateAgainstOfficialSchema(doc, _storage.OfficialXmlSchemaPath);
            progress?.Report("NSO XML structure ready");
        }

        progress?.Report("Saving XML file…");
        doc.Save(path);
        progress?.Report("XML file ready");
    }

    public XDocument BuildDocument(InvoiceSession session, AppSettings settings, IProgress<string>? progress = null)
    {
        var root = new XElement("SUPP_DECL");

        // Rows are built first so that NormalizePeriod can throw before any element is created.
        var rows = BuildExportRows(session, settings, progress);
        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            var row = rows[rowIndex];
            progress?.Report($"Writing XML item {rowIndex + 1} of {rows.Count}");
            var decl = new XElement("DECL");

            // Elements follow ExportFieldOrder rather than dictionary order, because the schema
            // expects the fields in sequence.
            foreach (var fieldName in ExportFieldOrder)
            {
                row.TryGetValue(fieldName, out var value);
                if (OptionalFields.Contains(fieldName) && string.IsNullOrWhiteSpace(value))
                    continue;
                // A null value becomes an empty element instead of being skipped, which keeps
                // required fields present.
                decl.Add(new XElement(fieldName, value ?? ""));
            }
            root.Add(decl);
            progress?.Report($"Item {rowIndex + 1} of {rows.Count} XML ready");
        }

        return new XDocument(new XDeclaration("1.0", "UTF-8", null), root);
    }

    public List<Dictionary<string, string>> BuildExportRows(InvoiceSession session, AppSettings settings, IProgress<string>? progress = null)
    {
        var result = new List<Dictionary<string, string>>();
        var period = NormalizePeriod(session.Header.Period);
        // Taken once per export so every row carries the same date, formatted invariantly so the
        // local culture cannot change it.
        var declarationDate = DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var supplierCountry = session.Header.SupplierVatCountry.Trim().ToUpperInvariant();
        // Rows are written in LineNo order, whatever order lines were recorded in.
        var orderedLines = session.RecordedLines.OrderBy(x => x.LineNo).ToList();

        for (var lineIndex = 0; lineIndex < orderedLines.Count; lineIndex++)
        {
            var line = orderedLines[lineIndex];
            var productPreview = string.IsNullOrWhiteSpace(line.Description) ? $"Item {lineIndex + 1}" : line.Description.Trim();
            // Only the progress text is truncated, to 38 characters plus an ellipsis; the exported
            // data is untouched.
            if (productPreview.Length > 38) productPreview = productPreview[..38] + "…";
            progress?.Report($"Preparing NSO row {lineIndex + 1} of {orderedLines.Count} • {productPreview}");

            // Each row starts with every field set to empty, so a field that is never assigned is
            // still present and later dropped or written as empty.
            var row = ExportFieldOrder.ToDictionary(x => x, _ => "", StringComparer.Ordinal);
            row["Period"] = period;
            // The trader VAT is sent without its country prefix, for example "MT 1234-5678"
            // becomes "12345678".
            row["TRADE_VAT_NO"] = VatWithoutCountry(settings.TraderVatNumber, "MT");
            row["Email"] = settings.Email.Trim();
            row["AGENT_VAT_NO"] = VatWithoutCountry(settings.AgentVatNumber, "MT");
            row["TRADING_LICENCE"] = settings.TradingLicence?.Trim() ?? "";
            row["TRADING_DOCUMENT_ID"] = settings.TradingDocumentId?.Trim() ?? "";
            row["AIRWAY_LADING_BILL_NO"] = settings.AirwayLadingBillNo?.Trim() ?? "";
            row["Signatory"] = settings.Signatory.Trim();
            row["ID_card_no"] = settings.IdCardNumber.Trim();
            row["Tel_No"] = settings.Telephone.Trim();
            row["Decleration_Date"] = declarationDate;
            row["Locality"] = MaltaLocalities.ToNsoValue(settings.Locality).ToUpperInvariant();
            row["FLOW"] = "A";
            row["VAT_CTRY_ID"] = supplierCountry;
            row["Suppliers_VAT_No"] = VatWithoutCountry(session.Header.SupplierVatNumber, supplierCountry);
            row["HS_Code"] = line.CnCode.Trim();
            row["COO"] = line.CountryOfOrigin.Trim().ToUpperInvariant();
            row["COC"] = session.Header.CountryOfConsignment.Trim().ToUpperInvariant();
            row["MOT"] = session.Header.ModeOfTransport.Trim();
            row["TOD"] = session.Header.TermsOfDelivery.Trim().ToUpperInvariant();
            row["INV_CURR"] = session.Header.Currency.Trim().ToUpperInvariant();
            row["NOT"] = session.Header.NatureOfTransaction.Trim();
            row["INVOICE_VALUE"] = Whole(line.InvoiceValue).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Net mass is rounded first because the statistical value rounding depends on the
            // rounded mass, not the raw mass.
            var netMassForExport = StatisticalValueService.RoundNetMassForNso(line.NetMass);
            var statisticalValueForExport = StatisticalValueService.RoundStatisticalValueForNso(line.StatisticalValue, netMassForExport);
            row["STAT_VALUE"] = Whole(statisticalValueForExport).ToString(System.Globalization.CultureInfo.InvariantCulture);
            row["NET_MASS"] = Whole(netMassForExport).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // SUPP_QTY and QUANTITY stay empty when the line has no value, so they are omitted as
            // optional fields rather than written as 0.
            if (line.SupplementaryQuantity.HasValue) row["SUPP_QTY"] = Whole(line.SupplementaryQuantity.Value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            row["SUPP_UNIT"] = line.SupplementaryUnit?.Trim() ?? "";
            if (line.Quantity.HasValue) row["QUANTITY"] = Whole(line.Quantity.Value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            row["TOC"] = line.TypeOfCollector?.Trim() ?? "";
            row["RANGE"] = line.Range?.Trim() ?? "";
            result.Add(row);
        }

        return result;
    }

    /// <summary>
    /// Returns every problem at once, with duplicates removed, so the user can correct them
    /// together. With requireWholeInvoice false, pending and unfinished candidate rows are not
    /// reported.
    /// </summary>
    public List<string> GetValidationErrors(InvoiceSession session, AppSettings settings, bool requireWholeInvoice = true)
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(settings.TraderVatNumber)) errors.Add("Buyer/trader VAT number is missing in Settings.");
        if (string.IsNullOrWhiteSpace(settings.Email)) errors.Add("Trader email is missing in Settings.");
        if (string.IsNullOrWhiteSpace(settings.Signatory)) errors.Add("Signatory is missing in Settings.");
        if (string.IsNullOrWhiteSpace(settings.IdCardNumber)) errors.Add("Signatory ID card number is missing in Settings.");
        if (string.IsNullOrWhiteSpace(settings.Telephone)) errors.Add("Signatory telephone is missing in Settings.");
        if (string.IsNullOrWhiteSpace(settings.Locality)) errors.Add("Trader locality is missing in Settings.");
        if (session.Header.SupplierVatCountry.Trim().Length != 2) errors.Add("Supplier VAT country must be a 2-letter code.");
        if (string.IsNullOrWhiteSpace(session.Header.SupplierVatNumber)) errors.Add("Supplier VAT number is missing.");
        if (session.Header.CountryOfConsignment.Trim().Length != 2) errors.Add("Country of consignment must be a 2-letter code.");
        if (session.Header.Currency.Trim().Length != 3) errors.Add("Invoice currency must be a 3-letter code.");
        if (session.Header.TermsOfDelivery.Trim().Length != 3) errors.Add("Delivery terms must be confirmed, for example DAP or EXW.");
        if (string.IsNullOrWhiteSpace(session.Header.NatureOfTransaction)) errors.Add("Nature of transaction is missing.");
        if (string.IsNullOrWhiteSpace(session.Header.ModeOfTransport)) errors.Add("Mode of transport is missing.");
        // Only the digit count is checked, so "08/2026", "082026" and "08-2026" all pass.
        // NormalizePeriod applies the same rule when building rows.
        var periodDigits = new string((session.Header.Period ?? "").Where(char.IsDigit).ToArray());
        if (periodDigits.Length != 6) errors.Add("Reporting period must be MM/YYYY.");
        // This exact string is the header default, so an untouched freight mode always blocks
        // export.
        if (session.Header.FreightMode == "Transport treatment needs review") errors.Add("Transport/freight treatment still needs confirmation.");
        if (session.RecordedLines.Count == 0) errors.Add("No invoice items have been recorded.");
        if (requireWholeInvoice && session.PendingCandidateIds.Count > 0)
            errors.Add($"{session.PendingCandidateIds.Distinct().Count()} product item(s) are marked Do Later and must be completed before export.");
        var readyRows = session.RecordedLines.Count;
        // Reported only when nothing is pending, so this message never duplicates the Do Later
        // message above.
        if (requireWholeInvoice && session.Candidates.Count > 0 && readyRows < session.Candidates.Count && session.PendingCandidateIds.Count == 0)
            errors.Add($"Only {readyRows} of {session.Candidates.Count} product rows are ready for export.");

        foreach (var line in session.RecordedLines)
        {
            if (line.CnCode.Length != 8 || !line.CnCode.All(char.IsDigit))
                errors.Add($"Line {line.LineNo}: CN code must be 8 digits.");
            if (line.CountryOfOrigin.Length != 2)
                errors.Add($"Line {line.LineNo}: country of origin must be a 2-letter code.");
            // A zero invoice value is accepted; only a negative one is rejected. Net mass, by
            // contrast, must be above zero.
            if (line.InvoiceValue < 0)
                errors.Add($"Line {line.LineNo}: invoice value is invalid.");
            if (line.NetMass <= 0)
                errors.Add($"Line {line.LineNo}: net mass is missing or zero.");
        }
        return errors.Distinct().ToList();
    }

    public List<string> GetReviewWarnings(InvoiceSession session, AppSettings? settings = null)
    {
        var warnings = new List<string>();
        // No comparison is possible without a detected total or extracted candidates, so no
        // warnings are returned.
        if (session.Header.DetectedInvoiceTotal <= 0 || session.Candidates.Count == 0) return warnings;

        var extractedGoods = session.Candidates.Sum(x => Math.Max(0m, x.InvoiceValue));

        // Goods should generally equal the invoice total, or the invoice total minus
        // transport when separate freight was detected. Do not warn merely because goods
        // plus freight do not equal the invoice total.
        var expectedGoodsValues = new List<decimal> { session.Header.DetectedInvoiceTotal };
        if (session.Header.FreightMode == "Separate freight detected on invoice" && session.Header.FreightOrInsurance > 0)
            expectedGoodsValues.Add(Math.Max(0m, session.Header.DetectedInvoiceTotal - session.Header.FreightOrInsurance));

        var matchesAnExpectation = expectedGoodsValues.Any(expected =>
        {
            // The tolerance is the larger of 0.05 and 0.1% of the expected value. For example,
            // 1000 allows 1.00 and 20 allows 0.05.
            var tolerance = Math.Max(0.05m, expected * 0.001m);
            return Math.Abs(extractedGoods - expected) <= tolerance;
        });

        if (!matchesAnExpectation)
        {
            if (session.Header.FreightMode == "Separate freight detected on invoice" && session.Header.FreightOrInsurance > 0)
            {
                var expectedGoods = Math.Max(0m, session.Header.DetectedInvoiceTotal - session.Header.FreightOrInsurance);
                warnings.Add($"Product rows add to {extractedGoods:N2}, while expected goods are about {expectedGoods:N2} (invoice {session.Header.DetectedInvoiceTotal:N2} − transport {session.Header.FreightOrInsurance:N2}). Review the invoice before exporting.");
            }
            else
            {
                warnings.Add($"Product rows add to {extractedGoods:N2}, while the detected invoice total is {session.Header.DetectedInvoiceTotal:N2}. Review the invoice before exporting.");
            }
        }

        if (settings != null && session.RecordedLines.Count > 0)
        {
            var invoiceTotal = session.RecordedLines.Sum(x => Math.Max(0m, x.InvoiceValue));
            var statTotal = session.RecordedLines.Sum(x => Math.Max(0m, x.StatisticalValue));
            var terms = (session.Header.TermsOfDelivery ?? "").Trim().ToUpperInvariant();
            var termsNormallyNeedUplift = terms is "EXW" or "FCA" or "FAS" or "FOB";
            // Invoice total is rounded to whole units to match the exported INVOICE_VALUE. A
            // statistical total equal to it still warns, because these terms expect an uplift.
            if (termsNormallyNeedUplift && statTotal <= Math.Round(invoiceTotal, 0, MidpointRounding.AwayFromZero))
            {
                warnings.Add($"Delivery terms {terms}: NSO guidance for arrivals normally expects statistical value to be greater than invoice value. Check transport/insurance and the selected statistical-value method.");
            }

            var manualFreightConcern = settings.StatisticalValueMethod == StatisticalValueMethods.InvoiceValueOnly
                && session.Header.FreightOrInsurance > 0
                && session.Header.FreightMode is "Separate freight detected on invoice" or "Freight entered manually";
            if (manualFreightConcern)
            {
                warnings.Add("Invoice-value-only statistical calculation is selected even though separate transport/insurance exists. Confirm that this is intentional before exporting.");
            }
        }

        return warnings;
    }

    public string GetSchemaStatusText()
    {
        if (!HasOfficialSchema)
        {
            return "Official NSO XML schema not cached yet";
        }

        return "Official NSO XML schema cached and used for validation";
    }

    private void Validate(InvoiceSession session, AppSettings settings, bool requireWholeInvoice = true)
    {
        var errors = GetValidationErrors(session, settings, requireWholeInvoice);
        if (errors.Count > 0) throw new InvalidOperationException(string.Join(Environment.NewLine, errors));
    }

    private static void ValidateAgainstOfficialSchema(XDocument doc, string schemaPath)
    {
        try
        {
            var schemas = new XmlSchemaSet();
            // A null target namespace means the namespace is taken from the schema file itself.
            schemas.Add(null, schemaPath);
            var messages = new List<string>();
            // Errors are collected rather than thrown at the first one, so a single message can
            // list several problems. It is capped at 12 distinct messages.
            doc.Validate(schemas, (_, args) => messages.Add(args.Message), addSchemaInfo: true);
            if (messages.Count > 0)
            {
                throw new InvalidOperationException("The generated XML does not match the current official Malta NSO XML schema:" + Environment.NewLine + string.Join(Environment.NewLine, messages.Distinct().Take(12)));
            }
        }
        catch (XmlSchemaException ex)
        {
            throw new InvalidOperationException("The downloaded official NSO XML schema could not be read: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Keeps letters and digits only, upper-cased. Removes the known two-letter country prefix;
    /// otherwise removes any two leading letters when more characters follow. For example, with
    /// known country "DE", "FR123" becomes "123".
    /// </summary>
    private static string VatWithoutCountry(string value, string knownCountry)
    {
        var cleaned = new string((value ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        var country = (knownCountry ?? "").Trim().ToUpperInvariant();
        if (country.Length == 2 && cleaned.StartsWith(country, StringComparison.OrdinalIgnoreCase))
        {
            cleaned = cleaned[2..];
        }
        else if (cleaned.Length > 2 && char.IsLetter(cleaned[0]) && char.IsLetter(cleaned[1]))
        {
            cleaned = cleaned[2..];
        }
        return cleaned;
    }

    private static string NormalizePeriod(string value)
    {
        var digits = new string(value.Where(char.IsDigit).ToArray());
        if (digits.Length == 6) return digits;
        throw new InvalidOperationException("Period must be entered as MM/YYYY, for example 08/2026.");
    }

    /// <summary>
    /// Midpoint values round away from zero, so 2.5 becomes 3 and not banker's 2. Values outside
    /// the int range overflow the cast.
    /// </summary>
    private static int Whole(decimal value) => (int)Math.Round(value, 0, MidpointRounding.AwayFromZero);
}
