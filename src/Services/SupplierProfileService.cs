/*
 * Holds the supplier profiles loaded once from AppStorage and matches each incoming invoice PDF to
 * one of them by scoring the PDF's normalized text and the extracted header against VAT numbers,
 * names and stored match terms. It also learns and reuses two kinds of per-supplier pattern in
 * storage: column layouts, chosen by position similarity or by how well they read the PDF, and
 * invoice-number positions, chosen by token shape and distance from an "invoice" anchor word.
 * Profile edits change the in-memory list and then write the whole list back. Patterns are
 * reloaded from storage on every call. The learning methods (SaveOrUpdate, SaveInvoicePattern,
 * LearnInvoiceNumber) supply what the matching methods use on later invoices.
 */
using System.IO;
using IntrastatInvoiceAssistant.Models;

namespace IntrastatInvoiceAssistant.Services;

public sealed class SupplierProfileService
{
    private readonly AppStorage _storage;
    /// <summary>
    /// Read once in the constructor and never reloaded here; SaveOrUpdate and Delete change it, and
    /// every matcher reads it.
    /// </summary>
    private readonly List<SupplierProfile> _profiles;
    public SupplierProfileService(AppStorage storage) { _storage = storage; _profiles = storage.LoadSupplierProfiles(); }
    /// <summary>
    /// Returns a sorted copy, so callers cannot reorder or add to the internal list, though the
    /// profile objects themselves are shared.
    /// </summary>
    public IReadOnlyList<SupplierProfile> GetAll() => _profiles.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Scores each profile and keeps the highest. For example, full VAT found in the text (220)
    /// plus name found (120) gives 340. The result must reach 70, so one plain match term (35) is
    /// not enough, two are, and one dotted term (90) is.
    /// </summary>
    public SupplierProfile? FindBestMatch(string pdfPath, InvoiceHeader extracted)
    {
        if (_profiles.Count == 0) return null;
        // Both sides go through Normalize, so "DE 123.456" in the PDF still matches a stored
        // "DE123456"; an unreadable PDF gives "" and only the header checks can score.
        var text = Normalize(ReadPdfText(pdfPath));
        SupplierProfile? best = null; var bestScore = 0;
        foreach (var p in _profiles)
        {
            var score = 0;
            var vat = Normalize(p.VatCountry + p.VatNumber);
            var number = Normalize(p.VatNumber);
            // Country plus number counts first; the bare number scores only in the else branch and
            // only when at least 6 characters long, so short numbers do not hit random digit runs.
            if (!string.IsNullOrWhiteSpace(vat) && text.Contains(vat, StringComparison.OrdinalIgnoreCase)) score += 220;
            else if (number.Length >= 6 && text.Contains(number, StringComparison.OrdinalIgnoreCase)) score += 180;
            var name = Normalize(p.Name);
            if (name.Length >= 5 && text.Contains(name, StringComparison.OrdinalIgnoreCase)) score += 120;
            if (!string.IsNullOrWhiteSpace(extracted.SupplierVatNumber) && Normalize(extracted.SupplierVatNumber) == number) score += 160;
            if (!string.IsNullOrWhiteSpace(extracted.SupplierName) && Normalize(extracted.SupplierName) == name) score += 90;
            // Distinct stops duplicate terms from adding twice; the dot test uses the raw term
            // because the normalized one has no dots left.
            foreach (var term in p.MatchTerms.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var t = Normalize(term);
                if (t.Length >= 5 && text.Contains(t, StringComparison.OrdinalIgnoreCase)) score += term.Contains('.') ? 90 : 35;
            }
            // Strict comparison keeps the earliest profile in list order when scores tie.
            if (score > bestScore) { bestScore = score; best = p; }
        }
        return bestScore >= 70 ? best : null;
    }

    /// <summary>
    /// Returns the first profile whose normalized VAT number or name equals the header's; an empty
    /// key is skipped, so blank header fields never match blank profiles.
    /// </summary>
    public SupplierProfile? FindByHeader(InvoiceHeader header)
    {
        var vat = Normalize(header.SupplierVatNumber); var name = Normalize(header.SupplierName);
        return _profiles.FirstOrDefault(x => (!string.IsNullOrWhiteSpace(vat) && Normalize(x.VatNumber) == vat) || (!string.IsNullOrWhiteSpace(name) && Normalize(x.Name) == name));
    }

