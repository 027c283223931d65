/*
 * Keeps an imported CN code catalogue and the user's approved item-to-code mappings, and turns
 * invoice item text into ranked or single code suggestions. Reload pulls catalogue rows, learned
 * mappings and dictionary aliases from AppStorage. BuildSearchIndexes then derives a code lookup,
 * token indexes over catalogue descriptions and aliases, and four lookups over current-year
 * mappings. Search, Suggest and the approval lookups read only these in-memory structures plus a
 * bounded result cache. Every mutating method writes to storage and then patches or rebuilds the
 * affected indexes and clears the cache, so later lookups see the change at once.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using IntrastatInvoiceAssistant.Models;

namespace IntrastatInvoiceAssistant.Services;

public sealed class CnCatalogService
{
    /// <summary>
    /// Backing store for catalogue rows, learned mappings, dictionary aliases and the string meta
    /// flags read and written throughout this class.
    /// </summary>
    private readonly AppStorage _storage;
    private readonly AppSettings _settings;
    /// <summary>
    /// Mirrors the "user_cn_catalog_active" meta flag; together with a non-empty _catalog it makes
    /// ContainsCode and MappingStateCompatible reject codes that are not in the imported catalogue.
    /// </summary>
    private bool _userCatalogActive;
    /// <summary>
    /// Meta key whose value "1" records that ResetSavedMappingsForUserTrainingOnce has already run
    /// for this store.
    /// </summary>
    private const string UserTrainedOnlyResetMetaKey = "user_trained_exact_cn_only_reset_115";
    /// <summary>
    /// Catalogue entries for the current CnYear plus entries stored with Year 0; stays empty while
    /// no imported catalogue is active.
    /// </summary>
    private List<CnEntry> _catalog = [];
    /// <summary>
    /// Every loaded mapping of every year; the lookup dictionaries below hold only current-year
    /// rows with an eight-digit code.
    /// </summary>
    private List<LearnedCnMapping> _learned = [];
    private List<DictionaryAlias> _dictionaryAliases = [];
    /// <summary>
    /// One entry per code, the first seen wins when a code repeats; used for validation and for the
    /// display description of learned results.
    /// </summary>
    private Dictionary<string, CnEntry> _catalogByCode = new(StringComparer.Ordinal);
    private List<PreparedCatalogEntry> _preparedCatalog = [];
    private List<PreparedDictionaryEntry> _preparedDictionary = [];
    private Dictionary<string, List<PreparedCatalogEntry>> _catalogTokenIndex = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, List<PreparedDictionaryEntry>> _dictionaryTokenIndex = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Sorted search results keyed by year, normalized query and expanded search text; each value
    /// holds up to Math.Max(max, 40) results, and the cache is cleared whenever catalogue, mappings
    /// or aliases change.
    /// </summary>
    private readonly Dictionary<string, List<CnSearchResult>> _searchCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by LearnedKey(year, supplier, item); after a rebuild the value is the most recently
    /// updated row, because rows are sorted newest first before grouping.
    /// </summary>
    private Dictionary<string, LearnedCnMapping> _learnedExactSupplierItem = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by LearnedKey(year, item) across all suppliers; each list starts newest first after a
    /// rebuild.
    /// </summary>
    private Dictionary<string, List<LearnedCnMapping>> _learnedByItem = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by LearnedKey(year, supplier, semantic key); only rows with a SemanticKey are
    /// included.
    /// </summary>
    private Dictionary<string, LearnedCnMapping> _learnedSemanticSupplier = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by LearnedKey(year, semantic key) across suppliers, newest first after a rebuild.
    /// </summary>
    private Dictionary<string, List<LearnedCnMapping>> _learnedBySemantic = new(StringComparer.Ordinal);
    /// <summary>
    /// When the cache reaches this many keys it is emptied completely rather than evicting single
    /// entries.
    /// </summary>
    private const int SearchCacheLimit = 250;

    public int CatalogCount => _catalog.Count;
    public int SavedMappingCount => _learned.Count;
    public int CnYear => _settings.CnYear;
    /// <summary>
    /// The stored setting is passed through CnMappingRetentionOptions.Normalize; Reload purges
    /// unused mappings only when the result is positive.
    /// </summary>
    public int MappingRetentionDays => CnMappingRetentionOptions.Normalize(_settings.CnMappingRetentionDays);
    /// <summary>
    /// Needs both the active flag and at least one loaded entry, so an active flag whose catalogue
    /// holds no rows for the current year behaves like no catalogue.
    /// </summary>
    public bool HasUserCatalog => _catalog.Count > 0 && _userCatalogActive;
    public string CatalogSourceFile => _storage.GetMeta("user_cn_catalog_filename");
    public string CatalogImportedUtc => _storage.GetMeta("user_cn_catalog_imported_utc");


    /// <summary>
    /// Decides whether a code may be saved. Input is trimmed, then catalogue codes and codes of any
    /// stored mapping of any year are accepted first. Only after that does the active-catalogue
    /// rule apply. Example without a catalogue: "12345678" is accepted, while "1234567" and "1234
    /// 5678" are rejected.
    /// </summary>
    public bool ContainsCode(string code)
    {
        if (string.IsNullOrWhiteSpace(code)) return false;
        var normalized = code.Trim();
        if (_catalogByCode.ContainsKey(normalized)) return true;
        if (_learned.Any(x => string.Equals(x.Code, normalized, StringComparison.Ordinal))) return true;

        // With an active imported catalogue, only its codes and saved codes are valid.
        if (HasUserCatalog) return false;

        // Without an imported catalogue any eight-digit code is accepted.
        // Anything else is rejected.
        return Regex.IsMatch(normalized, @"^\d{8}$");
    }


    /// <summary>
    /// Loads everything right away, so the service is ready for searching as soon as it is
    /// constructed.
    /// </summary>
    public CnCatalogService(AppStorage storage, AppSettings settings)
    {
        _storage = storage;
        _settings = settings;
        Reload();
    }

    /// <summary>
    /// Reload order matters: the one-time reset and the retention purge run before
    /// LoadLearnedMappings, so deleted rows never reach memory. The legacy repair then works on the
    /// loaded list, and the indexes are built last from the final lists. Catalogue rows are loaded
    /// only while the active flag is "1".
    /// </summary>
    public void Reload()
    {
        _userCatalogActive = string.Equals(_storage.GetMeta("user_cn_catalog_active"), "1", StringComparison.Ordinal);
        _catalog = _userCatalogActive
            ? _storage.LoadCnCatalog().Where(x => x.Year == _settings.CnYear || x.Year == 0).ToList()
            : [];
        ResetSavedMappingsForUserTrainingOnce();
        var retentionDays = MappingRetentionDays;
        // The cutoff is now minus the retention period, for example 30 days before the current
        // time when retention is 30; what counts as unused is decided by storage.
        if (retentionDays > 0) _storage.DeleteUnusedLearnedMappings(DateTime.Now.AddDays(-retentionDays));
        _learned = _storage.LoadLearnedMappings();
        RepairLegacyMappingMeaningsOnce();
        _dictionaryAliases = _storage.LoadDictionaryAliases();
        // Cleared before rebuilding so no result computed against the previous catalogue or
        // mappings can be served.
        _searchCache.Clear();
        BuildSearchIndexes();
    }

    /// <summary>
    /// Runs once per store: deletes every learned mapping, resets two counter meta values and then
    /// sets the marker. Because the marker is written last, an exception before it makes the wipe
    /// run again on the next Reload.
    /// </summary>
    private void ResetSavedMappingsForUserTrainingOnce()
    {
        if (string.Equals(_storage.GetMeta(UserTrainedOnlyResetMetaKey), "1", StringComparison.Ordinal)) return;

        _storage.DeleteAllLearnedMappings();
        _storage.SetMeta("confirmed_product_mapping_count", "0");
        _storage.SetMeta("confirmed_product_mappings_seed_100", "removed");
        _storage.SetMeta(UserTrainedOnlyResetMetaKey, "1");
    }

    /// <summary>
    /// Once per store, each loaded mapping's ItemKey is reinterpreted. SemanticKey and
    /// InterpretedAs are overwritten only when the interpreter recognises an exact commodity
    /// without fuzzy matching and returns both a concept and a description. Rows that already
    /// agree, ignoring case, are left alone. Changed rows are mutated inside _learned, so the
    /// indexes built afterwards see them.
    /// </summary>
    private void RepairLegacyMappingMeaningsOnce()
    {
        // Repair only rows that can be identified exactly against the
        // current product interpreter.
        if (string.Equals(_storage.GetMeta("mapping_meaning_context_upgrade_363"), "1", StringComparison.Ordinal)) return;
        var repaired = new List<LearnedCnMapping>();
        foreach (var mapping in _learned)
        {
            var interpretation = GroceryProductInterpreter.Interpret(mapping.ItemKey, 0m);
            if (!interpretation.ExactCommodityRecognized ||
                interpretation.UsedFuzzyMatch ||
                string.IsNullOrWhiteSpace(interpretation.ConceptKey) ||
                string.IsNullOrWhiteSpace(interpretation.UnderstoodAs)) continue;

            if (string.Equals(mapping.SemanticKey, interpretation.ConceptKey, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(mapping.InterpretedAs, interpretation.UnderstoodAs, StringComparison.OrdinalIgnoreCase)) continue;

            mapping.SemanticKey = interpretation.ConceptKey;
            mapping.InterpretedAs = interpretation.UnderstoodAs;
            mapping.IsLocked = true;
            // Moving UpdatedAt to now also restarts the row's retention age and puts it first in
            // the newest-first index ordering.
            mapping.UpdatedAt = DateTime.Now;
            repaired.Add(mapping);
        }
        // Changed rows are saved in one batch before the marker is set, so a failed save leaves
        // the repair to run again next time.
        if (repaired.Count > 0) _storage.SaveLearnedMappings(repaired);
        _storage.SetMeta("mapping_meaning_context_upgrade_363", "1");
    }

    /// <summary>
    /// Rebuilds every derived structure from _catalog, _dictionaryAliases and _learned; it must run
    /// after any change to _catalog.
    /// </summary>
    private void BuildSearchIndexes()
    {
        _catalogByCode = _catalog.GroupBy(x => x.Code, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        // Descriptions are tokenized and stemmed once here, so scoring never re-prepares catalogue
        // text for each keystroke.
        _preparedCatalog = _catalog.Select(x => new PreparedCatalogEntry(x, PrepareText(x.Description))).ToList();
        _catalogTokenIndex = new Dictionary<string, List<PreparedCatalogEntry>>(StringComparer.OrdinalIgnoreCase);
        // Each entry is listed once per distinct token, because PreparedText tokens form a set.
        foreach (var entry in _preparedCatalog)
        {
            foreach (var token in entry.Text.Tokens)
            {
                if (!_catalogTokenIndex.TryGetValue(token, out var list))
                {
                    list = [];
                    _catalogTokenIndex[token] = list;
                }
                list.Add(entry);
            }
        }

        BuildDictionaryIndex();
        BuildLearnedIndexes();
    }

    /// <summary>
    /// Keeps only aliases that have both an alias and a meaning and whose alias still has a token
    /// after PrepareText drops single-character tokens; an alias such as "A" is discarded.
    /// </summary>
    private void BuildDictionaryIndex()
    {
        _preparedDictionary = _dictionaryAliases
            .Where(x => !string.IsNullOrWhiteSpace(x.Alias) && !string.IsNullOrWhiteSpace(x.EnglishMeaning))
            .Select(x => new PreparedDictionaryEntry(x, PrepareText(x.Alias)))
            .Where(x => x.Text.Tokens.Count > 0)
            .ToList();
        _dictionaryTokenIndex = new Dictionary<string, List<PreparedDictionaryEntry>>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in _preparedDictionary)
        {
            foreach (var token in entry.Text.Tokens)
            {
                if (!_dictionaryTokenIndex.TryGetValue(token, out var list))
                {
                    list = [];
                    _dictionaryTokenIndex[token] = list;
                }
                list.Add(entry);
            }
        }
    }

    /// <summary>
    /// Used after a new alias has been saved; only the alias index is rebuilt, and the cache is
    /// cleared because expanded search text may now differ for the same query.
    /// </summary>
    private void RefreshLearnedDictionaryIndex()
    {
        _dictionaryAliases = _storage.LoadDictionaryAliases();
        BuildDictionaryIndex();
        _searchCache.Clear();
    }

    /// <summary>
    /// Joins the year and up to two parts with the U+001F separator so parts that contain spaces
    /// cannot run together. For example year Y, supplier "SUP" and item "TEA" give "Y␟SUP␟TEA", and
    /// a one-part key ends with a separator followed by an empty second part.
    /// </summary>
    private static string LearnedKey(int year, string first, string second = "") =>
        year.ToString(CultureInfo.InvariantCulture) + "\u001F" + first + "\u001F" + second;

    /// <summary>
    /// Item keys are the upper-cased tokens of the description joined by single spaces, so
    /// differences in case and separators map to the same key.
    /// </summary>
    private static string ApprovedNameKey(string description) =>
        NormalizeIdentity(description);

    /// <summary>
    /// Only current-year rows with an eight-digit code are indexed. Sorting newest first makes
    /// First() in each group pick the latest row and keeps each list newest first. The
    /// supplier-item and supplier-semantic maps keep one row per key, while the item and semantic
    /// maps keep all rows.
    /// </summary>
    private void BuildLearnedIndexes()
    {
        _searchCache.Clear();
        var yearMappings = _learned
            .Where(x => x.CnYear == _settings.CnYear)
            .Where(MappingIsAvailable)
            .OrderByDescending(x => x.UpdatedAt)
            .ToList();

        _learnedExactSupplierItem = yearMappings
            .GroupBy(x => LearnedKey(x.CnYear, x.SupplierKey, x.ItemKey), StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        _learnedByItem = yearMappings
            .GroupBy(x => LearnedKey(x.CnYear, x.ItemKey), StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
        _learnedSemanticSupplier = yearMappings
            .Where(x => !string.IsNullOrWhiteSpace(x.SemanticKey))
            .GroupBy(x => LearnedKey(x.CnYear, x.SupplierKey, x.SemanticKey), StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        _learnedBySemantic = yearMappings
            .Where(x => !string.IsNullOrWhiteSpace(x.SemanticKey))
            .GroupBy(x => LearnedKey(x.CnYear, x.SemanticKey), StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
    }

    /// <summary>
    /// Convenience overloads forward to the full Search with no context interpretation and no
    /// cancellation.
    /// </summary>
    public List<CnSearchResult> Search(string? query, int max = 40) =>
        Search(query, max, null);

    public List<CnSearchResult> Search(
        string? query,
        int max,
        GroceryProductInterpretation? contextualInterpretation) =>
        Search(query, max, contextualInterpretation, CancellationToken.None);

    /// <summary>
    /// A blank query returns the first max catalogue entries in stored order with score 0, and
    /// skips interpretation and the cache. Otherwise the caller's interpretation is used when
    /// given, so results match the meaning already shown; if none is given the query is interpreted
    /// here.
    /// </summary>
    public List<CnSearchResult> Search(
        string? query,
        int max,
        GroceryProductInterpretation? contextualInterpretation,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        query = query?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(query))
            return _catalog.Take(max).Select(x => new CnSearchResult { Code = x.Code, Description = x.Description, Score = 0, Source = "Your CN catalogue" }).ToList();

        var resolvedInterpretation = contextualInterpretation ?? GroceryProductInterpreter.Interpret(query, 0m);
        return SearchPrepared(query, max, resolvedInterpretation, cancellationToken);
    }

    /// <summary>
    /// Detects a code query, builds and expands the semantic text, checks the cache, then scores
    /// saved mappings and catalogue candidates. It keeps the best result per code, sorts, caches
    /// and trims to max.
    /// </summary>
    private List<CnSearchResult> SearchPrepared(
        string query,
        int max,
        GroceryProductInterpretation interpretation,
        CancellationToken cancellationToken)
    {
        var compactCode = Regex.Replace(query, @"\D", "");
        // A code query holds only digits, spaces, dots and hyphens with 2 to 8 digits in total.
        // "1234 56" gives compactCode "123456" and counts as a code query, while "1234 TEA" is a
        // text query.
        var byCode = compactCode.Length >= 2 && compactCode.Length <= 8 && Regex.IsMatch(query.Trim(), @"^[\d\s.-]+$");
        var semanticSearch = string.IsNullOrWhiteSpace(interpretation.SearchText)
            ? query
            : interpretation.SearchText;
        // Dictionary aliases widen only text queries; code queries keep the plain search text.
        if (!byCode) semanticSearch = ExpandDictionaryMeanings(query, semanticSearch);
        // The year is part of the key so results computed for another CnYear setting are never
        // reused.
        var cacheKey = $"{_settings.CnYear}\u001F{NormalizeIdentity(query)}\u001F{NormalizeIdentity(semanticSearch)}";
        if (_searchCache.TryGetValue(cacheKey, out var cached))
            return cached.Take(max).Select(CloneResult).ToList();

        var preparedQuery = byCode ? null : PrepareText(semanticSearch);
        var scored = new Dictionary<string, CnSearchResult>(StringComparer.Ordinal);
        // Saved mappings go into the dictionary first; a catalogue entry with the same code
        // replaces one only when its score is strictly higher.
        AddSavedMappingMatches(query, semanticSearch, compactCode, byCode, preparedQuery, scored);

        IEnumerable<PreparedCatalogEntry> candidates = _preparedCatalog;
        if (!byCode && preparedQuery is not null)
            candidates = GetCatalogCandidates(preparedQuery, cancellationToken);

        foreach (var prepared in candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var entry = prepared.Entry;
            double score;
            string source;
            if (byCode)
            {
                // The prefix score is 100 minus the number of unmatched digits: "1234" against
                // "12345678" scores 96, and a full eight-digit match scores 100.
                score = entry.Code.StartsWith(compactCode, StringComparison.OrdinalIgnoreCase) ? 100 - Math.Max(0, entry.Code.Length - compactCode.Length) : 0;
                source = "Your CN catalogue";
            }
            else
            {
                var commodityGuard = ProductClassificationGuard.Evaluate(interpretation, entry.Description);
                // Entries that the guard disallows for this interpretation are skipped entirely;
                // for allowed entries its Bonus is added to the text score.
                if (!commodityGuard.Allowed) continue;
                var exactToken = SmartTextSimilarity(preparedQuery!, prepared.Text);
                var prefixToken = PrefixTokenSimilarity(preparedQuery!, prepared.Text);
                score = Math.Max(exactToken, prefixToken);
                score += commodityGuard.Bonus;
                // The label tells which measure produced the score; when both are equal the
                // context label is used.
                source = prefixToken > exactToken ? "Live prefix match • your CN catalogue" : "Context match • your CN catalogue";
            }

            if (score <= 0) continue;
            var candidate = new CnSearchResult
            {
                Code = entry.Code,
                Description = entry.Description,
                Score = Math.Round(score, 1),
                Source = source,
                InterpretedAs = interpretation.UnderstoodAs,
                SearchText = semanticSearch
            };
            if (!scored.TryGetValue(entry.Code, out var existing) || candidate.Score > existing.Score) scored[entry.Code] = candidate;
        }

        // At least 40 results are kept for the cache, so a later call for the same query with a
        // different max up to 40 can reuse it.
        var sorted = scored.Values.Where(x => x.Score > 0).OrderByDescending(x => x.Score).ThenBy(x => x.Code).Take(Math.Max(max, 40)).ToList();
        if (_searchCache.Count >= SearchCacheLimit) _searchCache.Clear();
        _searchCache[cacheKey] = sorted.Select(CloneResult).ToList();
        return sorted.Take(max).ToList();
    }

    /// <summary>
    /// For each query token, entries indexed under that exact token are added. A token of two or
    /// more characters with no exact hit is treated as a prefix and expanded over indexed tokens,
    /// shortest first, until 1800 distinct codes are gathered. A token with neither kind of hit
    /// adds nothing. For example "GING" collects entries indexed under "GINGER" before those under
    /// longer tokens.
    /// </summary>
    private IEnumerable<PreparedCatalogEntry> GetCatalogCandidates(
        PreparedText query,
        CancellationToken cancellationToken)
    {
        // Token inversion avoids scanning the whole catalogue for each keystroke.
        // Unknown misspellings used to fall back to the complete catalogue, which
        // made the live picker feel frozen on a full CN catalogue.
        var candidates = new Dictionary<string, PreparedCatalogEntry>(StringComparer.Ordinal);
        foreach (var queryToken in query.Tokens)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (_catalogTokenIndex.TryGetValue(queryToken, out var exact))
            {
                foreach (var entry in exact) candidates.TryAdd(entry.Entry.Code, entry);
                continue;
            }

            if (queryToken.Length >= 2)
            {
                foreach (var pair in _catalogTokenIndex
                             .Where(x => x.Key.StartsWith(queryToken, StringComparison.OrdinalIgnoreCase))
                             .OrderBy(x => x.Key.Length)
                             .ThenBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    foreach (var entry in pair.Value)
                    {
                        candidates.TryAdd(entry.Entry.Code, entry);
                        // The cap is checked only while expanding prefixes, so exact-token hits
                        // alone can exceed 1800 candidates.
                        if (candidates.Count >= 1800) return candidates.Values;
                    }
                }
            }
        }

        return candidates.Values;
    }

    /// <summary>
    /// Each query token takes its best candidate token that it prefixes, scored 72 plus up to 25 in
    /// proportion to how much of that token it covers. The average is scaled by the share of query
    /// tokens that matched. For example "GING" against "GINGER" gives 72 + 25×4/6 ≈ 88.7, which
    /// halves to about 44.3 when a second query token finds nothing. An exact token scores 97.
    /// </summary>
    private static double PrefixTokenSimilarity(PreparedText query, PreparedText candidate)
    {
        if (query.Tokens.Count == 0 || candidate.Tokens.Count == 0) return 0;
        var matches = new List<double>();
        foreach (var queryToken in query.Tokens)
        {
            var best = candidate.Tokens
                .Where(x => x.StartsWith(queryToken, StringComparison.OrdinalIgnoreCase))
                .Select(x => 72d + Math.Min(25d, 25d * queryToken.Length / Math.Max(1, x.Length)))
                .DefaultIfEmpty(0)
                .Max();
            if (best > 0) matches.Add(best);
        }
        if (matches.Count == 0) return 0;
        var coverage = (double)matches.Count / query.Tokens.Count;
        return matches.Average() * coverage;
    }

    /// <summary>
    /// Scans every current-year mapping with a valid code directly, not through the indexes, and
    /// scores it either as a code prefix or as text. Rows scoring under 35 are dropped. The rest
    /// compete with catalogue entries by code.
    /// </summary>
    private void AddSavedMappingMatches(string originalQuery, string semanticSearch, string compactCode, bool byCode, PreparedText? preparedQuery, Dictionary<string, CnSearchResult> scored)
    {
        var normalizedOriginal = NormalizeIdentity(originalQuery);

        foreach (var mapping in _learned.Where(x => x.CnYear == _settings.CnYear).Where(MappingIsAvailable))
        {
            double score;
            if (byCode)
            {
                score = mapping.Code.StartsWith(compactCode, StringComparison.Ordinal) ? 100 - Math.Max(0, mapping.Code.Length - compactCode.Length) : 0;
            }
            else
            {
                var invoiceText = mapping.InvoiceItemText;
                var savedName = NormalizeIdentity(invoiceText);
                if (!string.IsNullOrWhiteSpace(normalizedOriginal) && string.Equals(savedName, normalizedOriginal, StringComparison.Ordinal))
                {
                    // An approved exact product wording must beat broader
                    // context rows. Otherwise CHINA GINGER keeps reopening as
                    // CHINA GINGER PASTE simply because it was learned later.
                    score = 100;
                }
                else
                {
                    // The similarity text combines invoice wording, stored meaning, description
                    // and the code itself, so a query may match any of them.
                    var searchable = string.Join(" ", new[] { invoiceText, mapping.InterpretedAs, mapping.Description, mapping.Code }.Where(x => !string.IsNullOrWhiteSpace(x)));
                    score = preparedQuery is null ? 0 : SmartTextSimilarity(preparedQuery, PrepareText(searchable));

                    // Containment in either direction, for example a query of "CHINA GINGER"
                    // against saved "CHINA GINGER PASTE", lifts the score to at least 96, which
                    // stays below the 100 kept for an exact name.
                    if (!string.IsNullOrWhiteSpace(normalizedOriginal) && (savedName.Contains(normalizedOriginal, StringComparison.Ordinal) || normalizedOriginal.Contains(savedName, StringComparison.Ordinal)))
                        score = Math.Max(score, 96);
                }
            }

            if (score < 35) continue;
            // The result shows the saved invoice wording, followed by the stored description after
            // a dash when there is one.
            var display = $"{mapping.InvoiceItemText}{(string.IsNullOrWhiteSpace(mapping.Description) ? "" : " — " + mapping.Description)}";
            var candidate = new CnSearchResult { Code = mapping.Code, Description = display, Score = Math.Round(score, 1), Source = "Saved CN mapping", InterpretedAs = mapping.InterpretedAs, SearchText = semanticSearch };
            if (!scored.TryGetValue(mapping.Code, out var existing) || candidate.Score > existing.Score) scored[mapping.Code] = candidate;
        }
    }

    /// <summary>
    /// Interprets the description here and forwards to the full Suggest.
    /// </summary>
    public CnSearchResult? Suggest(string supplierVatOrName, string description) =>
        Suggest(supplierVatOrName, description, GroceryProductInterpreter.Interpret(description, 0m));

    /// <summary>
    /// Tries saved approvals from most to least specific. First the exact supplier and item row at
    /// 100, then the same item from any supplier at 98, the same supplier and meaning at 96, and
    /// the same meaning across suppliers at 93. Only then does it fall back to catalogue search.
    /// Every learned step requires a user-approved source and an eight-digit code. Returns null
    /// when nothing is confident enough.
    /// </summary>
    public CnSearchResult? Suggest(
        string supplierVatOrName,
        string description,
        GroceryProductInterpretation interpretation)
    {
        var supplierKey = NormalizeIdentity(supplierVatOrName);
        var itemKey = ApprovedNameKey(description);
        var semanticKey = interpretation.ConceptKey;

        // The same supplier and same complete item text always wins. This makes
        // a human correction immediately consistent before and after save.
        _learnedExactSupplierItem.TryGetValue(LearnedKey(_settings.CnYear, supplierKey, itemKey), out var exactSameSupplierItem);
        if (exactSameSupplierItem is not null &&
            MappingSources.IsUserApproved(exactSameSupplierItem.Source) &&
            MappingIsAvailable(exactSameSupplierItem))
        {
            // The exact row is returned even when it conflicts with the current interpretation;
            // the Source text then asks for review and names the conflict.
            var exactResult = LearnedResult(exactSameSupplierItem, 100, "Previously approved for this exact supplier/item", interpretation);
            if (!MappingStateCompatible(exactSameSupplierItem, interpretation, out var exactConflict))
                exactResult.Source = "Previously approved • review required: " + exactConflict;
            return exactResult;
        }

        // The same saved item text is reused across suppliers when it is
        // compatible with the current product interpretation.
        _learnedByItem.TryGetValue(LearnedKey(_settings.CnYear, itemKey), out var byItem);
        // The list is newest first after a rebuild, so the first compatible approved row is
        // normally the latest one.
        var strongItemMatch = byItem?
            .Where(x => MappingSources.IsUserApproved(x.Source))
            .Where(MappingIsAvailable)
            .FirstOrDefault(x => MappingStateCompatible(x, interpretation, out _));
        if (strongItemMatch is not null)
            return LearnedResult(strongItemMatch, 98, "Previously approved for the exact same item text", interpretation);

        if (!string.IsNullOrWhiteSpace(semanticKey))
        {
            _learnedSemanticSupplier.TryGetValue(LearnedKey(_settings.CnYear, supplierKey, semanticKey), out var sameSupplierSemantic);
            if (sameSupplierSemantic is not null &&
                MappingSources.IsUserApproved(sameSupplierSemantic.Source) &&
                MappingIsAvailable(sameSupplierSemantic) &&
                MappingStateCompatible(sameSupplierSemantic, interpretation, out _))
                return LearnedResult(sameSupplierSemantic, 96, "Learned from similar wording for this supplier", interpretation);

            _learnedBySemantic.TryGetValue(LearnedKey(_settings.CnYear, semanticKey), out var bySemantic);
            bySemantic ??= [];
            var compatibleMatches = bySemantic
                .Where(x => MappingSources.IsUserApproved(x.Source))
                .Where(MappingIsAvailable)
                .Where(x => MappingStateCompatible(x, interpretation, out _))
                .ToList();
            // Used only when every compatible approved row agrees on one code. Two rows that both
            // carry the same code give 93; rows split between two codes fall through to search.
            if (compatibleMatches.Select(x => x.Code).Distinct(StringComparer.Ordinal).Count() == 1 && compatibleMatches.Count > 0)
                return LearnedResult(compatibleMatches[0], 93, "Learned from similar product wording", interpretation);
        }

        // Only three results are needed to judge the leader and its margin.
        var results = SearchPrepared(description, 3, interpretation, CancellationToken.None);
        // Search is accepted only with a top score of at least 72 and a lead of at least 4 over a
        // different code. For example 80 against 77 returns null, while 80 against 75 returns the
        // top result.
        if (results.Count == 0 || results[0].Score < 72) return null;
        if (results.Count > 1 && results[0].Score - results[1].Score < 4 &&
            !string.Equals(results[0].Code, results[1].Code, StringComparison.Ordinal)) return null;
        return results[0];
    }

    /// <summary>
    /// Only an eight-digit code is required; a null Code is treated as empty and rejected.
    /// </summary>
    private bool MappingIsAvailable(LearnedCnMapping mapping) =>
        mapping is not null && Regex.IsMatch(mapping.Code ?? "", @"^\d{8}$");

    /// <summary>
    /// A code found in the catalogue is checked against its catalogue description. A missing code
    /// fails while an imported catalogue is active. Without one, the stored description is checked
    /// instead, and an empty stored description counts as compatible. conflict holds the reason
    /// text, or "" when compatible.
    /// </summary>
    private bool MappingStateCompatible(
        LearnedCnMapping mapping,
        GroceryProductInterpretation interpretation,
        out string conflict)
    {
        conflict = "";
        if (!_catalogByCode.TryGetValue(mapping.Code, out var entry))
        {
            if (HasUserCatalog)
            {
                conflict = "CN code is not present in the currently imported catalogue";
                return false;
            }
            var storedDescription = mapping.Description ?? "";
            if (string.IsNullOrWhiteSpace(storedDescription)) return true;
            var storedCheck = ProductClassificationGuard.Evaluate(interpretation, storedDescription);
            if (storedCheck.Allowed) return true;
            conflict = storedCheck.Reason;
            return false;
        }

        var classification = ProductClassificationGuard.Evaluate(interpretation, entry.Description);
        if (classification.Allowed) return true;
        conflict = classification.Reason;
        return false;
    }

    /// <summary>
    /// The description prefers the current catalogue text, then the mapping's stored description,
    /// then a fixed placeholder. InterpretedAs prefers the stored meaning over the current
    /// interpretation.
    /// </summary>
    private CnSearchResult LearnedResult(
        LearnedCnMapping mapping,
        double score,
        string source,
        GroceryProductInterpretation interpretation)
    {
        _catalogByCode.TryGetValue(mapping.Code, out var entry);
        return new CnSearchResult
        {
            Code = mapping.Code,
            Description = entry?.Description ?? (!string.IsNullOrWhiteSpace(mapping.Description)
                ? mapping.Description
                : "Previously approved CN code"),
            Score = score,
            Source = source,
            InterpretedAs = !string.IsNullOrWhiteSpace(mapping.InterpretedAs)
                ? mapping.InterpretedAs
                : interpretation.UnderstoodAs,
            SearchText = interpretation.SearchText
        };
    }

    /// <summary>
    /// Used to restore codes without fuzzy matching. An approved exact supplier and item row wins
    /// and has its usage touched; otherwise the supplier-independent lookup below decides. Unlike
    /// Suggest, no compatibility check is made here.
    /// </summary>
    public CnSearchResult? GetPreviouslyApproved(string supplierVatOrName, string description)
    {
        var supplierKey = NormalizeIdentity(supplierVatOrName);
        var itemKey = ApprovedNameKey(description);

        // Normal startup restoration is deliberately exact. A blob of
        // "TEA, GREEN" must never inherit classification because an older row
        // contains GREEN or TEA somewhere inside a different product name.
        _learnedExactSupplierItem.TryGetValue(LearnedKey(_settings.CnYear, supplierKey, itemKey), out var exactSameSupplierItem);
        // The interpretation only fills SearchText and the fallback InterpretedAs of the returned
        // result.
        var interpretationForIdentity = GroceryProductInterpreter.Interpret(description, 0m);
        if (exactSameSupplierItem is not null &&
            MappingSources.IsUserApproved(exactSameSupplierItem.Source) &&
            MappingIsAvailable(exactSameSupplierItem))
        {
            TouchMappingUsage(exactSameSupplierItem);
            return LearnedResult(exactSameSupplierItem, 100, "Exact saved product name", interpretationForIdentity);
        }

        return GetUnambiguousPreviouslyApproved(description);
    }

    /// <summary>
    /// Resolves an exact product name from the in-memory saved mappings,
    /// regardless of supplier. Returns null when approved rows for the same
    /// name disagree on the CN code.
    /// </summary>
    public CnSearchResult? GetUnambiguousPreviouslyApproved(string description)
    {
        var itemKey = ApprovedNameKey(description);
        if (string.IsNullOrWhiteSpace(itemKey)) return null;
        _learnedByItem.TryGetValue(LearnedKey(_settings.CnYear, itemKey), out var sameItem);
        var interpretationForIdentity = GroceryProductInterpreter.Interpret(description, 0m);
        if (sameItem is null || sameItem.Count == 0) return null;

        var approved = sameItem
            .Where(x => MappingSources.IsUserApproved(x.Source))
            .Where(MappingIsAvailable)
            .Where(x => string.Equals(x.ItemKey, itemKey, StringComparison.Ordinal))
            .ToList();
        var codes = approved.Select(x => x.Code).Distinct(StringComparer.Ordinal).ToList();
        // For example two approved rows for the same name with one shared code return the first,
        // newest row and touch its usage; rows that disagree on the code return null.
        if (codes.Count == 1 && approved.Count > 0)
        {
            TouchMappingUsage(approved[0]);
            return LearnedResult(approved[0], 100, "Exact saved product name", interpretationForIdentity);
        }

        return null;
    }


    /// <summary>
    /// Reads _learned directly rather than the indexes. It returns current-year approved rows for
    /// the same normalized name whose code differs from proposedCode, newest first, and an empty
    /// list when the description normalizes to nothing.
    /// </summary>
    public IReadOnlyList<LearnedCnMapping> GetConflictingExactNameMappings(string description, string proposedCode)
    {
        var itemKey = ApprovedNameKey(description);
        if (string.IsNullOrWhiteSpace(itemKey)) return [];
        return _learned
            .Where(x => x.CnYear == _settings.CnYear)
            .Where(x => MappingSources.IsUserApproved(x.Source))
            .Where(MappingIsAvailable)
            .Where(x => string.Equals(x.ItemKey, itemKey, StringComparison.Ordinal))
            .Where(x => !string.Equals(x.Code, proposedCode, StringComparison.Ordinal))
            .OrderByDescending(x => x.UpdatedAt)
            .ToList();
    }


    private void TouchMappingUsage(LearnedCnMapping mapping)
    {
        var now = DateTime.Now;
        // Write at most once a day to avoid a write on every startup re-check.
        if (mapping.UpdatedAt >= now.AddDays(-1)) return;
        // The in-memory row is updated too, but the indexes are not re-sorted, so list order
        // changes only at the next rebuild.
        mapping.UpdatedAt = now;
        _storage.TouchLearnedMappingUsage(mapping, now);
    }

    /// <summary>
    /// Records an approval. A blank description or code, or a code that is not eight digits,
    /// returns silently. A code that ContainsCode rejects throws. An existing exact supplier and
    /// item row with the same code is refreshed; otherwise a new locked, user-approved row is
    /// created and added to the indexes in place.
    /// </summary>
    public void Remember(
        string supplierVatOrName,
        string description,
        string code,
        GroceryProductInterpretation? confirmedInterpretation = null)
    {
        if (string.IsNullOrWhiteSpace(description) || string.IsNullOrWhiteSpace(code)) return;
        if (!Regex.IsMatch(code, @"^\d{8}$")) return;
        if (!ContainsCode(code))
            throw new InvalidOperationException("CN " + code + " is not available in the imported catalogue.");
        var supplierKey = NormalizeIdentity(supplierVatOrName);
        var itemKey = ApprovedNameKey(description);

        _learnedExactSupplierItem.TryGetValue(LearnedKey(_settings.CnYear, supplierKey, itemKey), out var existing);
        var confirmed = confirmedInterpretation ?? GroceryProductInterpreter.Interpret(description, 0m);
        if (existing is not null)
        {
            // Pressing Enter is approval of the currently selected CN code.
            // Keep the visible code, but persist the exact human-confirmed
            // commodity context so "CHINA GINGER" becomes ginger rather than
            // preserving older "Canned Other Vegetables" text.
            if (!string.Equals(existing.Code, code, StringComparison.Ordinal)) return;
            var oldSemanticKey = existing.SemanticKey;
            existing.UpdatedAt = DateTime.Now;
            existing.IsLocked = true;
            // Filled only when blank, so the first wording recorded for the row is kept.
            if (string.IsNullOrWhiteSpace(existing.OriginalItemText)) existing.OriginalItemText = description;
            if (!string.IsNullOrWhiteSpace(confirmed.ConceptKey)) existing.SemanticKey = confirmed.ConceptKey;
            if (!string.IsNullOrWhiteSpace(confirmed.UnderstoodAs)) existing.InterpretedAs = confirmed.UnderstoodAs;
            _storage.SaveLearnedMappings([existing]);
            _searchCache.Clear();
            // A newly learned alias changes query expansion, so the alias index is rebuilt. The
            // learned maps are rebuilt only when the semantic key changed, because two of them are
            // keyed by it.
            if (LearnCorrectedProductWording(description, confirmedInterpretation, confirmed))
                RefreshLearnedDictionaryIndex();
            if (!string.Equals(oldSemanticKey, existing.SemanticKey, StringComparison.OrdinalIgnoreCase))
                BuildLearnedIndexes();
            return;
        }

        _catalogByCode.TryGetValue(code, out var entry);
        var now = DateTime.Now;
        // A catalogue description is stored when the code is known; otherwise placeholder text is
        // stored.
        var mapping = new LearnedCnMapping
        {
            SupplierKey = supplierKey,
            ItemKey = itemKey,
            OriginalItemText = description,
            SemanticKey = confirmed.ConceptKey,
            InterpretedAs = confirmed.UnderstoodAs,
            Code = code,
            Description = entry?.Description ?? "Previously approved manually",
            CnYear = _settings.CnYear,
            IsLocked = true,
            Source = "UserApproved",
            CreatedAt = now,
            UpdatedAt = now
        };
        // The row joins _learned before it is saved and indexed, so scans of _learned such as
        // AddSavedMappingMatches see it right away.
        _learned.Add(mapping);
        _storage.SaveLearnedMappings([mapping]);
        if (LearnCorrectedProductWording(description, confirmedInterpretation, confirmed))
            RefreshLearnedDictionaryIndex();
        AddLearnedMappingToIndexes(mapping);
    }

    private void AddLearnedMappingToIndexes(LearnedCnMapping mapping)
    {
        // Rows for another year or without an eight-digit code never enter the indexes, matching
        // the filter used by BuildLearnedIndexes.
        if (mapping.CnYear != _settings.CnYear || !MappingIsAvailable(mapping)) return;
        // A newly approved row should apply immediately when the user resumes
        // editing that field. Updating every item/semantic map in place is
        // cheaper than rebuilding the full catalogue indexes.
        _searchCache.Clear();
        // The new row replaces any earlier exact and supplier-semantic entries, while in the item
        // and semantic lists it is appended at the end.
        _learnedExactSupplierItem[LearnedKey(mapping.CnYear, mapping.SupplierKey, mapping.ItemKey)] = mapping;

        var itemKey = LearnedKey(mapping.CnYear, mapping.ItemKey);
        if (!_learnedByItem.TryGetValue(itemKey, out var byItem)) _learnedByItem[itemKey] = byItem = [];
        if (!byItem.Contains(mapping)) byItem.Add(mapping);

        if (string.IsNullOrWhiteSpace(mapping.SemanticKey)) return;
        _learnedSemanticSupplier[LearnedKey(mapping.CnYear, mapping.SupplierKey, mapping.SemanticKey)] = mapping;
        var semanticKey = LearnedKey(mapping.CnYear, mapping.SemanticKey);
        if (!_learnedBySemantic.TryGetValue(semanticKey, out var bySemantic)) _learnedBySemantic[semanticKey] = bySemantic = [];
        if (!bySemantic.Contains(mapping)) bySemantic.Add(mapping);
    }

    /// <summary>
    /// Learns an alias only when the caller passed an explicit interpretation with search text
    /// whose concept differs from what the raw description alone yields. The stable wording must
    /// have at least two tokens. Returns true when an alias was saved, so the caller knows to
    /// refresh the alias index.
    /// </summary>
    private bool LearnCorrectedProductWording(
        string rawDescription,
        GroceryProductInterpretation? explicitlyConfirmed,
        GroceryProductInterpretation confirmed)
    {
        if (explicitlyConfirmed is null || string.IsNullOrWhiteSpace(confirmed.SearchText)) return false;
        var oldConcept = GroceryProductInterpreter.Interpret(rawDescription, 0m).ConceptKey;
        if (string.Equals(oldConcept, confirmed.ConceptKey, StringComparison.OrdinalIgnoreCase)) return false;

        // Learn the stable product wording as an alias for the confirmed
        // search text. Invoice allocation details deliberately do not
        // become part of this product alias.
        var stableAlias = GroceryProductInterpreter.StableProductWording(rawDescription);
        if (GroceryProductInterpreter.Tokenize(stableAlias).Count < 2) return false;
        _storage.SaveDictionaryAlias(stableAlias, confirmed.SearchText);
        return true;
    }


    /// <summary>
    /// Exact supplier and item lookup only; an unlocked row is treated as absent.
    /// </summary>
    public LearnedCnMapping? GetExactLockedMapping(string supplierVatOrName, string description)
    {
        var supplierKey = NormalizeIdentity(supplierVatOrName);
        var itemKey = ApprovedNameKey(description);
        _learnedExactSupplierItem.TryGetValue(LearnedKey(_settings.CnYear, supplierKey, itemKey), out var mapping);
        return mapping?.IsLocked == true ? mapping : null;
    }


    /// <summary>
    /// A null or non-eight-digit code throws, as does the lack of a locked exact row. The meaning
    /// used is the caller's interpretation or a fresh one of the description.
    /// </summary>
    public void Remap(
        string supplierVatOrName,
        string description,
        string newCode,
        GroceryProductInterpretation? confirmedInterpretation = null)
    {
        if (!Regex.IsMatch(newCode ?? "", @"^\d{8}$")) throw new InvalidOperationException("CN code must contain exactly 8 digits.");
        var existing = GetExactLockedMapping(supplierVatOrName, description)
            ?? throw new InvalidOperationException("No saved mapping exists for this supplier/item.");
        ApplyExplicitRemap(
            existing,
            newCode,
            confirmedInterpretation ?? GroceryProductInterpreter.Interpret(description, 0m));
    }

    /// <summary>
    /// Same code: nothing happens. Otherwise it builds a replacement row that keeps the identity
    /// fields and CreatedAt, falling back to the existing meaning where the interpretation is
    /// blank. Storage receives both old and new rows. The new values are then copied into the
    /// existing instance, so references already held in _learned stay valid, and everything is
    /// rebuilt because the semantic key may have changed.
    /// </summary>
    private void ApplyExplicitRemap(
        LearnedCnMapping existing,
        string newCode,
        GroceryProductInterpretation interpretation)
    {
        if (string.Equals(existing.Code, newCode, StringComparison.Ordinal)) return;
        if (!ContainsCode(newCode))
            throw new InvalidOperationException("CN " + newCode + " is not available in the imported catalogue.");
        _catalogByCode.TryGetValue(newCode, out var entry);
        var mapping = new LearnedCnMapping
        {
            SupplierKey = existing.SupplierKey,
            ItemKey = existing.ItemKey,
            OriginalItemText = existing.OriginalItemText,
            CnYear = existing.CnYear,
            Code = newCode,
            Description = entry?.Description ?? "User-approved remap",
            SemanticKey = string.IsNullOrWhiteSpace(interpretation.ConceptKey)
                ? existing.SemanticKey
                : interpretation.ConceptKey,
            InterpretedAs = string.IsNullOrWhiteSpace(interpretation.UnderstoodAs)
                ? existing.InterpretedAs
                : interpretation.UnderstoodAs,
            IsLocked = true,
            Source = "UserApproved",
            CreatedAt = existing.CreatedAt,
            UpdatedAt = DateTime.Now
        };

        _storage.ExplicitRemap(existing, mapping);
        existing.Code = mapping.Code;
        existing.Description = mapping.Description;
        existing.SemanticKey = mapping.SemanticKey;
        existing.InterpretedAs = mapping.InterpretedAs;
        existing.IsLocked = true;
        existing.UpdatedAt = mapping.UpdatedAt;
        BuildLearnedIndexes();
    }

    /// <summary>
    /// Returns copies, newest first and across all years, so the caller can edit them without
    /// touching service state; the identity fields let DeleteMapping and UpdateMapping find the
    /// live row again.
    /// </summary>
    public IReadOnlyList<LearnedCnMapping> GetLearnedMappings() =>
        _learned.OrderByDescending(x => x.UpdatedAt).Select(x => new LearnedCnMapping
        {
            SupplierKey = x.SupplierKey,
            OriginalItemText = x.OriginalItemText,
            ItemKey = x.ItemKey,
            SemanticKey = x.SemanticKey,
            InterpretedAs = x.InterpretedAs,
            Code = x.Code,
            Description = x.Description,
            CnYear = x.CnYear,
            UpdatedAt = x.UpdatedAt,
            CreatedAt = x.CreatedAt,
            IsLocked = x.IsLocked,
            Source = x.Source
        }).ToList();

    /// <summary>
    /// Deletes every current-year row for this supplier and item from storage and from memory, and
    /// rebuilds only when something was removed. Returns whether anything was removed.
    /// </summary>
    public bool Forget(string supplierVatOrName, string description)
    {
        var supplierKey = NormalizeIdentity(supplierVatOrName);
        var itemKey = ApprovedNameKey(description);
        var removed = _learned.Where(x => x.SupplierKey == supplierKey && x.ItemKey == itemKey && x.CnYear == _settings.CnYear).ToList();
        foreach (var mapping in removed) _storage.DeleteLearnedMapping(mapping);
        var count = _learned.RemoveAll(x => x.SupplierKey == supplierKey && x.ItemKey == itemKey && x.CnYear == _settings.CnYear);
        if (count > 0) BuildLearnedIndexes();
        return count > 0;
    }

    /// <summary>
    /// The passed mapping may be a copy from GetLearnedMappings; rows are matched by supplier, item
    /// and year. The indexes are always rebuilt.
    /// </summary>
    public void DeleteMapping(LearnedCnMapping mapping)
    {
        _storage.DeleteLearnedMapping(mapping);
        _learned.RemoveAll(x => x.SupplierKey == mapping.SupplierKey && x.ItemKey == mapping.ItemKey && x.CnYear == mapping.CnYear);
        BuildLearnedIndexes();
    }

    /// <summary>
    /// Passes the row's own meaning as the interpretation, so a remap here keeps SemanticKey and
    /// InterpretedAs. An unknown row is ignored silently.
    /// </summary>
    public void UpdateMapping(LearnedCnMapping mapping, string newCode)
    {
        if (!Regex.IsMatch(newCode ?? "", @"^\d{8}$")) throw new InvalidOperationException("CN code must contain exactly 8 digits.");
        var existing = _learned.FirstOrDefault(x => x.SupplierKey == mapping.SupplierKey && x.ItemKey == mapping.ItemKey && x.CnYear == mapping.CnYear);
        if (existing is null) return;

        var interpretation = new GroceryProductInterpretation
        {
            ConceptKey = existing.SemanticKey,
            UnderstoodAs = existing.InterpretedAs
        };
        ApplyExplicitRemap(existing, newCode, interpretation);
    }

    /// <summary>
    /// Re-reads the row's meaning from the user's text while keeping its code. Blank text, text
    /// that yields no concept, or the interpreter's "No clear product meaning detected" reply
    /// throws and leaves the row untouched.
    /// </summary>
    public void CorrectMappingMeaning(LearnedCnMapping mapping, string productMeaning)
    {
        productMeaning = productMeaning?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(productMeaning)) throw new InvalidOperationException("Enter the product meaning, for example Ginger.");
        var existing = _learned.FirstOrDefault(x => x.SupplierKey == mapping.SupplierKey && x.ItemKey == mapping.ItemKey && x.CnYear == mapping.CnYear);
        if (existing is null) throw new InvalidOperationException("The selected mapping could not be found.");

        var interpretation = GroceryProductInterpreter.Interpret(productMeaning, 0m);
        if (string.IsNullOrWhiteSpace(interpretation.ConceptKey) || string.Equals(interpretation.UnderstoodAs, "No clear product meaning detected", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The product meaning could not be understood. Enter a clearer commodity name.");

        existing.SemanticKey = interpretation.ConceptKey;
        existing.InterpretedAs = interpretation.UnderstoodAs;
        existing.IsLocked = true;
        existing.UpdatedAt = DateTime.Now;
        _storage.SaveLearnedMappings([existing]);
        BuildLearnedIndexes();
        _searchCache.Clear();
    }

    /// <summary>
    /// Picks a parser by extension, then normalizes the result: it keeps eight-digit codes that
    /// have a description, collapses whitespace, stamps the current year, keeps the longest
    /// description per code and sorts by code. An empty result throws before storage is touched, so
    /// the previous catalogue stays in place.
    /// </summary>
    public int ImportUserCnFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) throw new FileNotFoundException("The selected CN catalogue file could not be found.", path);
        var ext = Path.GetExtension(path).ToLowerInvariant();
        var imported = ext switch
        {
            ".xlsx" => ImportXlsx(path),
            ".csv" or ".tsv" or ".txt" => ImportDelimited(path),
            ".json" => ImportJson(path),
            _ => throw new InvalidOperationException("Use an Excel (.xlsx), CSV, TSV, TXT or JSON CN catalogue file.")
        };

        imported = imported
            .Where(x => Regex.IsMatch(x.Code ?? "", @"^\d{8}$") && !string.IsNullOrWhiteSpace(x.Description))
            .Select(x => new CnEntry
            {
                Code = x.Code,
                Description = Regex.Replace(x.Description.Trim(), @"\s+", " "),
                Year = _settings.CnYear,
                SupplementaryUnit = x.SupplementaryUnit ?? "",
                ValidToDate = x.ValidToDate ?? ""
            })
            .GroupBy(x => x.Code, StringComparer.Ordinal)
            // Some catalogue format versions contain duplicate/fuller leaf text.
            .Select(g => g.OrderByDescending(x => x.Description.Length).First())
            .OrderBy(x => x.Code)
            .ToList();

        if (imported.Count == 0) throw new InvalidOperationException("No valid 8-digit CN codes with descriptions were found in the selected file.");

        // Storage and meta are written before the in-memory swap and the index rebuild.
        _storage.ReplaceCnCatalog(imported);
        _storage.SetMeta("user_cn_catalog_active", "1");
        _storage.SetMeta("user_cn_catalog_filename", Path.GetFileName(path));
        _storage.SetMeta("user_cn_catalog_imported_utc", DateTime.UtcNow.ToString("O"));
        _storage.SetMeta("user_cn_catalog_count", imported.Count.ToString(CultureInfo.InvariantCulture));
        _storage.SetMeta("user_cn_catalog_year", _settings.CnYear.ToString(CultureInfo.InvariantCulture));
        _userCatalogActive = true;
        _catalog = imported;
        _searchCache.Clear();
        BuildSearchIndexes();
        return _catalog.Count;
    }

    /// <summary>
    /// Clears the stored catalogue and its meta fields. Afterwards ContainsCode accepts any
    /// eight-digit code again and MappingStateCompatible falls back to stored descriptions.
    /// </summary>
    public void RemoveUserCnCatalog()
    {
        _storage.ClearCnCatalog();
        _storage.SetMeta("user_cn_catalog_active", "0");
        _storage.SetMeta("user_cn_catalog_filename", "");
        _storage.SetMeta("user_cn_catalog_imported_utc", "");
        _storage.SetMeta("user_cn_catalog_count", "0");
        _userCatalogActive = false;
        _catalog.Clear();
        _searchCache.Clear();
        BuildSearchIndexes();
    }

    private List<CnEntry> ImportJson(string path)
    {
        // Be tolerant of common source layouts including {"data": [...]},
        // arrays, or a single object.
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var result = new List<CnEntry>();
            // Property names are upper-cased and non-alphanumeric runs become spaces, so "cn_code"
            // becomes "CN CODE". The first matching property of each kind wins. Non-string values
            // use their JSON text, so a numeric 1234567 becomes "1234567" and is padded to
            // "01234567".
            void ReadObject(JsonElement obj)
            {
                if (obj.ValueKind != JsonValueKind.Object) return;
                string code = "", desc = "", unit = "";
                foreach (var p in obj.EnumerateObject())
                {
                    var key = Regex.Replace(p.Name.ToUpperInvariant(), @"[^A-Z0-9]+", " ").Trim();
                    var val = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() ?? "" : p.Value.ToString();
                    if (string.IsNullOrWhiteSpace(code) && (key.Contains("CN CODE") || key.Contains("HS CODE") || key == "CODE" || key == "CN")) code = NormalizeCnCodeText(val);
                    if (string.IsNullOrWhiteSpace(desc) && (key.Contains("DESCRIPTION") || key.Contains("DESIGNATION") || key.Contains("COMMODITY"))) desc = val.Trim();
                    if (string.IsNullOrWhiteSpace(unit) && key.Contains("SUPPLEMENT") && key.Contains("UNIT")) unit = val.Trim();
                }
                if (Regex.IsMatch(code, @"^\d{8}$") && !string.IsNullOrWhiteSpace(desc))
                    result.Add(new CnEntry { Code = code, Description = desc, Year = _settings.CnYear, SupplementaryUnit = unit });
            }
            // A root array is read item by item. On a root object every array-valued property is
            // read, and when there is none the object itself is read as one entry. Arrays nested
            // deeper are not searched.
            if (doc.RootElement.ValueKind == JsonValueKind.Array)
                foreach (var x in doc.RootElement.EnumerateArray()) ReadObject(x);
            else if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                bool foundArray = false;
                foreach (var prop in doc.RootElement.EnumerateObject())
                    if (prop.Value.ValueKind == JsonValueKind.Array)
                    {
                        foundArray = true;
                        foreach (var x in prop.Value.EnumerateArray()) ReadObject(x);
                    }
                if (!foundArray) ReadObject(doc.RootElement);
            }
            return result;
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException("The selected JSON file is not valid JSON.", ex);
        }
    }

    /// <summary>
    /// For each worksheet it finds a header row among the first 40 used rows and locates the
    /// columns from it. Each later row yields a code and a description. Two-, four- and six-digit
    /// headings are remembered, and eight-digit leaves are emitted with their matching ancestors.
    /// </summary>
    private List<CnEntry> ImportXlsx(string path)
    {
        var result = new List<CnEntry>();
        using var wb = new XLWorkbook(path);
        foreach (var ws in wb.Worksheets)
        {
            var used = ws.RangeUsed();
            if (used is null) continue;
            var rows = used.Rows().ToList();
            // The header must have a cell naming a description and a cell mentioning a code;
            // without one, every used row is treated as data.
            var header = rows.Take(40).FirstOrDefault(row =>
            {
                var vals = row.Cells().Select(c => c.GetFormattedString().Trim().ToUpperInvariant()).ToList();
                // The header row names a description column and a code column.
                return vals.Any(v => v.Contains("DESCRIPTION") || v.Contains("DESIGNATION") || v.Contains("COMMODITY")) &&
                       vals.Any(v => v.Contains("CODE") || v.Contains("CN"));
            });
            int codeCol = 0, descCol = 0, validCol = 0, unitCol = 0;
            if (header is not null)
            {
                // Prefer a column named CN CODE/HS CODE; the first matching
                // column of each kind wins.
                foreach (var cell in header.Cells())
                {
                    var v = Regex.Replace(cell.GetFormattedString().Trim().ToUpperInvariant(), @"[^A-Z0-9]+", " ").Trim();
                    if (codeCol == 0 && (v.Contains("CN CODE") || v.Contains("HS CODE") || v == "CODE" || v == "CN" || v.Contains("COMMODITY CODE"))) codeCol = cell.Address.ColumnNumber;
                    if (descCol == 0 && (v.Contains("DESCRIPTION") || v.Contains("DESIGNATION") || v.Contains("COMMODITY DESCRIPTION"))) descCol = cell.Address.ColumnNumber;
                    if (validCol == 0 && v.Contains("VALID") && v.Contains("TO")) validCol = cell.Address.ColumnNumber;
                    if (unitCol == 0 && v.Contains("SUPPLEMENT") && v.Contains("UNIT")) unitCol = cell.Address.ColumnNumber;
                }
            }

            // CN exports are hierarchical: a leaf description may need its
            // ancestors, e.g. GINGER sits below Other vegetables and Mixtures
            // of vegetables. Without this context the learned product is wrong.
            var lineage = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var row in rows)
            {
                // Rows at or above the header are skipped, so title lines above it never become
                // entries.
                if (header is not null && row.RowNumber() <= header.RowNumber()) continue;
                var currentValidTo = validCol > 0 ? ws.Cell(row.RowNumber(), validCol).GetFormattedString().Trim() : "";
                // Rows with any valid-to value are skipped, so every entry emitted here carries an
                // empty ValidToDate.
                if (!string.IsNullOrWhiteSpace(currentValidTo)) continue;
                var cells = row.Cells().ToList();
                var values = cells.Select(c => c.GetFormattedString().Trim()).ToList();
                // With a code column the hierarchy normalizer accepts heading codes too. Without
                // one, or when that cell is empty, the first cell holding an eight-digit code is
                // used, so headings are recognised only through a code column.
                var hierarchyCode = codeCol > 0 ? NormalizeCnHierarchyCode(ws.Cell(row.RowNumber(), codeCol)) : "";
                int codeIndex = -1;
                if (string.IsNullOrWhiteSpace(hierarchyCode))
                {
                    // Fallback for simple tables or notes.
                    for (int i = 0; i < cells.Count; i++)
                    {
                        var candidateCode = NormalizeCnCode(cells[i]);
                        if (Regex.IsMatch(candidateCode, @"^\d{8}$"))
                        {
                            hierarchyCode = candidateCode;
                            codeIndex = i;
                            break;
                        }
                    }
                }
                else
                {
                    // Finds where the code sits among the row's values, so the description
                    // fallback can look to its right.
                    codeIndex = values.FindIndex(x => NormalizeCnHierarchyCodeText(x).Equals(hierarchyCode, StringComparison.Ordinal));
                }
                if (string.IsNullOrWhiteSpace(hierarchyCode)) continue;

                var rawDesc = descCol > 0 ? ws.Cell(row.RowNumber(), descCol).GetFormattedString().Trim() : "";
                // Without a description column, the longest non-empty cell after the code that is
                // neither a plain number nor date-like is used. For example cells "12345678",
                // "kg", "Fresh roots", "3.5" give "Fresh roots". When the code position is
                // unknown, the first cell is skipped.
                if (string.IsNullOrWhiteSpace(rawDesc))
                {
                    var afterCode = codeIndex >= 0 ? codeIndex : 0;
                    rawDesc = values.Skip(afterCode + 1).Where(x => !string.IsNullOrWhiteSpace(x) &&
                        !Regex.IsMatch(x, @"^[-+]?\d+(?:[.,]\d+)?$") &&
                        !Regex.IsMatch(x, @"^\d{1,2}[./-]\d{1,2}[./-]\d{2,4}$"))
                        .OrderByDescending(x => x.Length).FirstOrDefault() ?? "";
                }
                // Collapses whitespace and strips leading and trailing spaces, hyphens, en dashes
                // and em dashes.
                rawDesc = Regex.Replace(rawDesc, @"\s+", " ").Trim(' ', '-', '–', '—');
                if (string.IsNullOrWhiteSpace(rawDesc)) continue;

                int level = hierarchyCode.Length;
                // A heading overwrites any earlier heading with the same code; lineage lives for
                // one worksheet.
                if (level is 2 or 4 or 6)
                    lineage[hierarchyCode] = rawDesc;
                else if (hierarchyCode.Length == 8)
                {
                    // Ancestors are chosen by code prefix, shortest first, so headings from other
                    // branches never attach. Repeated text is dropped ignoring case. Headings "12"
                    // = "A", "1234" = "B" and leaf "12345678" = "C" give "A › B › C".
                    var ancestors = lineage
                        .Where(x => x.Key.Length < 8 && hierarchyCode.StartsWith(x.Key, StringComparison.Ordinal))
                        .OrderBy(x => x.Key.Length)
                        .Select(x => x.Value)
                        .Append(rawDesc)
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    var contextualDesc = string.Join(" › ", ancestors);
                    var leafUnit = unitCol > 0 ? ws.Cell(row.RowNumber(), unitCol).GetFormattedString().Trim() : "";
                    result.Add(new CnEntry { Code = hierarchyCode, Description = contextualDesc, Year = _settings.CnYear, SupplementaryUnit = leafUnit, ValidToDate = currentValidTo });
                }
            }
        }
        return result;
    }

    /// <summary>
    /// The formatted text is tried first. A whole-number numeric cell is used only when the text
    /// gives no valid length; it is then padded by one zero when its length is odd and kept only at
    /// 2, 4, 6 or 8 digits.
    /// </summary>
    private static string NormalizeCnHierarchyCode(IXLCell cell)
    {
        var text = NormalizeCnHierarchyCodeText(cell.GetFormattedString());
        if (!string.IsNullOrWhiteSpace(text)) return text;
        if (cell.DataType == XLDataType.Number)
        {
            var number = cell.GetDouble();
            if (number >= 0 && number <= 99_999_999 && Math.Abs(number - Math.Round(number)) < 0.000001)
            {
                string formatted = ((long)Math.Round(number)).ToString(CultureInfo.InvariantCulture);
                if (formatted.Length is 1 or 3 or 5 or 7) formatted = "0" + formatted;
                return formatted.Length is 2 or 4 or 6 or 8 ? formatted : "";
            }
        }
        return "";
    }

    /// <summary>
    /// Keeps digits only and restores one lost leading zero: "1234 56 78" gives "12345678", "123"
    /// gives "0123", and "123456789" gives "".
    /// </summary>
    private static string NormalizeCnHierarchyCodeText(string? value)
    {
        var text = value?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(text)) return "";
        var digits = Regex.Replace(text, @"\D", "");
        if (digits.Length is 1 or 3 or 5 or 7) digits = "0" + digits;
        return digits.Length is 2 or 4 or 6 or 8 ? digits : "";
    }

    /// <summary>
    /// A whole-number numeric cell is zero-padded to eight digits, so 1234567 becomes "01234567";
    /// other cells go through the text rule, which restores at most one zero.
    /// </summary>
    private static string NormalizeCnCode(IXLCell cell)
    {
        if (cell.DataType == XLDataType.Number)
        {
            var number = cell.GetDouble();
            if (number >= 0 && number <= 99_999_999 && Math.Abs(number - Math.Round(number)) < 0.000001)
                return ((long)Math.Round(number)).ToString("D8", CultureInfo.InvariantCulture);
        }
        return NormalizeCnCodeText(cell.GetFormattedString());
    }

    /// <summary>
    /// Only seven or eight digits survive: "1234 5678" gives "12345678", seven digits gain a
    /// leading zero, and any other count gives "".
    /// </summary>
    private static string NormalizeCnCodeText(string? value)
    {
        var digits = Regex.Replace(value ?? "", @"\D", "");
        if (digits.Length == 7) digits = "0" + digits;
        return digits.Length == 8 ? digits : "";
    }

    /// <summary>
    /// Each line's first run of exactly eight digits, not part of a longer digit run, is the code.
    /// The text after it, trimmed of spaces, tabs, semicolons, commas and quotes, is the
    /// description; if that is shorter than three characters, the text before the code is used
    /// instead. "12345678;Fresh roots" and "Fresh roots,12345678" both give "Fresh roots".
    /// </summary>
    private List<CnEntry> ImportDelimited(string path)
    {
        var result = new List<CnEntry>();
        foreach (var raw in File.ReadLines(path))
        {
            var line = raw.Trim();
            if (string.IsNullOrWhiteSpace(line)) continue;
            var match = Regex.Match(line, @"(?<!\d)(\d{8})(?!\d)");
            if (!match.Success) continue;
            var code = match.Groups[1].Value;
            var desc = line[(match.Index + match.Length)..].Trim(' ', '\t', ';', ',', '"');
            if (desc.Length < 3)
                desc = line[..match.Index].Trim(' ', '\t', ';', ',', '"');
            if (desc.Length >= 3) result.Add(new CnEntry { Code = code, Description = desc, Year = _settings.CnYear });
        }
        return result;
    }


    /// <summary>
    /// Appends the English meaning of matching aliases to the semantic search text. Candidates come
    /// from the alias token index using the raw query's stemmed tokens. For example the query
    /// "CHINA GINGER PASTE" picks up alias "CHINA GINGER" but not "GINGER TEA", because TEA is
    /// absent. Each meaning is appended once.
    /// </summary>
    private string ExpandDictionaryMeanings(string originalQuery, string semanticSearch)
    {
        if (_preparedDictionary.Count == 0) return semanticSearch;
        var original = PrepareText(originalQuery);
        if (original.Tokens.Count == 0) return semanticSearch;

        // Only aliases whose every alias token is present in the raw item
        // name may add their meaning to the search text.
        var candidates = original.Tokens
            .Where(_dictionaryTokenIndex.ContainsKey)
            .SelectMany(t => _dictionaryTokenIndex[t])
            .DistinctBy(x => x.Alias.Alias, StringComparer.OrdinalIgnoreCase);

        var additions = new List<string>();
        foreach (var entry in candidates)
        {
            if (!entry.Text.Tokens.All(t => original.Tokens.Contains(t))) continue;
            additions.Add(entry.Alias.EnglishMeaning);
        }
        if (additions.Count == 0) return semanticSearch;
        return semanticSearch + " " + string.Join(" ", additions.Distinct(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Copies every result field, including CompatibilityWarning, so cached and returned objects
    /// never share an instance.
    /// </summary>
    private static CnSearchResult CloneResult(CnSearchResult x) => new()
    {
        Code = x.Code,
        Description = x.Description,
        Score = x.Score,
        Source = x.Source,
        InterpretedAs = x.InterpretedAs,
        SearchText = x.SearchText,
        CompatibilityWarning = x.CompatibilityWarning
    };


    /// <summary>
    /// Tokens is a case-insensitive set used for overlap, and Joined keeps the tokens in first-seen
    /// order for the substring bonus in SmartTextSimilarity.
    /// </summary>
    private sealed record PreparedText(HashSet<string> Tokens, string Joined);
    private sealed record PreparedCatalogEntry(CnEntry Entry, PreparedText Text);
    private sealed record PreparedDictionaryEntry(DictionaryAlias Alias, PreparedText Text);
    /// <summary>
    /// Upper-cases the interpreter's tokens and joins them with single spaces; blank input gives
    /// "". No stemming is applied, unlike PrepareText.
    /// </summary>
    private static string NormalizeIdentity(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        var tokens = GroceryProductInterpreter.Tokenize(value);
        return string.Join(" ", tokens).ToUpperInvariant();
    }

    /// <summary>
    /// Tokenizes, stems, drops single-character tokens and removes duplicates ignoring case,
    /// keeping first-seen order for Joined.
    /// </summary>
    private static PreparedText PrepareText(string? value)
    {
        var tokens = GroceryProductInterpreter.Tokenize(value)
            .Select(Stem)
            .Where(x => x.Length > 1)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        return new PreparedText(tokens.ToHashSet(StringComparer.OrdinalIgnoreCase), string.Join(" ", tokens));
    }

    /// <summary>
    /// Scores exact stemmed-token overlap: recall × 78 plus capped coverage × 12, +8 when either
    /// joined text contains the other, +8 for full recall and +4 for at least two shared tokens,
    /// capped at 100. For example query FRESH GINGER against a five-token description containing
    /// both words gives 78 + 4.8 + 8 + 4 = 94.8, and 100 when the two words also appear together.
    /// </summary>
    private static double SmartTextSimilarity(PreparedText query, PreparedText candidate)
    {
        var queryTokens = query.Tokens;
        var productTokens = candidate.Tokens;
        if (queryTokens.Count == 0 || productTokens.Count == 0) return 0;

        var exactOverlap = queryTokens.Intersect(productTokens, StringComparer.OrdinalIgnoreCase).Count();
        if (exactOverlap == 0) return 0;

        double recall = (double)exactOverlap / queryTokens.Count;
        // Extra catalogue words are expected. The denominator is capped so a
        // long generic commodity description cannot erase a complete match.
        double descriptionCoverage = (double)exactOverlap / Math.Min(productTokens.Count, Math.Max(queryTokens.Count + 4, 1));
        double score = recall * 78 + Math.Min(1, descriptionCoverage) * 12;

        if (candidate.Joined.Contains(query.Joined, StringComparison.OrdinalIgnoreCase) ||
            query.Joined.Contains(candidate.Joined, StringComparison.OrdinalIgnoreCase)) score += 8;
        if (recall >= 0.999) score += 8;
        if (queryTokens.Count >= 2 && exactOverlap >= 2) score += 4;
        return Math.Min(100, score);
    }

    /// <summary>
    /// String overload that prepares both texts first.
    /// </summary>
    private static double SmartTextSimilarity(string? query, string? candidate) =>
        SmartTextSimilarity(PrepareText(query), PrepareText(candidate));

    /// <summary>
    /// Greedy fuzzy matching: query tokens are taken longest first, and each claims the closest
    /// unclaimed product token that TokensLookSame accepts, so no product token is counted twice.
    /// </summary>
    private static int CountFuzzyTokenMatches(IReadOnlyCollection<string> queryTokens, IReadOnlyCollection<string> productTokens)
    {
        if (queryTokens.Count == 0 || productTokens.Count == 0) return 0;
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int matches = 0;
        foreach (var query in queryTokens.OrderByDescending(x => x.Length))
        {
            var candidate = productTokens
                .Where(candidateToken => !used.Contains(candidateToken))
                .Where(candidateToken => TokensLookSame(query, candidateToken))
                .OrderBy(candidateToken => LevenshteinDistance(query, candidateToken))
                .FirstOrDefault();
            if (candidate is null) continue;
            used.Add(candidate);
            matches++;
        }
        return matches;
    }

    /// <summary>
    /// Case is ignored. Words of up to 5 characters allow one edit, 6 to 9 characters two edits at
    /// no more than 25 percent, and longer words two edits at no more than 20 percent. "GINGR"
    /// against "GINGER" is one edit in 6 and matches; "TOMATO" against "POTATO" is two edits in 6,
    /// about 33 percent, and does not.
    /// </summary>
    internal static bool TokensLookSame(string first, string second)
    {
        if (first.Equals(second, StringComparison.OrdinalIgnoreCase)) return true;
        // Extremely short words are too fragile for fuzzy correction.
        if (first.Length < 3 || second.Length < 3) return false;

        var distance = LevenshteinDistance(first.ToUpperInvariant(), second.ToUpperInvariant());
        var longest = Math.Max(first.Length, second.Length);
        if (longest <= 5) return distance <= 1;
        if (longest <= 9) return distance <= 2 && (double)distance / longest <= .25;
        return distance <= 2 && (double)distance / longest <= .2;
    }

    /// <summary>
    /// Classic edit distance kept in two rolling rows; after each row the arrays are swapped, so
    /// the final answer is read from previous. Time is proportional to the product of the lengths.
    /// </summary>
    private static int LevenshteinDistance(string a, string b)
    {
        if (a.Length == 0) return b.Length;
        if (b.Length == 0) return a.Length;
        var previous = new int[b.Length + 1];
        var current = new int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++) previous[j] = j;
        for (int i = 1; i <= a.Length; i++)
        {
            current[0] = i;
            for (int j = 1; j <= b.Length; j++)
            {
                int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
            }
            (previous, current) = (current, previous);
        }
        return previous[b.Length];
    }

    /// <summary>
    /// Strips simple English plurals after upper-casing: "BERRIES" gives "BERRY" and "BEANS" gives
    /// "BEAN". The length checks keep four-letter words such as "PEAS" whole.
    /// </summary>
    private static string Stem(string token)
    {
        token = token.ToUpperInvariant();
        if (token.Length > 5 && token.EndsWith("IES", StringComparison.Ordinal)) return token[..^3] + "Y";
        if (token.Length > 4 && token.EndsWith("ES", StringComparison.Ordinal)) return token[..^2];
        if (token.Length > 4 && token.EndsWith("S", StringComparison.Ordinal)) return token[..^1];
        return token;
    }

}
