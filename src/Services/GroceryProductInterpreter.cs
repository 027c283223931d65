/*
 * Turns a free-text invoice line into a product reading in three passes. First, regexes read a
 * pack size to give the kilograms of one unit and a total. Next, the uppercase word tokens are
 * matched against a fixed commodity table, exactly first and then with the catalogue's misspelling
 * rule. Finally, the condition and form words found in the text, or the commodity's defaults,
 * complete the reading. The concept key and the search text are both built from the commodity key,
 * the condition label and the form label. The table is parsed once into token arrays when the
 * class initialises and is only read after that.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace IntrastatInvoiceAssistant.Services;

/// <summary>
/// Reads a grocery invoice wording as a product: the commodity (one of the keys that
/// ProductClassificationGuard checks), its condition and form, a stable concept key, CN catalogue
/// search words and the pack weight. Pure and thread-safe. It must not call InvoiceWeightInference,
/// which calls it as its last resort.
/// </summary>
public static class GroceryProductInterpreter
{
    /// <summary>
    /// Returned as UnderstoodAs when no commodity matches; the pack reading is still filled in.
    /// </summary>
    public const string NoMeaning = "No clear product meaning detected";

    /// <summary>
    /// Phrases holds every spelling as uppercase tokens, with the key's own spelling first.
    /// Condition and Form are labels and may be empty.
    /// </summary>
    private sealed record Commodity(string Key, string SearchWords, string[][] Phrases, string Condition, string Form);

    /// <summary>
    /// Splits on any run of characters that are neither letters nor digits, in any script.
    /// </summary>
    private static readonly Regex TokenSplit = new(@"[^\p{L}\p{N}]+", RegexOptions.Compiled);
    /// <summary>
    /// Matches packs such as "12 X 500G", "4*1.5 kg" or "6×250 grams". The count must not follow
    /// another digit, and the unit must end at a word boundary, so "500GRAPE" does not match.
    /// </summary>
    private static readonly Regex MultiPackRegex = new(@"(?<!\d)(?<count>\d+)\s*[X×*]\s*(?<size>\d+(?:[.,]\d+)?)\s*(?<unit>KILOGRAMS?|KILOS?|KGS?|GRAMS?|GMS?|GRS?|GR|GM|G)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Matches single sizes such as "5KG" or "500 g". The lookbehind rejects a size that follows X,
    /// ×, *, a digit, a dot or a comma, so the tail of a multipack or of a longer number is never
    /// read alone.
    /// </summary>
    private static readonly Regex SinglePackRegex = new(@"(?<![X×*\d.,])(?<size>\d+(?:[.,]\d+)?)\s*(?<unit>KILOGRAMS?|KILOS?|KGS?|GRAMS?|GMS?|GRS?|GR|GM|G)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// StableProductWording drops these tokens as well as any token that contains a digit.
    /// </summary>
    private static readonly HashSet<string> AllocationWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "X", "KG", "KGS", "KILO", "KILOS", "G", "GR", "GRS", "GM", "GMS", "GRAM", "GRAMS", "L", "LT", "LTR", "ML", "CL",
        "PC", "PCS", "PKT", "PKTS", "CTN", "CTNS", "CAR", "EA", "BOX", "BOXES", "BAG", "BAGS", "CASE", "CASES", "PACK", "EUR"
    };

    // Condition and form words as they appear on invoices, each with the label the guard compares.
    private static readonly (string Label, string[] Words)[] ConditionWords =
    [
        ("Frozen", ["FROZEN", "IQF", "FRZ"]),
        ("Dried", ["DRIED", "DRY", "DEHYDRATED", "DESICCATED", "SUNDRIED"]),
        ("Preserved", ["PRESERVED", "CANNED", "TINNED", "PICKLED", "PICKLE", "BRINE"]),
        ("Fresh/chilled", ["FRESH", "CHILLED"])
    ];

    /// <summary>
    /// As with ConditionWords, the first label with a word among the tokens wins, so "WHOLE GROUND"
    /// reads as Ground/powder.
    /// </summary>
    private static readonly (string Label, string[] Words)[] FormWords =
    [
        ("Ground/powder", ["GROUND", "POWDER", "POWDERED"]),
        ("Crushed/coarse", ["CRUSHED", "COARSE", "CRACKED", "FLAKES"]),
        ("Paste/puree", ["PASTE", "PUREE"]),
        ("Oil", ["OIL"]),
        ("Juice", ["JUICE"]),
        ("Seeds", ["SEED", "SEEDS"]),
        ("Cut pieces", ["SLICED", "DICED", "CHOPPED", "CUT", "MINCED", "PIECES"]),
        ("Whole", ["WHOLE"])
    ];

    /// <summary>
    /// A read processing form blocks a commodity's default condition; for example, "GINGER POWDER"
    /// gets no inferred Fresh/chilled.
    /// </summary>
    private static readonly HashSet<string> ProcessingForms = ["Ground/powder", "Crushed/coarse", "Paste/puree", "Oil", "Juice"];

    /// <summary>
    /// Extra catalogue search words for each label. Whole adds none, and the ground and crushed
    /// forms search the same words.
    /// </summary>
    private static readonly Dictionary<string, string> SearchWordsOfLabel = new()
    {
        ["Fresh/chilled"] = "fresh chilled", ["Frozen"] = "frozen", ["Dried"] = "dried", ["Preserved"] = "prepared preserved",
        ["Ground/powder"] = "crushed ground", ["Crushed/coarse"] = "crushed ground", ["Paste/puree"] = "paste", ["Oil"] = "oil",
        ["Juice"] = "juice", ["Seeds"] = "seeds", ["Cut pieces"] = "cut", ["Whole"] = ""
    };

    // Key | CN catalogue words ("" = the key) | other invoice spellings, comma-separated | default
    // condition (F = fresh, assumed; D = dried; P = preserved) | default form.
    private static readonly string[] CommodityTable =
    [
        "onion||ONIONS,RED ONION,PYAZ,SHALLOT|F|", "garlic||GARLIC PEELED,LASUN|F|", "ginger||ADRAK,GINGER ROOT|F|",
        "black pepper|pepper piper|PEPPER BLACK,KALI MIRCH,PEPPERCORN|D|", "red chilli|capsicum chilli|RED CHILI,CHILLI RED,LAL MIRCH,CHILLI|F|",
        "green chilli|capsicum chilli|GREEN CHILI,CHILLI GREEN,HARI MIRCH|F|", "potato||POTATOES,ALOO|F|", "tomato||TOMATOES|F|",
        "mustard oil|mustard oil|SARSON OIL||Oil", "okra||LADY FINGER,LADIES FINGER,BHINDI|F|", "banana||BANANAS|F|",
        "plantain banana|plantain banana|PLANTAIN,COOKING BANANA,SABA BANANA|F|", "apple||APPLES|F|", "orange||ORANGES|F|",
        "lemon||LEMONS,LIME|F|", "mango||MANGOES,MANGOS|F|", "rice||SONA MASOOR,JASMINE RICE|||", "basmati rice||BASMATI|||",
        "wheat flour||ATTA,CHAKKI ATTA,MAIDA|||", "chickpea flour|chickpea flour|BESAN,GRAM FLOUR|||", "tapioca starch||TAPIOCA FLOUR|||",
        "tea||CHAI|||", "coconut||COCONUTS|F|", "desiccated coconut||COCONUT POWDER|D|", "turmeric||HALDI,TURMERIC POWDER|||",
        "cumin||JEERA,CUMIN SEED|||", "coriander||DHANIA,CORIANDER SEED|||", "fennel||SAUNF,FENNEL SEED|||", "cinnamon||DALCHINI|||",
        "cloves||LAUNG,CLOVE|||", "cardamom||ELAICHI,CARDAMON|||", "tamarind||IMLI|||", "parboiled red rice|rice|MATTA RICE,RED RICE|||",
        "cassava tapioca root|cassava manioc|CASSAVA,TAPIOCA ROOT|F|", "jackfruit||JACK FRUIT,LANGKA|F|", "banana chips||BANANA CHIP|||",
        "calamansi citrus|citrus|CALAMANSI,KALAMANSI|F|", "purple yam|yams|UBE,PURPLE YAM|F|", "milkfish||BANGUS|F|", "hilsa fish|fish|HILSA,ILISH|F|",
        "potato chips||POTATO CHIP|||", "potato crisps||CRISPS|||", "instant noodles|noodles pasta|INSTANT NOODLE,CUP NOODLES,PANCIT CANTON|||",
        "instant noodles pasta|noodles pasta||||", "wheat noodles|noodles pasta|WHEAT NOODLE|||", "rice noodles|rice noodles pasta|RICE NOODLE,BIHON|||",
        "pasta||SPAGHETTI,MACARONI,PENNE|||", "biscuits||BISCUIT,COOKIES|||", "chocolate sandwich biscuits|biscuits|CHOCOLATE BISCUITS,CHOCOLATE SANDWICH|||",
        "crackers||CRACKER,SKYFLAKES|||", "cake bars|cakes pastry|CAKE BAR,CAKE|||", "sandwich biscuits|biscuits|CREAM BISCUITS|||",
        "sweet biscuits|biscuits|||", "soan papdi sweet|sugar confectionery|SOAN PAPDI,SOHAN PAPDI|||", "instant coffee|coffee extracts|COFFEE MIX|||",
        "ground coffee|coffee roasted|COFFEE|||", "black tea|black tea||||", "unrefined cane sugar|cane sugar|CANE SUGAR,RAW SUGAR|||",
        "mixed dried pulses|leguminous vegetables dried|MIXED DAL,PULSES|||", "black gram urad|vigna mungo beans|URAD DAL,URAD,BLACK GRAM|D|",
        "black gram whole|vigna mungo beans|WHOLE URAD,URAD WHOLE|D|Whole", "mung beans|vigna radiata beans|MOONG,MUNG|D|",
        "green gram|vigna radiata beans|MOONG DAL|D|", "pigeon peas|pigeon peas leguminous|TOOR DAL,ARHAR DAL|D|", "brown lentils|lentils|MASOOR,LENTIL|D|",
        "green tea||||", "herbal tea|herbal infusion|HERBAL INFUSION|||", "milk powder|milk powder|POWDERED MILK|||",
        "condensed milk|milk condensed|||", "evaporated milk|milk evaporated|||", "uht milk|milk|LONG LIFE MILK|||", "cheese||PANEER|||",
        "butter||||", "clarified butter ghee|butter ghee|GHEE,DESI GHEE|||", "soy sauce|soya sauce|SOYA SAUCE,TOYO|||", "fish sauce||PATIS|||",
        "oyster sauce||||", "tomato ketchup|tomato ketchup sauce|KETCHUP,TOMATO SAUCE|||", "banana ketchup|ketchup sauce|BANANA SAUCE|||",
        "mayonnaise||MAYO|||", "vinegar||SUKA|||", "fruit juice||JUICE,MANGO JUICE,ORANGE JUICE||Juice", "coconut water||||",
        "honey||||", "jaggery|cane sugar|GUR,PANELA|||", "peanut butter|groundnut peanut|||", "monosodium glutamate|glutamate|MSG,AJINOMOTO|||",
        "stock cubes|soups broths|STOCK CUBE,BOUILLON|||", "vermicelli|pasta vermicelli|SEVIYAN|||", "chicken meat|chicken|CHICKEN|F|",
        "goat meat|goat meat|MUTTON,GOAT|F|", "lamb meat|sheep lamb meat|LAMB|F|", "beef meat|bovine meat|BEEF|F|", "prawns shrimp|shrimps prawns|PRAWNS,PRAWN,SHRIMPS,SHRIMP|F|",
        "squid cuttlefish|squid cuttlefish|SQUID,CUTTLEFISH|F|", "mackerel fish|mackerel|MACKEREL|F|", "mackerel prepared or preserved|mackerel prepared preserved|CANNED MACKEREL,MACKEREL IN|P|",
        "tilapia fish|tilapia|TILAPIA|F|", "tuna prepared or preserved|tunas prepared preserved|TUNA|P|", "sardines prepared or preserved|sardines prepared preserved|SARDINES,SARDINE|P|",
        "corned beef|bovine meat prepared preserved|||", "prepared sausages|sausages|SAUSAGE,SAUSAGES,HOTDOG|||",
        "laundry detergent|washing preparations|DETERGENT|||", "laundry detergent powder|washing preparations|DETERGENT POWDER,WASHING POWDER|||",
        "liquid laundry detergent|washing preparations|LIQUID DETERGENT|||", "dishwashing preparation|washing preparations|DISHWASH|||",
        "dishwashing liquid|washing preparations|DISHWASHING,DISH SOAP|||", "toilet soap|soap|SOAP,BATH SOAP|||", "shampoo|shampoos|||",
        "hair conditioner|preparations hair|CONDITIONER|||", "facial skin-care cleanser|beauty skin care preparations|FACE WASH,FACIAL WASH,FACIAL CLEANSER|||",
        "toothpaste|dentifrices|||", "baby diapers|napkins babies|DIAPERS,DIAPER,NAPPIES|||", "sanitary pads|sanitary towels napkins|SANITARY NAPKINS,PADS|||",
        "aluminium foil|aluminium foil|ALUMINUM FOIL,FOIL|||", "incense sticks|incense|AGARBATTI,INCENSE|||", "mosquito coils|insecticides mosquito|MOSQUITO COIL|||"
    ];

    /// <summary>
    /// Parsed once from CommodityTable when the type initialises; every row must have all five
    /// |-separated fields.
    /// </summary>
    private static readonly Commodity[] Commodities = CommodityTable.Select(ParseCommodity).ToArray();

    /// <summary>
    /// Null or blank text gives an empty list, and tokens keep their original case.
    /// </summary>
    public static IReadOnlyList<string> Tokenize(string? value) =>
        string.IsNullOrWhiteSpace(value)
            ? Array.Empty<string>()
            : TokenSplit.Split(value).Where(x => x.Length > 0).ToList();

    /// <summary>
    /// The product words only: quantities, pack sizes, units, prices and codes are left out.
    /// </summary>
    public static string StableProductWording(string? raw) =>
        string.Join(" ", Tokenize(raw).Where(x => !x.Any(char.IsDigit) && !AllocationWords.Contains(x)));

    public static GroceryProductInterpretation Interpret(string? text, decimal quantity, string? countryOfOrigin = null)
    {
        var result = new GroceryProductInterpretation { OriginalText = text ?? "" };
        if (string.IsNullOrWhiteSpace(text)) return result;

        var tokens = Tokenize(text).Select(x => x.ToUpperInvariant()).ToList();
        // The pack is read from the original text before matching, so a line with no recognised
        // commodity still gets its pack weight.
        ReadPack(text, quantity, result);

        // Exact matching runs over every commodity first, and the fuzzy pass runs only when
        // nothing matched. A correct spelling of one commodity is therefore never beaten by a
        // near-spelling of another.
        var (commodity, fuzzy) = FindCommodity(tokens, fuzzy: false) is { } exact ? (exact, false) : (FindCommodity(tokens, fuzzy: true), true);
        if (commodity is null)
        {
            result.UnderstoodAs = NoMeaning;
            return result;
        }

        // The Label of a default tuple is null, so condition and readForm stay null when no word
        // is found.
        var condition = ConditionWords.FirstOrDefault(x => x.Words.Any(tokens.Contains)).Label;
        var readForm = FormWords.FirstOrDefault(x => x.Words.Any(tokens.Contains)).Label;
        // A commodity's default condition applies only when no processing form was read.
        if (condition is null && commodity.Condition.Length > 0 && !ProcessingForms.Contains(readForm ?? ""))
        {
            // For example, "RED ONION 10KG" has no condition word, so onion's default
            // Fresh/chilled applies and is marked inferred. A default of Dried, as for black
            // pepper, applies without that mark.
            condition = commodity.Condition;
            result.ConditionInferred = condition == "Fresh/chilled";
        }
        // A form read from the text wins over the commodity's default form, which is often empty.
        var form = readForm ?? commodity.Form;

        result.Commodity = commodity.Key;
        // A commodity found through the misspelling rule is not recognised exactly.
        result.ExactCommodityRecognized = !fuzzy;
        result.UsedFuzzyMatch = fuzzy;
        result.Condition = condition ?? "";
        result.PhysicalForm = form;
        // For example, "CUMIN POWDER" gives "CUMIN||GROUND/POWDER", with the condition slot empty.
        result.ConceptKey = string.Join("|", commodity.Key, result.Condition, form).ToUpperInvariant();
        var label = new List<string> { char.ToUpperInvariant(commodity.Key[0]) + commodity.Key[1..] };
        // Condition and form are added in lower case unless the key already contains them. For
        // example, "FROZEN PRAWNS" gives "Prawns shrimp, frozen", and mustard oil gets no extra
        // "oil".
        foreach (var part in new[] { result.Condition, form })
            if (part.Length > 0 && !commodity.Key.Contains(part, StringComparison.OrdinalIgnoreCase))
                label.Add(part.ToLowerInvariant());
        result.UnderstoodAs = string.Join(", ", label);
        // Empty parts are skipped; for the prawns example, the search text is "shrimps prawns
        // frozen".
        result.SearchText = string.Join(" ", new[] { commodity.SearchWords, SearchWordsOfLabel.GetValueOrDefault(result.Condition, ""), SearchWordsOfLabel.GetValueOrDefault(form, "") }
            .Where(x => x.Length > 0));
        result.ClassificationSummary = result.UnderstoodAs + (fuzzy ? " (read from a misspelt word)" : "");
        return result;
    }

    private static Commodity ParseCommodity(string row)
    {
        var parts = row.Split('|');
        var key = parts[0];
        // The key's own spelling is prepended, so every commodity can also be found by its key
        // words.
        var phrases = parts[2].Split(',', StringSplitOptions.RemoveEmptyEntries).Prepend(key.ToUpperInvariant())
            .Select(p => Tokenize(p).Select(x => x.ToUpperInvariant()).ToArray()).ToArray();
        // An empty or unknown condition code gives no default condition, and an empty
        // catalogue-words field falls back to the key.
        var condition = parts[3] switch { "F" => "Fresh/chilled", "D" => "Dried", "P" => "Preserved", _ => "" };
        return new Commodity(key, parts[1].Length > 0 ? parts[1] : key, phrases, condition, parts[4]);
    }

    /// <summary>
    /// The commodity whose phrase covers the most words wins; on a tie, the one that stands first.
    /// </summary>
    private static Commodity? FindCommodity(List<string> tokens, bool fuzzy)
    {
        Commodity? best = null;
        int bestLength = 0, bestStart = int.MaxValue;
        foreach (var commodity in Commodities)
            foreach (var phrase in commodity.Phrases)
                for (var start = 0; start + phrase.Length <= tokens.Count; start++)
                {
                    // A phrase matches when each of its words matches the token at the same
                    // offset.
                    if (!phrase.Select((word, i) => WordsMatch(tokens[start + i], word, fuzzy)).All(x => x)) continue;
                    // For example, "BASMATI RICE" matches the two-word key of basmati rice and the
                    // one-word key of rice, so basmati rice wins on length.
                    if (phrase.Length > bestLength || (phrase.Length == bestLength && start < bestStart))
                        (best, bestLength, bestStart) = (commodity, phrase.Length, start);
                    // Only the earliest start of each phrase is tried, since a later occurrence
                    // cannot win a tie.
                    break;
                }
        return best;
    }

    private static bool WordsMatch(string token, string word, bool fuzzy)
    {
        // Plural forms match both ways in both passes.
        if (IsPluralOf(token, word) || IsPluralOf(word, token)) return true;
        // The CN search's edit-distance rule; short words and the condition and form words are
        // never corrected, as "PASTE" is no "PASTA".
        if (!fuzzy || token.Length < 5 || word.Length < 5 || token.Any(char.IsDigit) ||
            ConditionWords.Concat(FormWords).Any(x => x.Words.Contains(token))) return false;
        return CnCatalogService.TokensLookSame(token, word);
    }

    /// <summary>
    /// For example, "POTATOES" counts as a plural of "POTATO" and "CHERRIES" as a plural of
    /// "CHERRY".
    /// </summary>
    private static bool IsPluralOf(string plural, string word) =>
        plural == word || plural == word + "S" || plural == word + "ES" ||
        (word.EndsWith('Y') && plural == word[..^1] + "IES");

    /// <summary>
    /// A pack such as "12 X 500G" or "5KG": the kg of one unit, and the total for the quantity.
    /// </summary>
    private static void ReadPack(string text, decimal quantity, GroceryProductInterpretation result)
    {
        var multi = MultiPackRegex.Match(text);
        // A multipack takes precedence, and the single regex runs only when there is none.
        var single = multi.Success ? Match.Empty : SinglePackRegex.Match(text);
        if (!multi.Success && !single.Success)
        {
            result.WeightExplanation = "No pack weight in the description.";
            return;
        }

        var match = multi.Success ? multi : single;
        var count = multi.Success ? ParseNumber(multi.Groups["count"].Value) : 1m;
        var size = ParseNumber(match.Groups["size"].Value);
        var unit = match.Groups["unit"].Value.ToUpperInvariant();
        // Units that start with K are kilograms; every other matched unit is grams and is divided
        // by 1000.
        var kilograms = unit.StartsWith('K');
        // For example, "12 X 500G" gives 12 × 0.5 = 6 kg per unit. A size that parses as 0 returns
        // with no pack fields set.
        var unitKg = count * (kilograms ? size : size / 1000m);
        if (unitKg <= 0) return;

        var sizeText = size.ToString("0.###", CultureInfo.InvariantCulture) + (kilograms ? " kg" : " g");
        result.PackSummary = multi.Success ? $"{count:0} × {sizeText}" : sizeText;
        // Rounded to three decimals, with midpoints away from zero.
        result.ImmediatePackMassKg = Math.Round(unitKg, 3, MidpointRounding.AwayFromZero);
        if (quantity <= 0)
        {
            result.WeightExplanation = "Quantity unknown, so the pack weight gives no total.";
            return;
        }
        // For example, with quantity 3, the 6 kg pack gives 18 kg net.
        result.EstimatedNetMassKg = Math.Round(quantity * unitKg, 3, MidpointRounding.AwayFromZero);
        result.WeightExplanation = $"{quantity.ToString("0.###", CultureInfo.InvariantCulture)} × {result.PackSummary} = {result.EstimatedNetMassKg.ToString("0.###", CultureInfo.InvariantCulture)} kg net (from the pack size)";
    }

    private static decimal ParseNumber(string raw) =>
        decimal.TryParse(raw.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value) ? value : 0m;
}