    /// <summary>
    /// Reads the PDF with every stored pattern of every supplier and keeps reads that pass the
    /// safety check against the automatic items. Each pattern's layout is cloned before the
    /// header's number format and, when a layout was detected, the detected start position are
    /// written onto it, so stored patterns stay unchanged.
    /// </summary>
    public SupplierPatternReadMatch? FindPatternByReadQuality(string pdfPath, InvoiceLayoutProfile? detected,
        IReadOnlyList<InvoiceItemCandidate> automaticItems, InvoiceHeader header, InvoiceLayoutReader reader)
    {
        if (_profiles.Count == 0) return null;
        var matches = new List<SupplierPatternReadMatch>();
        foreach (var supplier in _profiles)
        {
            foreach (var pattern in _storage.LoadSupplierInvoicePatterns(supplier.Id))
            {
                var layout = CloneLayout(pattern.Layout);
                layout.NumberFormatMode = header.NumberFormatMode;
                if (detected is not null)
                {
                    var signature = pattern.DetectionSignature ?? pattern.Layout;
                    // Patterns whose signature (or layout, when no signature was saved) scores
                    // under 45 against the detected layout are not read at all.
                    if (LayoutSimilarity(signature, detected) < 45) continue;
                    layout.FirstItemPage = detected.FirstItemPage;
                    layout.FirstItemTop = detected.FirstItemTop;
                }
                List<InvoiceItemCandidate> patternItems;
                // A pattern that throws while reading is simply skipped.
                try { patternItems = reader.Read(pdfPath, layout); }
                catch { continue; }
                if (!InvoiceReadQuality.RememberedLayoutIsSafe(patternItems, automaticItems, header)) continue;
                var quality = InvoiceReadQuality.Score(patternItems, header);
                matches.Add(new SupplierPatternReadMatch(supplier, pattern, layout, patternItems, quality));
            }
        }
        if (matches.Count == 0) return null;
        // Keeps only each supplier's best read, by quality and then success count, so several
        // patterns of one supplier never compete in the margin check below.
        var ranked = matches
            .GroupBy(x => x.Supplier.Id)
            .Select(g => g.OrderByDescending(x => x.Quality).ThenByDescending(x => x.Pattern.SuccessCount).First())
            .OrderByDescending(x => x.Quality)
            .ThenByDescending(x => x.Pattern.SuccessCount)
            .ToList();
        var best = ranked[0];
        // Needs quality of at least 72 and a lead of at least 7 over the next supplier; for
        // example, 80 against 74 differs by 6 and returns null as ambiguous.
        if (best.Quality < 72) return null;
        if (ranked.Count > 1 && best.Quality - ranked[1].Quality < 7) return null;
        return best;
    }

    /// <summary>
    /// With no detected layout, returns the pattern with the highest success count. Otherwise it
    /// returns the most similar pattern, but only if its similarity is at least 55.
    /// </summary>
    public SupplierInvoicePattern? FindBestInvoicePattern(SupplierProfile supplier, InvoiceLayoutProfile? detected)
    {
        var patterns = _storage.LoadSupplierInvoicePatterns(supplier.Id);
        if (patterns.Count == 0) return null;
        if (detected is null) return patterns.Count == 1 ? patterns[0] : patterns.OrderByDescending(x => x.SuccessCount).FirstOrDefault();
        SupplierInvoicePattern? best = null; var bestScore = double.MinValue;
        foreach (var p in patterns)
        {
            var score = LayoutSimilarity(p.DetectionSignature ?? p.Layout, detected);
            if (score > bestScore) { bestScore = score; best = p; }
        }
        return bestScore >= 55 ? best : null;
    }

