/*
 * Builds an InvoiceSession from one PDF in a single pass. Analyze takes the cached text lines and
 * settles one number-format mode: the caller's mode when it is dot- or comma-decimal, otherwise
 * one detected from the text. It then fills a header that starts from the settings' defaults.
 * ReadHeader and ReadTotals overwrite those defaults only where the text yields a value. Product
 * rows come from InvoiceLayoutReader when it finds table-header columns, and from ReadLooseRows
 * otherwise. The static helpers share only the regexes and code lists declared at the top, and
 * every amount is parsed with the same mode.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using IntrastatInvoiceAssistant.Models;

namespace IntrastatInvoiceAssistant.Services;

/// <summary>
/// Reads a whole invoice PDF into a new session: the header from the PDF's own text, and the
/// product rows through InvoiceLayoutReader with the columns of the table header, or else from the
/// lines that carry a description followed by its numbers.
/// </summary>
public sealed class InvoiceAnalyzer
{
    /// <summary>
    /// Two-letter VAT prefixes. ReadHeader tests each upper-cased word against them with an ordinal
    /// StartsWith.
    /// </summary>
    private static readonly string[] VatCountries = ["AT", "BE", "BG", "CY", "CZ", "DE", "DK", "EE", "EL", "ES", "FI", "FR", "HR", "HU", "IE", "IT", "LT", "LU", "LV", "MT", "NL", "PL", "PT", "RO", "SE", "SI", "SK", "XI"];
    /// <summary>
    /// These sets use the default case-sensitive string comparer, so Contains only accepts the
    /// exact upper-case code.
    /// </summary>
    private static readonly HashSet<string> Currencies = ["EUR", "USD", "GBP", "CHF", "SEK", "DKK", "NOK", "PLN", "CZK", "HUF", "RON", "BGN", "TRY", "CNY", "INR", "JPY"];
    private static readonly HashSet<string> Incoterms = ["EXW", "FCA", "FAS", "FOB", "CFR", "CIF", "CPT", "CIP", "DAP", "DPU", "DDP", "DAT"];
    /// <summary>
    /// The body of a VAT number after its prefix, anchored so the whole rest of the word must fit.
    /// For example, NL123456789B01 leaves 123456789B01, which is 12 characters and passes.
    /// </summary>
    private static readonly Regex VatNumberRegex = new(@"^[0-9A-Z]{8,12}$", RegexOptions.Compiled);
    /// <summary>
    /// Takes the token after an invoice keyword and an optional number label. For example, "Invoice
    /// No.: INV-00153" gives group n = "INV-00153". The token starts with a letter or digit and has
    /// 3 to 31 characters.
    /// </summary>
    private static readonly Regex InvoiceNumberRegex = new(@"\b(?:INVOICE|FACTUUR|FATTURA|RECHNUNG)(?:\s*(?:NO|NR|NUMBER|NUMMER|N|#))?\.?\s*[:#]?\s*(?<n>[A-Z0-9][A-Z0-9._/-]{2,30})", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Both alternatives fill the same d, m and y groups, so ParseDate reads day-month-year and ISO
    /// year-month-day the same way.
    /// </summary>
    private static readonly Regex DateRegex = new(@"\b(?:(?<d>\d{1,2})[./-](?<m>\d{1,2})[./-](?<y>\d{4}|\d{2})|(?<y>\d{4})-(?<m>\d{1,2})-(?<d>\d{1,2}))\b", RegexOptions.Compiled);
    private static readonly Regex DateWordRegex = new(@"\b(DATE|DATUM|DATA|FACTUURDATUM)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Decides which words count as numbers before InvoiceNumberParser applies the mode. Such a
    /// word is a sign, digits, dots and commas, and it starts with a digit.
    /// </summary>
    private static readonly Regex AmountRegex = new(@"^[-+]?\d[\d.,]*$", RegexOptions.Compiled);
    private static readonly Regex TotalRegex = new(@"\b(GRAND\s+TOTAL|INVOICE\s+TOTAL|AMOUNT\s+DUE|TOTAL|TOTAAL|TOTALE|FACTUURBEDRAG)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Lets ReadTotals refuse a line such as "Total weight 1.250 kg" as the invoice total.
    /// </summary>
    private static readonly Regex WeightOrQuantityRegex = new(@"\b(WEIGHT|GEWICHT|PESO|KGS?|QTY|QUANTITY|QUANTIT[AÀ]|AANTAL)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex GrossWeightRegex = new(@"\b(GROSS\s*WEIGHT|BRUTO\s*GEWICHT|BRUTOGEWICHT|PESO\s+LORDO)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The same reader instance both detects the column profile and reads the rows with it.
    /// </summary>
    private readonly InvoiceLayoutReader _reader = new();

    public InvoiceSession Analyze(string pdfPath, AppSettings settings, string? numberFormatMode, IProgress<string>? progress)
    {
        // The same line list, with word positions, feeds the header, the totals and the loose
        // rows.
        var snapshot = PdfTextCache.Get(pdfPath, progress);
        var lines = snapshot.Lines;
        // Any other value, null included, falls back to detection over all line texts.
        var mode = numberFormatMode is NumberFormatModes.DotDecimal or NumberFormatModes.CommaDecimal
            ? numberFormatMode
            : InvoiceNumberParser.Detect(lines.Select(x => x.Text));

        progress?.Report("Reading invoice header…");
        var header = new InvoiceHeader
        {
            NumberFormatMode = mode,
            Currency = settings.DefaultCurrency,
            TermsOfDelivery = settings.DefaultTermsOfDelivery,
            CountryOfConsignment = settings.DefaultCountryOfConsignment,
            NatureOfTransaction = settings.DefaultNatureOfTransaction,
            ModeOfTransport = settings.DefaultModeOfTransport
        };
        // The two readers write different header properties, so their order does not change the
        // result.
        ReadHeader(lines, settings, header);
        ReadTotals(lines, mode, header);

        progress?.Report("Reading product rows…");
        // Detection reads the PDF by path, not the cached lines. Null means no table header was
        // recognised.
        var detected = _reader.TryBuildProfileFromTableHeaders(pdfPath);
        List<InvoiceItemCandidate> candidates;
        if (detected is not null)
        {
            // The profile carries the chosen mode, so table rows parse numbers the same way the
            // totals do.
            detected.NumberFormatMode = mode;
            candidates = _reader.Read(pdfPath, detected);
        }
        else candidates = ReadLooseRows(lines, mode);

        // The detected columns stay on the session, not enabled, so Reader setup starts from them.
        return new InvoiceSession { PdfPath = pdfPath, Header = header, Candidates = candidates, LayoutProfile = detected ?? new(), CurrentCandidateIndex = 0 };
    }

    private static void ReadHeader(IReadOnlyList<PdfTextCache.TextLine> lines, AppSettings settings, InvoiceHeader header)
    {
        // The supplier's name is the first text block of the first page.
        var first = lines.FirstOrDefault(x => x.Page == 1 && x.Text.Count(char.IsLetter) >= 3 && !InvoiceTextRules.IsNoise(FirstBlock(x)));
        // The line as a whole must also hold at least three letters, so lines made only of numbers
        // or symbols are passed over.
        if (first is not null) header.SupplierName = FirstBlock(first);

        // Punctuation is trimmed, so "(DE123456789)" still matches. printed keeps the case for
        // currency and terms, and words is upper-cased for VAT numbers.
        var printed = lines.SelectMany(x => x.Words).Select(x => x.Text.Trim(',', ';', ':', '(', ')')).ToList();
        var words = printed.Select(x => x.ToUpperInvariant()).ToList();
        var buyerCountry = (settings.BuyerVatCountry ?? "").Trim().ToUpperInvariant();
        // The loop runs only until SupplierVatNumber is set, so the first accepted number wins.
        for (var i = 0; i < words.Count && header.SupplierVatNumber.Length == 0; i++)
        {
            // A word qualifies as a bare prefix such as "DE", with the number in the next word, or
            // as a prefix with a valid body. The buyer's own country is skipped, so the buyer's
            // VAT number is not taken for the supplier's.
            var country = VatCountries.FirstOrDefault(c => words[i].StartsWith(c, StringComparison.Ordinal) && (words[i].Length == 2 || VatNumberRegex.IsMatch(words[i][2..])));
            if (country is null || country == buyerCountry) continue;
            var number = words[i].Length == 2 ? (i + 1 < words.Count ? words[i + 1] : "") : words[i][2..];
            // The six-digit minimum rejects words such as "ITALIANFOOD", whose body "ALIANFOOD"
            // fits the pattern but holds no digits.
            if (!VatNumberRegex.IsMatch(number) || number.Count(char.IsDigit) < 6) continue;
            header.SupplierVatCountry = country;
            header.SupplierVatNumber = number;
            // EL is written as GR, and XI leaves the country empty.
            if (string.IsNullOrWhiteSpace(settings.DefaultCountryOfConsignment))
                header.CountryOfConsignment = country == "EL" ? "GR" : country == "XI" ? "" : country;
        }

        foreach (var line in lines)
        {
            var match = InvoiceNumberRegex.Match(line.Text);
            // A label such as "Invoice Address" yields n = "Address", which has no digits and is
            // rejected. The first line that passes wins.
            if (match.Success && match.Groups["n"].Value.Count(char.IsDigit) >= 3 && !DateRegex.IsMatch(match.Groups["n"].Value))
            {
                header.InvoiceNumber = match.Groups["n"].Value.TrimEnd('.', ',');
                break;
            }
        }

        // Lines with a date word are tried first and then all lines in order, so a labelled date
        // beats an earlier unlabelled one. Only the first match of each line is tried, and
        // ParseDate's null drops impossible dates.
        var date = lines.Where(x => DateWordRegex.IsMatch(x.Text)).Concat(lines)
            .Select(x => DateRegex.Match(x.Text)).Where(x => x.Success).Select(ParseDate).FirstOrDefault(x => x is not null);
        if (date is { } invoiceDate)
        {
            header.InvoiceDate = invoiceDate;
            header.Period = invoiceDate.ToString("MM/yyyy", CultureInfo.InvariantCulture);
        }

        // Currency and delivery-terms codes count as printed (upper case), so the Dutch "dat" or
        // the English "try" is no code.
        var currency = printed.FirstOrDefault(Currencies.Contains) ?? (words.Any(x => x.Contains('€')) ? "EUR" : null);
        if (currency is not null) header.Currency = currency;
        var terms = printed.FirstOrDefault(Incoterms.Contains);
        if (terms is not null)
        {
            header.TermsOfDelivery = terms;
            // Records that the terms came from the text rather than from the settings default.
            header.TermsDetectedFromInvoice = true;
        }
    }

    private static void ReadTotals(IReadOnlyList<PdfTextCache.TextLine> lines, string mode, InvoiceHeader header)
    {
        var freightLines = new List<string>();
        foreach (var line in lines)
        {
            // Each line is judged on its last amount, and zero or negative amounts are skipped.
            // When there are several total lines the largest wins, so 1,000.00 net and 1,210.00
            // grand total give 1,210.00.
            var amount = LastAmount(line, mode, "Money");
            if (amount <= 0) continue;
            // A total line is a total before it is a transport line, and one that names a weight
            // or a quantity is no invoice total.
            if (TotalRegex.IsMatch(line.Text) && !line.Text.Contains("SUBTOTAL", StringComparison.OrdinalIgnoreCase) && !WeightOrQuantityRegex.IsMatch(line.Text))
                header.DetectedInvoiceTotal = Math.Max(header.DetectedInvoiceTotal, amount);
            else if (InvoiceTextRules.IsTransport(line.Text))
            {
                // Transport lines add up, so 50.00 freight and 12.50 insurance give 62.50.
                header.FreightOrInsurance += amount;
                freightLines.Add(line.Text);
            }
            else if (GrossWeightRegex.IsMatch(line.Text)) header.GrossWeight = LastAmount(line, mode, "Weight");
        }
        if (freightLines.Count == 0) return;
        header.FreightMode = "Separate freight detected on invoice";
        header.FreightDetectionText = "Transport/freight line found on the invoice: " + string.Join(" • ", freightLines);
    }

    /// <summary>
    /// Rows of an invoice without a recognisable table header: a useful description followed by
    /// its numbers (quantity, unit price, line value; the first is the quantity, the last the value).
    /// </summary>
    private static List<InvoiceItemCandidate> ReadLooseRows(IReadOnlyList<PdfTextCache.TextLine> lines, string mode)
    {
        var items = new List<InvoiceItemCandidate>();
        foreach (var line in lines)
        {
            // Boundary lines are passed over until the first row is found. After that, a boundary
            // ends the table, so totals below it are not read as rows.
            if (InvoiceTextRules.IsHardBoundary(line.Text))
            {
                if (items.Count > 0) break;
                continue;
            }
            if (InvoiceTextRules.IsTransport(line.Text)) continue;
            // Only the trailing run of numeric words counts. "GINGER 13KG 10 2,50 25,00" gives 10,
            // 2,50 and 25,00, and 13KG stays in the description because the run stops at it.
            var numbers = line.Words.Reverse().TakeWhile(x => AmountRegex.IsMatch(x.Text)).Reverse().ToList();
            var descriptionWords = line.Words.Take(line.Words.Count - numbers.Count).ToList();
            var description = InvoiceTextRules.CleanDescription(string.Join(" ", descriptionWords.Select(x => x.Text)));
            // A loose row needs its quantity and its value.
            if (numbers.Count < 2 || !InvoiceTextRules.IsUsefulProductDescription(description)) continue;

            // The first number is the quantity and the last is the value, so a unit price between
            // them is never read.
            var value = InvoiceNumberParser.ParseField(numbers[^1].Text, mode, "Money");
            var quantity = InvoiceNumberParser.ParseField(numbers[0].Text, mode, "Quantity");
            // The marker's width and height get a floor of 0.002, so they are never zero or
            // negative.
            var item = new InvoiceItemCandidate
            {
                SourceOrder = items.Count + 1,
                Description = description,
                RawText = line.Text,
                Quantity = quantity,
                InvoiceValue = value,
                NetMass = InvoiceWeightInference.InferNetMassKg(description, quantity),
                Marker = new PdfMarker { PageNumber = line.Page, Left = line.Left, Top = line.Top, Width = Math.Max(0.002, line.Right - line.Left), Height = Math.Max(0.002, line.Bottom - line.Top) }
            };
            // Confidence is 40 + 20 = 60, plus 10 each for a positive quantity and a positive
            // value, so it tops out at 80.
            item.NetMassCalculatedFromPack = item.NetMass > 0;
            // Without column positions a row is never read with full confidence.
            item.DetectionConfidence = 40 + 20 + (quantity > 0 ? 10 : 0) + (value > 0 ? 10 : 0);
            items.Add(item);
        }
        return items;
    }

    /// <summary>
    /// Words are joined until the gap from one word's Right to the next word's Left exceeds 0.05,
    /// in the units of the word positions.
    /// </summary>
    private static string FirstBlock(PdfTextCache.TextLine line)
    {
        var block = new List<string>();
        for (var i = 0; i < line.Words.Count; i++)
        {
            if (i > 0 && line.Words[i].Left - line.Words[i - 1].Right > 0.05) break;
            block.Add(line.Words[i].Text);
        }
        return string.Join(" ", block).Trim();
    }

    /// <summary>
    /// Takes the rightmost numeric word that is not date-shaped. No such word gives 0, which
    /// ReadTotals skips.
    /// </summary>
    private static decimal LastAmount(PdfTextCache.TextLine line, string mode, string role)
    {
        var token = line.Words.LastOrDefault(x => AmountRegex.IsMatch(x.Text) && !DateRegex.IsMatch(x.Text))?.Text;
        return token is null ? 0m : InvoiceNumberParser.ParseField(token, mode, role);
    }

    private static DateTime? ParseDate(Match match)
    {
        var year = int.Parse(match.Groups["y"].Value, CultureInfo.InvariantCulture);
        // Two-digit years get 2000 added.
        if (year < 100) year += 2000;
        var month = int.Parse(match.Groups["m"].Value, CultureInfo.InvariantCulture);
        var day = int.Parse(match.Groups["d"].Value, CultureInfo.InvariantCulture);
        // Impossible days or months give null instead of an exception, so the caller moves on to
        // the next match.
        return month is >= 1 and <= 12 && day >= 1 && day <= DateTime.DaysInMonth(year, month) ? new DateTime(year, month, day) : null;
    }
}