    public SupplierInvoicePattern SaveInvoicePattern(SupplierProfile supplier, InvoiceLayoutProfile layout, InvoiceLayoutProfile? detectionSignature)
    {
        var patterns = _storage.LoadSupplierInvoicePatterns(supplier.Id);
        // With a signature, reuses the most similar pattern scoring at least 70. Without one,
        // reuses the first pattern whose layout scores at least 82. Otherwise a new pattern is
        // named by count, e.g. "Invoice layout 3" when two exist.
        var existing = detectionSignature is null
            ? patterns.FirstOrDefault(x => LayoutSimilarity(x.Layout, layout) >= 82)
            : patterns.Select(x => new { Pattern = x, Score = LayoutSimilarity(x.DetectionSignature ?? x.Layout, detectionSignature) })
                .Where(x => x.Score >= 70).OrderByDescending(x => x.Score).Select(x => x.Pattern).FirstOrDefault();
        var target = existing ?? new SupplierInvoicePattern
        {
            SupplierId = supplier.Id,
            Name = patterns.Count == 0 ? "Invoice layout" : $"Invoice layout {patterns.Count + 1}"
        };
        target.Layout = CloneLayout(layout);
        target.Layout.IsEnabled = true;
        // The signature is replaced every time and cleared when none is given, so later detection
        // falls back to the layout.
        target.DetectionSignature = detectionSignature is null ? null : CloneLayout(detectionSignature);
        // Math.Max keeps the count at 1 or more even if the stored value was zero or negative.
        target.SuccessCount = Math.Max(1, target.SuccessCount + 1);
        target.LastUsedUtc = DateTime.UtcNow;
        target.UpdatedAtUtc = DateTime.UtcNow;
        _storage.SaveSupplierInvoicePattern(target);
        return target;
    }

    /// <summary>
    /// Changes the given pattern object in place and saves it.
    /// </summary>
    public void MarkInvoicePatternUsed(SupplierInvoicePattern pattern)
    {
        pattern.SuccessCount++;
        pattern.LastUsedUtc = DateTime.UtcNow;
        _storage.SaveSupplierInvoicePattern(pattern);
    }

    /// <summary>
    /// Returns detectedNumber unchanged unless a learned pattern finds a same-shaped token close
    /// enough to where it expects one; any failure also falls back to detectedNumber.
    /// </summary>
    public string ReadLearnedInvoiceNumber(SupplierProfile? supplier, string? pdfPath, string? detectedNumber)
    {
        if (supplier is null || string.IsNullOrWhiteSpace(pdfPath) || !File.Exists(pdfPath)) return detectedNumber;
        var patterns = _storage.LoadSupplierInvoiceNumberPatterns(supplier.Id);
        if (patterns.Count == 0) return detectedNumber;
        try
        {
            var snapshot = PdfTextCache.Get(pdfPath);
            var locations = FindInvoiceNumberLocations(snapshot).ToList();
            if (locations.Count == 0) return detectedNumber;

            (InvoiceNumberLocation Location, double Score, SupplierInvoiceNumberPattern Pattern)? best = null;
            foreach (var pattern in patterns)
            {
                // Picks the anchor word on the pattern's page with the same text nearest the
                // remembered anchor position, with vertical distance weighted 2.5 times
                // horizontal.
                var anchor = FindAnchors(snapshot, pattern.Page)
                    .Where(x => string.Equals(NormalizeInvoiceToken(x.Text), NormalizeInvoiceToken(pattern.AnchorText), StringComparison.OrdinalIgnoreCase))
                    .OrderBy(x => Math.Abs(x.Left - pattern.AnchorLeft) + Math.Abs(x.Top - pattern.AnchorTop) * 2.5)
                    .FirstOrDefault();
                var expectedLeft = pattern.NumberLeft;
                var expectedTop = pattern.NumberTop;
                var anchorPenalty = 0d;
                // An AnchorLeft or AnchorTop of -1 means no anchor was learned. When the anchor is
                // found, the expected number position moves with it: with the anchor stored at top
                // 0.10, the number at 0.12 and the anchor now at 0.15, the expected top becomes
                // 0.17.
                if (anchor != null && pattern.AnchorLeft >= 0 && pattern.AnchorTop >= 0)
                {
                    expectedLeft = anchor.Left + (pattern.NumberLeft - pattern.AnchorLeft);
                    expectedTop = anchor.Top + (pattern.NumberTop - pattern.AnchorTop);
                }
                else if (!string.IsNullOrWhiteSpace(pattern.AnchorText))
                {
                    // The layout can shift when a supplier adds or removes
                    // logo/address lines. Keep the remembered anchor at low
                    // priority, but do not reject the same-format number.
                    anchorPenalty = 0.035;
                }

                // Only candidates on the same page with an identical mask count.
                foreach (var location in locations.Where(x => x.Page == pattern.Page && BuildInvoiceNumberMask(x.Text) == pattern.NumberMask))
                {
                    var dx = Math.Abs(location.Left - expectedLeft);
                    var dy = Math.Abs(location.Top - expectedTop);
                    // Candidates are rejected beyond 0.18 horizontally or 0.12 vertically.
                    if (dx > 0.18 || dy > 0.12) continue;
                    // Lower is better. Vertical error weighs 3.2 times, and the success bonus caps
                    // at 0.025 from 13 uses. Example: dx 0.02, dy 0.01, five successes gives 0.02
                    // + 0.032 - 0.01 = 0.042, well within the 0.24 limit below.
                    var score = dx + dy * 3.2 + anchorPenalty - Math.Min(0.025, pattern.SuccessCount * 0.002);
                    if (best is null || score < best.Value.Score) best = (location, score, pattern);
                }
            }
            return best is not null && best.Value.Score <= 0.24 ? best.Value.Location.Text.Trim() : detectedNumber;
        }
        catch { return detectedNumber; }
    }

    /// <summary>
    /// Finds where the confirmed number appears in the PDF, ties it to an anchor word, and folds
    /// that position into a stored pattern. Returns false when the number cannot be located or on
    /// any error.
    /// </summary>
    public bool LearnInvoiceNumber(SupplierProfile? supplier, string? pdfPath, string? confirmedNumber)
    {
        if (supplier is null || string.IsNullOrWhiteSpace(confirmedNumber) || string.IsNullOrWhiteSpace(pdfPath) || !File.Exists(pdfPath)) return false;
        try
        {
            var snapshot = PdfTextCache.Get(pdfPath);
            var normalized = NormalizeInvoiceToken(confirmedNumber);
            var mask = BuildInvoiceNumberMask(normalized);
            // The mask is empty when the number fails LooksLikeInvoiceNumber, e.g. a date or fewer
            // than three digits, so nothing is learned.
            if (string.IsNullOrWhiteSpace(mask)) return false;
            var locations = FindInvoiceNumberLocations(snapshot)
                .Where(x => string.Equals(NormalizeInvoiceToken(x.Text), normalized, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (locations.Count == 0) return false;
            var anchors = FindAnchors(snapshot).ToList();
            // Each occurrence looks for an anchor on its own page, no more than 0.01 below it and
            // at most 0.18 above it. Occurrences with an anchor win, ranked by closeness to it;
            // the rest fall back to the topmost occurrence.
            var located = locations
                .Select(location => new
                {
                    Location = location,
                    Anchor = anchors
                        .Where(x => x.Page == location.Page && x.Top <= location.Top + .01 && location.Top - x.Top <= .18)
                        .OrderBy(x => Math.Abs(x.Left - location.Left) + Math.Abs(x.Top - location.Top) * 2)
                        .FirstOrDefault()
                })
                .OrderBy(x => x.Anchor is null ? 1 : 0).ThenBy(x => x.Anchor is null ? x.Location.Top : Math.Abs(x.Anchor.Left - x.Location.Left) + Math.Abs(x.Anchor.Top - x.Location.Top) * 2)
                .First();
            // Updates an existing pattern with the same page and mask if its stored position is
            // within 0.18 (vertical weighted 2.5); otherwise a new pattern is created.
            var existing = _storage.LoadSupplierInvoiceNumberPatterns(supplier.Id)
                .Where(x => x.Page == located.Location.Page && x.NumberMask == mask)
                .Select(x => new { Pattern = x, Distance = Math.Abs(x.NumberLeft - located.Location.Left) + Math.Abs(x.NumberTop - located.Location.Top) * 2.5 })
                .Where(x => x.Distance <= .18).OrderBy(x => x.Distance).Select(x => x.Pattern).FirstOrDefault();
            var target = existing ?? new SupplierInvoiceNumberPattern { SupplierId = supplier.Id };
            // Capping the old weight at 12 means a new observation always moves the average by at
            // least one thirteenth. With 3 successes, an old left of 0.60 and a new left of 0.64,
            // the result is (0.60*3 + 0.64)/4 = 0.61.
            var oldWeight = Math.Min(12, Math.Max(0, target.SuccessCount));
            var divisor = oldWeight + 1d;
            target.Page = located.Location.Page;
            target.NumberMask = mask;
            target.NumberLeft = Weighted(target.NumberLeft, located.Location.Left, oldWeight, divisor);
            target.NumberTop = Weighted(target.NumberTop, located.Location.Top, oldWeight, divisor);
            // With no anchor, the text becomes "" and the positions -1, which
            // ReadLearnedInvoiceNumber reads as no anchor and gives no penalty.
            target.AnchorText = located.Anchor?.Text.Trim().ToUpperInvariant() ?? "";
            target.AnchorLeft = located.Anchor is null ? -1 : Weighted(target.AnchorLeft, located.Anchor.Left, oldWeight, divisor);
            target.AnchorTop = located.Anchor is null ? -1 : Weighted(target.AnchorTop, located.Anchor.Top, oldWeight, divisor);
            target.SuccessCount = Math.Max(1, target.SuccessCount + 1);
            target.UpdatedAtUtc = DateTime.UtcNow;
            _storage.SaveSupplierInvoiceNumberPattern(target);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns current alone when there is no prior weight or when previous is negative, which
    /// covers the -1 "no anchor" marker.
    /// </summary>
    private static double Weighted(double previous, double current, int oldWeight, double divisor) =>
        previous >= 0 && oldWeight > 0 ? ((previous * oldWeight) + current) / divisor : current;
    private sealed record InvoiceNumberLocation(int Page, string Text, double Left, double Top);
    /// <summary>
    /// Yields invoice-number-like tokens found by the regex within each word, each at the word's
    /// position, plus each whole line whose text qualifies. Entries are deduplicated by page,
    /// rounded position and text.
    /// </summary>
    private static IEnumerable<InvoiceNumberLocation> FindInvoiceNumberLocations(PdfTextCache.Snapshot snapshot)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in snapshot.Lines)
        {
            foreach (var word in line.Words)
            {
                foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(
                    word.Text ?? "",
                    @"[A-Z0-9][A-Z0-9._/\-]{2,30}",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                {
                    // Edge punctuation is trimmed before validation, so "12345:" is reported as
                    // "12345".
                    var value = match.Value.Trim(' ', ':', ';', ',');
                    if (!LooksLikeInvoiceNumber(value)) continue;
                    var key = $"{word.Page}:{Math.Round(word.Left, 4)}:{Math.Round(word.Top, 4)}:{value}";
                    if (seen.Add(key)) yield return new InvoiceNumberLocation(word.Page, value, word.Left, word.Top);
                }
            }

            var lineText = line.Text.Trim();
            // Catches numbers split across words, since LooksLikeInvoiceNumber removes whitespace
            // before checking; the yielded text keeps its spaces.
            if (LooksLikeInvoiceNumber(lineText))
            {
                var lineKey = $"{line.Page}:{Math.Round(line.Left, 4)}:{Math.Round(line.Top, 4)}:{lineText}";
                if (seen.Add(lineKey)) yield return new InvoiceNumberLocation(line.Page, lineText, line.Left, line.Top);
            }
        }
    }

    /// <summary>
    /// Returns words that equal one of four invoice words after uppercasing and whitespace removal;
    /// punctuation is kept, so "INVOICE:" does not count.
    /// </summary>
    private static IEnumerable<InvoiceNumberLocation> FindAnchors(PdfTextCache.Snapshot snapshot, int? page = null)
    {
        foreach (var line in snapshot.Lines.Where(x => page is null || x.Page == page.Value))
        foreach (var word in line.Words)
        {
            var value = NormalizeInvoiceToken(word.Text);
            if (value is "INVOICE" or "FACTUUR" or "FATTURA" or "RECHNUNG")
                yield return new InvoiceNumberLocation(word.Page, value, word.Left, word.Top);
        }
    }

    /// <summary>
    /// Requires 4 to 30 characters, at least 3 digits, an alphanumeric first character and only
    /// alphanumerics or . _ / - after it; date shapes like "12.05.2024" are rejected.
    /// </summary>
    private static bool LooksLikeInvoiceNumber(string value)
    {
        var normalized = NormalizeInvoiceToken(value);
        if (normalized.Length is < 4 or > 30
            || normalized.Count(char.IsDigit) < 3
            || !System.Text.RegularExpressions.Regex.IsMatch(normalized, @"^[A-Z0-9][A-Z0-9._/\-]*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
            || System.Text.RegularExpressions.Regex.IsMatch(normalized, @"^\d{1,2}[./-]\d{1,2}[./-]\d{2,4}$"))
            return false;
        return true;
    }

    private static string BuildInvoiceNumberMask(string? value)
    {
        var token = NormalizeInvoiceToken(value);
        // Maps digits to 9 and letters to A while keeping separators, so "INV-2024/07" gives
        // "AAA-9999/99".
        return LooksLikeInvoiceNumber(token) ? new string(token.Select(c => char.IsDigit(c) ? '9' : char.IsLetter(c) ? 'A' : c).ToArray()) : "";
    }

    /// <summary>
    /// Only uppercases and removes whitespace; punctuation survives, unlike in Normalize.
    /// </summary>
    private static string NormalizeInvoiceToken(string? value) => string.IsNullOrWhiteSpace(value) ? "" : System.Text.RegularExpressions.Regex.Replace(value.Trim().ToUpperInvariant(), @"\s+", "");

    /// <summary>
    /// Compares only columns set (non-negative) in both layouts. A description or quantity offset
    /// above 0.12 gives 0 at once; otherwise the score is 100 minus 650 times the weighted mean
    /// offset, reaching 0 near 0.154.
    /// </summary>
    private static double LayoutSimilarity(InvoiceLayoutProfile a, InvoiceLayoutProfile b)
    {
        var pairs = new List<(double Left, double Right, double Weight)> {
            (a.DescriptionX, b.DescriptionX, 3), (a.QuantityX, b.QuantityX, 2.5), (a.OriginX, b.OriginX, 1.2),
            (a.NetMassX, b.NetMassX, 1), (a.UnitPriceX, b.UnitPriceX, 1.5), (a.LineValueX, b.LineValueX, 1.8)
        }.Where(x => x.Left >= 0 && x.Right >= 0).ToList();
        if (pairs.Count == 0) return 0;
        if (a.DescriptionX >= 0 && b.DescriptionX >= 0 && Math.Abs(a.DescriptionX - b.DescriptionX) > .12) return 0;
        if (a.QuantityX >= 0 && b.QuantityX >= 0 && Math.Abs(a.QuantityX - b.QuantityX) > .12) return 0;
        // Example: all six columns set and only the description off by 0.02 gives 0.06/11 ≈
        // 0.0055, so the score is about 96.5.
        var weightedDistance = pairs.Sum(x => Math.Abs(x.Left - x.Right) * x.Weight) / pairs.Sum(x => x.Weight);
        return Math.Clamp(100 - weightedDistance * 650, 0, 100);
    }

    /// <summary>
    /// Field-by-field copy used so layouts tuned for one read, or saved into a pattern, do not
    /// share objects with stored or caller-held layouts.
    /// </summary>
    private static InvoiceLayoutProfile CloneLayout(InvoiceLayoutProfile p) => new() {
        IsEnabled = p.IsEnabled, FirstItemPage = p.FirstItemPage, FirstItemTop = p.FirstItemTop,
        DescriptionX = p.DescriptionX, OriginX = p.OriginX, QuantityX = p.QuantityX, NetMassX = p.NetMassX,
        UnitPriceX = p.UnitPriceX, LineValueX = p.LineValueX, OriginMode = p.OriginMode, SameOrigin = p.SameOrigin,
        NumberFormatMode = p.NumberFormatMode
    };

    /// <summary>
    /// Always overwrites the supplier identity. Other fields change only when the profile has a
    /// value, and terms of delivery only when the invoice did not supply its own.
    /// </summary>
    public void Apply(SupplierProfile profile, InvoiceHeader header)
    {
        header.SupplierName = profile.Name;
        header.SupplierVatCountry = profile.VatCountry;
        header.SupplierVatNumber = profile.VatNumber;
        if (!string.IsNullOrWhiteSpace(profile.Currency)) header.Currency = profile.Currency;
        if (!header.TermsDetectedFromInvoice && !string.IsNullOrWhiteSpace(profile.TermsOfDelivery))
            header.TermsOfDelivery = profile.TermsOfDelivery;
        if (!string.IsNullOrWhiteSpace(profile.CountryOfConsignment)) header.CountryOfConsignment = profile.CountryOfConsignment;
        if (!string.IsNullOrWhiteSpace(profile.NatureOfTransaction)) header.NatureOfTransaction = profile.NatureOfTransaction;
        if (!string.IsNullOrWhiteSpace(profile.ModeOfTransport)) header.ModeOfTransport = profile.ModeOfTransport;
    }

    /// <summary>
    /// Matches an existing profile by VAT number or name, or appends a new one. It overwrites
    /// identity fields, resets the number format to "Auto detect", and copies non-blank header
    /// values (codes in uppercase) before saving all profiles.
    /// </summary>
    public SupplierProfile? SaveOrUpdate(InvoiceHeader header, string pdfPath)
    {
        var name = header.SupplierName.Trim(); var country = header.SupplierVatCountry.Trim().ToUpperInvariant(); var vat = header.SupplierVatNumber.Trim();
        if (string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(vat)) return null;
        var vatKey = Normalize(vat); var nameKey = Normalize(name);
        var profile = _profiles.FirstOrDefault(x => (!string.IsNullOrWhiteSpace(vatKey) && Normalize(x.VatNumber) == vatKey) || (!string.IsNullOrWhiteSpace(nameKey) && Normalize(x.Name) == nameKey));
        if (profile is null) { profile = new SupplierProfile(); _profiles.Add(profile); }
        profile.Name = name; profile.VatCountry = country; profile.VatNumber = vat; profile.LastSeenUtc = DateTime.UtcNow; profile.NumberFormatMode = "Auto detect";
        if (!string.IsNullOrWhiteSpace(header.Currency)) profile.Currency = header.Currency.Trim().ToUpperInvariant();
        if (!string.IsNullOrWhiteSpace(header.TermsOfDelivery)) profile.TermsOfDelivery = header.TermsOfDelivery.Trim().ToUpperInvariant();
        if (!string.IsNullOrWhiteSpace(header.CountryOfConsignment)) profile.CountryOfConsignment = header.CountryOfConsignment.Trim().ToUpperInvariant();
        if (!string.IsNullOrWhiteSpace(header.NatureOfTransaction)) profile.NatureOfTransaction = header.NatureOfTransaction.Trim();
        if (!string.IsNullOrWhiteSpace(header.ModeOfTransport)) profile.ModeOfTransport = header.ModeOfTransport.Trim();
        // Match terms combine the old terms, the name, country plus VAT, and domains found in the
        // PDF. The case-insensitive set removes duplicates, and only the first 12 in the set's
        // enumeration order are stored.
        var terms = new HashSet<string>(profile.MatchTerms ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(name)) terms.Add(name);
        if (!string.IsNullOrWhiteSpace(vat)) terms.Add(country + vat);
        if (!string.IsNullOrWhiteSpace(pdfPath) && File.Exists(pdfPath)) foreach (var term in ExtractStableTerms(ReadPdfText(pdfPath))) terms.Add(term);
        profile.MatchTerms = terms.Where(x => !string.IsNullOrWhiteSpace(x)).Take(12).ToList();
        _storage.SaveSupplierProfiles(_profiles); return profile;
    }

    public int GetLockedMappingCount(SupplierProfile? profile) => profile is null ? 0 : _storage.CountLockedMappingsForSupplier(profile);
    /// <summary>
    /// Removes by Id from memory and calls storage only when something was actually removed.
    /// </summary>
    public bool Delete(SupplierProfile? profile) { if (profile is null) return false; var removed = _profiles.RemoveAll(x => x.Id == profile.Id) > 0; if (removed) _storage.DeleteSupplierProfile(profile.Id); return removed; }
    /// <summary>
    /// Yields the domain part of email addresses and domain-like tokens; each contains a dot, so it
    /// scores 90 in FindBestMatch.
    /// </summary>
    private static IEnumerable<string> ExtractStableTerms(string text)
    {
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(text, @"[A-Z0-9._%+-]+@([A-Z0-9.-]+\.[A-Z]{2,})", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) yield return m.Groups[1].Value;
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(text, @"(?:WWW\.)?([A-Z0-9-]+(?:\.[A-Z0-9-]+)*\.[A-Z]{2,})\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) yield return m.Groups[1].Value;
    }

    /// <summary>
    /// Any read failure becomes "", so matching continues using header data alone.
    /// </summary>
    private static string ReadPdfText(string pdfPath)
    {
        try { return PdfTextCache.Get(pdfPath).GetPlainText(2); }
        catch { return ""; }
    }
    /// <summary>
    /// Uppercases and then drops everything except A-Z and 0-9, so "de 123.456-789" becomes
    /// "DE123456789".
    /// </summary>
    private static string Normalize(string? value) => string.IsNullOrWhiteSpace(value) ? "" : System.Text.RegularExpressions.Regex.Replace(value.ToUpperInvariant(), "[^A-Z0-9]", "");
}
