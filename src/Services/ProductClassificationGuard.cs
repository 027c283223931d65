/*
 * Decides whether a candidate CN description fits a product already interpreted from an invoice
 * line, and scores how well it fits. Evaluate turns the description into yes/no facts through
 * DetectCandidate. It then requires an exactly recognised commodity to be named in the
 * description, using the RequiredCommodityEvidence table. Next it runs condition and form conflict
 * checks, stopping at the first one that hits. Only a candidate that passes every check reaches
 * scoring, which adds fixed points for matched commodity, condition and form. Everything is
 * static, and the read-only evidence table is the only shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace IntrastatInvoiceAssistant.Services;

// Physical-state and processing compatibility guard.  The numeric digits already
// match a CN description, but that alone is not enough: a fresh onion must not
// become a frozen/dried/preserved onion, and a ground spice must not become a
// whole spice merely because both are the same commodity family.
public static class ProductClassificationGuard
{
    /// <summary>
    /// Allowed false always comes with Bonus 0 through Reject. An allowed result's Bonus runs from
    /// 0 to 76: 34 for commodity evidence, at most one condition bonus of 22, and at most one form
    /// bonus of up to 20. Only one of each is possible because condition and form each equal at
    /// most one label.
    /// </summary>
    public sealed record Compatibility(bool Allowed, double Bonus, string Reason);

    /// <summary>
    /// Returns either a rejection with a reason or an allowed result whose bonus rewards agreement.
    /// A candidate that names no condition or form words is never rejected by those checks, so
    /// absence of evidence there does not reject.
    /// </summary>
    public static Compatibility Evaluate(GroceryProductInterpretation product, string candidateDescription)
    {
        // Missing input counts as no conflict rather than a rejection, so the candidate stays
        // allowed with zero bonus.
        if (product == null || string.IsNullOrWhiteSpace(candidateDescription))
            return new Compatibility(true, 0, "No classification conflict detected");

        var candidate = DetectCandidate(candidateDescription);
        // Uppercases the description, collapses every run of characters outside A-Z and 0-9 into
        // one space, and pads both ends. So "Onions, fresh or chilled" becomes " ONIONS FRESH OR
        // CHILLED ". Unlike DetectCandidate, É is replaced here too.
        var normalizedCandidate = " " + Regex.Replace(candidateDescription.ToUpperInvariant(), "[^A-Z0-9]+", " ").Trim() + " ";

        // A null condition or form becomes empty, which equals none of the labels below, so that
        // axis is neither checked nor scored.
        var condition = product.Condition?.Trim() ?? "";
        var form = product.PhysicalForm?.Trim() ?? "";

        // When the product was recognised exactly, the CN description must contain
        // at least one of the words expected for that commodity.
        var commodityMatched = false;
        // The evidence check runs only for an exact recognition whose commodity is a key in the
        // table. Otherwise commodityMatched stays false, nothing is rejected here and the 34-point
        // bonus is not earned.
        if (product.ExactCommodityRecognized
            && RequiredCommodityEvidence.TryGetValue(product.Commodity ?? "", out var words))
        {
            // Each evidence word must stand as a whole word, optionally followed by S or ES. So
            // ONION matches ONIONS and TOMATO matches TOMATOES, while PEPPER does not match
            // PEPPERMINT. Multi-word entries such as SURFACE ACTIVE work because the normalised
            // text uses single spaces.
            commodityMatched = words.Any(w => Regex.IsMatch(normalizedCandidate, @"\b" + Regex.Escape(w) + @"(?:ES|S)?\b", RegexOptions.IgnoreCase));
            if (!commodityMatched)
                return Reject("CN description does not identify the understood product family (" + product.Commodity + ")");
        }

        // Condition labels are compared case-insensitively and exactly, so at most one of these
        // four is true for a given product.
        var fresh = condition.Equals("Fresh/chilled", StringComparison.OrdinalIgnoreCase);
        var frozen = condition.Equals("Frozen", StringComparison.OrdinalIgnoreCase);
        var dried = condition.Equals("Dried", StringComparison.OrdinalIgnoreCase);
        var preserved = condition.Equals("Preserved", StringComparison.OrdinalIgnoreCase);

        // Form labels are compared the same way; any other form text leaves all eight false.
        var ground = form.Equals("Ground/powder", StringComparison.OrdinalIgnoreCase);
        var coarse = form.Equals("Crushed/coarse", StringComparison.OrdinalIgnoreCase);
        var whole = form.Equals("Whole", StringComparison.OrdinalIgnoreCase);
        var paste = form.Equals("Paste/puree", StringComparison.OrdinalIgnoreCase);
        var oil = form.Equals("Oil", StringComparison.OrdinalIgnoreCase);
        var juice = form.Equals("Juice", StringComparison.OrdinalIgnoreCase);
        var seeds = form.Equals("Seeds", StringComparison.OrdinalIgnoreCase);
        var cut = form.Equals("Cut pieces", StringComparison.OrdinalIgnoreCase);

        // All conflict checks run before any scoring, and the first one that matches returns, so a
        // rejected candidate never accumulates bonus. A branch that also names the product's own
        // condition, e.g. "fresh or dried", is no conflict.
        if (fresh && !candidate.Fresh && candidate.Frozen) return Reject("Product is fresh/chilled but this CN branch is frozen");
        if (fresh && !candidate.Fresh && candidate.Dried) return Reject("Product is fresh/chilled but this CN branch is dried/dehydrated");
        if (fresh && !candidate.Fresh && candidate.Preserved) return Reject("Product is fresh/chilled but this CN branch is preserved/canned/pickled");
        // For a frozen, dried or preserved product, one rule covers the other three conditions. A
        // branch naming any of them without naming the product's own condition rejects, e.g. a
        // frozen product against "Dried".
        if (frozen && !candidate.Frozen && (candidate.Fresh || candidate.Dried || candidate.Preserved)) return Reject("Frozen product conflicts with the CN branch condition");
        if (dried && !candidate.Dried && (candidate.Fresh || candidate.Frozen || candidate.Preserved)) return Reject("Dried product conflicts with the CN branch condition");
        if (preserved && !candidate.Preserved && (candidate.Fresh || candidate.Frozen || candidate.Dried)) return Reject("Preserved product conflicts with the CN branch condition");

        // A fresh product whose condition was inferred and whose form is unknown
        // must not be moved into an explicitly processed CN branch.
        if (fresh && product.ConditionInferred && string.IsNullOrWhiteSpace(form) &&
            (candidate.Powder || candidate.CrushedOrGround || candidate.Paste || candidate.Oil || candidate.Juice))
            return Reject("Fresh produce cannot use an explicitly processed CN branch");

        // ExplicitlyNotCrushedOrGround comes from phrases such as NEITHER CRUSHED NOR GROUND. A
        // ground spice is therefore rejected from that branch even though the word GROUND appears
        // in it.
        if ((ground || coarse) && candidate.ExplicitlyNotCrushedOrGround) return Reject("Product is crushed/ground but CN says neither crushed nor ground");
        // A branch saying whole rejects only when it does not also offer crushed or ground, so
        // "whole or ground" passes.
        if ((ground || coarse) && candidate.Whole && !candidate.CrushedOrGround) return Reject("Product is crushed/ground but CN branch is whole");
        // CrushedOrGround is false whenever the branch says neither crushed nor ground. A whole
        // product therefore passes such a branch here and earns the whole bonus below.
        if (whole && candidate.CrushedOrGround) return Reject("Whole product cannot use a crushed/ground CN branch");

        // Paste/puree should not silently become whole or seed.
        if (paste && (candidate.Whole || candidate.Seeds) && !candidate.Paste) return Reject("Paste/puree product conflicts with a whole/seed CN branch");
        // Oil, juice and seed products reject only against a branch that names a competing form
        // without naming their own; a branch naming no form passes.
        if (oil && !candidate.Oil && (candidate.Seeds || candidate.Whole || candidate.Powder)) return Reject("Oil product conflicts with a non-oil CN branch");
        if (juice && !candidate.Juice && (candidate.Whole || candidate.Seeds || candidate.Powder)) return Reject("Juice product conflicts with a non-juice CN branch");
        if (seeds && !candidate.Seeds && (candidate.Powder || candidate.Paste || candidate.Oil)) return Reject("Seed product conflicts with a processed CN branch");

        // A cut/diced/chopped input must not become "whole" if the CN says whole.
        if (cut && candidate.Whole && !candidate.CutPieces) return Reject("Cut/diced product conflicts with an explicitly whole CN branch");

        // Scoring starts at 34 when commodity evidence was found. For example, an exactly
        // recognised Fresh/chilled onion against "Onions, fresh or chilled" gets 34 + 22 = 56. The
        // same product without exact recognition gets 22.
        var bonus = commodityMatched ? 34d : 0d;
        if (fresh && candidate.Fresh) bonus += 22;
        if (frozen && candidate.Frozen) bonus += 22;
        if (dried && candidate.Dried) bonus += 22;
        if (preserved && candidate.Preserved) bonus += 22;
        // Powder implies CrushedOrGround, so a Ground/powder product earns 20 against either
        // "Cinnamon, ground" or "Turmeric powder".
        if ((ground || coarse) && candidate.CrushedOrGround) bonus += 20;
        // A whole product earns 18 for a branch saying WHOLE or for a neither-crushed-nor-ground
        // branch.
        if (whole && (candidate.Whole || candidate.ExplicitlyNotCrushedOrGround)) bonus += 18;
        if (paste && candidate.Paste) bonus += 16;
        if (oil && candidate.Oil) bonus += 16;
        if (juice && candidate.Juice) bonus += 16;
        if (seeds && candidate.Seeds) bonus += 12;
        if (cut && candidate.CutPieces) bonus += 12;

        // An allowed result with bonus 0 is possible, e.g. no exact recognition and no shared
        // condition or form words.
        return new Compatibility(true, bonus, "Classification states are compatible");
    }

    /// <summary>
    /// Every rejection carries a zero bonus alongside its reason.
    /// </summary>
    private static Compatibility Reject(string reason) => new(false, 0, reason);

    /// <summary>
    /// Flags are independent, so a description such as "fresh or dried" sets both Fresh and Dried.
    /// The checks in Evaluate rely on this to tell mixed branches from single-condition ones.
    /// </summary>
    private sealed class CandidateFacts
    {
        public bool Fresh { get; init; }
        public bool Frozen { get; init; }
        public bool Dried { get; init; }
        public bool Preserved { get; init; }
        public bool CrushedOrGround { get; init; }
        public bool ExplicitlyNotCrushedOrGround { get; init; }
        public bool Whole { get; init; }
        public bool Powder { get; init; }
        public bool Paste { get; init; }
        public bool Oil { get; init; }
        public bool Juice { get; init; }
        public bool Seeds { get; init; }
        public bool CutPieces { get; init; }
    }

    /// <summary>
    /// Works on the same normalisation as Evaluate, keeping É for PURÉE, so phrase lookups see
    /// single-spaced uppercase words.
    /// </summary>
    private static CandidateFacts DetectCandidate(string description)
    {
        // Uses the same collapsing as Evaluate, but É survives. So "Tomato purée" becomes " TOMATO
        // PURÉE " and PURÉE can be matched.
        var upper = " " + Regex.Replace(description.ToUpperInvariant(), "[^A-Z0-9É]+", " ").Trim() + " ";
        // Matches whole words or phrases bounded by spaces, so SEED does not match SEEDLESS.
        // Plurals are not handled here, which is why SEED and SEEDS are both listed below.
        bool ContainsAny(params string[] phrases) => phrases.Any(p => upper.Contains(" " + p.ToUpperInvariant() + " ", StringComparison.Ordinal));
        // A plain substring match for multi-word phrases, so it can also hit inside longer words.
        bool ContainsAnyLoose(params string[] phrases) => phrases.Any(p => upper.Contains(p.ToUpperInvariant(), StringComparison.Ordinal));

        // Computed first because it both suppresses CrushedOrGround and implies Whole.
        var notCrushed = ContainsAnyLoose("NEITHER CRUSHED NOR GROUND", "NOT CRUSHED OR GROUND", "NOT CRUSHED NOR GROUND", "UNCRUSHED AND UNGROUND");
        var frozen = ContainsAny("FROZEN", "IQF") || ContainsAnyLoose("QUICK FROZEN", "DEEP FROZEN");
        var fresh = ContainsAny("FRESH", "CHILLED") || ContainsAnyLoose("FRESH OR CHILLED", "FRESH AND CHILLED");
        var dried = ContainsAny("DRIED", "DEHYDRATED", "DESICCATED", "SUNDRIED", "SUN DRIED");
        var preserved = ContainsAny("PRESERVED", "PICKLED", "CANNED") || ContainsAnyLoose("IN VINEGAR", "IN ACETIC ACID", "PROVISIONALLY PRESERVED", "PREPARED OR PRESERVED");
        var powder = ContainsAny("POWDER", "POWDERED", "PULVERISED", "PULVERIZED");
        // Without the notCrushed guard, "neither crushed nor ground" would count as crushed or
        // ground, because it contains both words.
        var crushedOrGround = !notCrushed && (powder || ContainsAny("GROUND", "CRUSHED", "COARSE", "CRACKED"));
        // A neither-crushed-nor-ground branch is treated as whole even when the word WHOLE is
        // absent.
        var whole = notCrushed || ContainsAny("WHOLE");
        var paste = ContainsAny("PASTE", "PUREE", "PURÉE");
        var oil = ContainsAny("OIL");
        var juice = ContainsAny("JUICE");
        var seeds = ContainsAny("SEED", "SEEDS");
        // CUT must stand alone, so CUTTLEFISH does not set CutPieces.
        var cut = ContainsAny("SLICED", "CHOPPED", "DICED", "MINCED", "CUT");

        return new CandidateFacts
        {
            Fresh = fresh,
            Frozen = frozen,
            Dried = dried,
            Preserved = preserved,
            CrushedOrGround = crushedOrGround,
            ExplicitlyNotCrushedOrGround = notCrushed,
            Whole = whole,
            Powder = powder,
            Paste = paste,
            Oil = oil,
            Juice = juice,
            Seeds = seeds,
            CutPieces = cut
        };
    }

    /// <summary>
    /// Keys are matched case-insensitively against product.Commodity, and values are the words the
    /// regex in Evaluate looks for. A commodity missing from this table is never rejected for lack
    /// of evidence and never earns the commodity bonus.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> RequiredCommodityEvidence =
        new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            // General commodity evidence used to prevent absurd CN/ATC/BDT analysis.
            ["onion"] = new[] { "ONION", "SHALLOT" },
            ["garlic"] = new[] { "GARLIC" },
            ["ginger"] = new[] { "GINGER" },
            ["black pepper"] = new[] { "PEPPER", "PIPER" },
            ["red chilli"] = new[] { "CHILLI", "CHILI", "CAPSICUM", "PEPPER" },
            ["green chilli"] = new[] { "CHILLI", "CHILI", "CAPSICUM", "PEPPER" },
            ["potato"] = new[] { "POTATO" },
            ["tomato"] = new[] { "TOMATO" },
            ["mustard oil"] = new[] { "MUSTARD" },
            ["okra"] = new[] { "OKRA" },
            ["banana"] = new[] { "BANANA", "PLANTAIN" },
            ["plantain banana"] = new[] { "PLANTAIN", "BANANA" },
            ["apple"] = new[] { "APPLE" },
            ["orange"] = new[] { "ORANGE" },
            ["lemon"] = new[] { "LEMON", "LIME", "CITRUS" },
            ["mango"] = new[] { "MANGO" },
            ["rice"] = new[] { "RICE" },
            ["basmati rice"] = new[] { "RICE", "BASMATI" },
            ["wheat flour"] = new[] { "WHEAT", "FLOUR" },
            ["chickpea flour"] = new[] { "CHICKPEA", "GRAM", "FLOUR" },
            ["tapioca starch"] = new[] { "TAPIOCA", "CASSAVA", "STARCH" },
            ["tea"] = new[] { "TEA" },
            ["coconut"] = new[] { "COCONUT" },
            ["desiccated coconut"] = new[] { "COCONUT" },
            ["turmeric"] = new[] { "TURMERIC", "CURCUMA" },
            ["cumin"] = new[] { "CUMIN" },
            ["coriander"] = new[] { "CORIANDER" },
            ["fennel"] = new[] { "FENNEL" },
            ["cinnamon"] = new[] { "CINNAMON" },
            ["cloves"] = new[] { "CLOVE" },
            ["cardamom"] = new[] { "CARDAMOM" },
            ["tamarind"] = new[] { "TAMARIND" },
            ["parboiled red rice"] = new[] { "RICE" },
            ["cassava tapioca root"] = new[] { "CASSAVA", "MANIOC", "TAPIOCA" },
            ["jackfruit"] = new[] { "JACKFRUIT", "JACK FRUIT" },
            ["banana chips"] = new[] { "BANANA", "PLANTAIN" },
            ["calamansi citrus"] = new[] { "CALAMANSI", "CALAMONDIN", "CITRUS" },
            ["purple yam"] = new[] { "YAM" },
            ["milkfish"] = new[] { "MILKFISH" },
            ["hilsa fish"] = new[] { "HILSA" },
            ["potato chips"] = new[] { "POTATO" },
            ["potato crisps"] = new[] { "POTATO" },
            ["instant noodles"] = new[] { "NOODLE", "PASTA" },
            ["instant noodles pasta"] = new[] { "NOODLE", "PASTA" },
            ["wheat noodles"] = new[] { "NOODLE", "PASTA" },
            ["rice noodles"] = new[] { "NOODLE", "PASTA", "RICE" },
            ["pasta"] = new[] { "PASTA", "MACARONI", "SPAGHETTI" },
            ["biscuits"] = new[] { "BISCUIT" },
            ["chocolate sandwich biscuits"] = new[] { "BISCUIT" },
            ["crackers"] = new[] { "CRACKER", "BISCUIT", "CRISPBREAD" },
            ["cake bars"] = new[] { "CAKE", "PASTRY", "BAKERS" },
            ["sandwich biscuits"] = new[] { "BISCUIT" },
            ["sweet biscuits"] = new[] { "BISCUIT" },
            ["soan papdi sweet"] = new[] { "CONFECTIONERY" },
            ["instant coffee"] = new[] { "COFFEE" },
            ["ground coffee"] = new[] { "COFFEE" },
            ["black tea"] = new[] { "TEA" },
            ["unrefined cane sugar"] = new[] { "SUGAR", "CANE" },
            ["mixed dried pulses"] = new[] { "LEGUMINOUS", "PULSE", "LENTIL", "BEAN" },
            ["black gram urad"] = new[] { "VIGNA", "MUNGO", "URID", "URAD", "BEAN" },
            ["black gram whole"] = new[] { "VIGNA", "MUNGO", "URID", "URAD", "BEAN" },
            ["mung beans"] = new[] { "VIGNA", "RADIATA", "MUNG", "BEAN" },
            ["green gram"] = new[] { "VIGNA", "RADIATA", "MUNG", "BEAN" },
            ["pigeon peas"] = new[] { "PIGEON", "LEGUMINOUS" },
            ["brown lentils"] = new[] { "LENTIL" },
            ["green tea"] = new[] { "TEA" },
            ["herbal tea"] = new[] { "TEA", "HERBAL", "INFUSION" },
            ["milk powder"] = new[] { "MILK" },
            ["condensed milk"] = new[] { "MILK" },
            ["evaporated milk"] = new[] { "MILK" },
            ["uht milk"] = new[] { "MILK" },
            ["cheese"] = new[] { "CHEESE" },
            ["butter"] = new[] { "BUTTER" },
            ["clarified butter ghee"] = new[] { "BUTTER", "GHEE" },
            ["soy sauce"] = new[] { "SOY", "SOYA", "SAUCE" },
            ["fish sauce"] = new[] { "FISH", "SAUCE" },
            ["oyster sauce"] = new[] { "OYSTER", "SAUCE" },
            ["tomato ketchup"] = new[] { "TOMATO", "KETCHUP", "SAUCE" },
            ["banana ketchup"] = new[] { "BANANA", "KETCHUP", "SAUCE" },
            ["mayonnaise"] = new[] { "MAYONNAISE", "SAUCE" },
            ["vinegar"] = new[] { "VINEGAR", "ACETIC" },
            ["fruit juice"] = new[] { "JUICE" },
            ["coconut water"] = new[] { "COCONUT", "WATER" },
            ["honey"] = new[] { "HONEY" },
            ["jaggery"] = new[] { "SUGAR" },
            ["peanut butter"] = new[] { "GROUNDNUT", "PEANUT" },
            ["monosodium glutamate"] = new[] { "GLUTAMATE", "GLUTAMIC" },
            ["stock cubes"] = new[] { "SOUP", "BROTH", "BOUILLON" },
            ["vermicelli"] = new[] { "PASTA", "VERMICELLI" },
            ["chicken meat"] = new[] { "CHICKEN", "POULTRY" },
            ["goat meat"] = new[] { "GOAT" },
            ["lamb meat"] = new[] { "LAMB", "SHEEP" },
            ["beef meat"] = new[] { "BOVINE", "BEEF" },
            ["prawns shrimp"] = new[] { "PRAWN", "SHRIMP" },
            ["squid cuttlefish"] = new[] { "SQUID", "CUTTLEFISH" },
            ["mackerel fish"] = new[] { "MACKEREL" },
            ["mackerel prepared or preserved"] = new[] { "MACKEREL" },
            ["tilapia fish"] = new[] { "TILAPIA" },
            ["tuna prepared or preserved"] = new[] { "TUNA" },
            ["sardines prepared or preserved"] = new[] { "SARDINE" },
            ["corned beef"] = new[] { "BOVINE", "BEEF" },
            ["prepared sausages"] = new[] { "SAUSAGE" },
            ["laundry detergent"] = new[] { "DETERGENT", "WASHING", "SURFACE ACTIVE" },
            ["laundry detergent powder"] = new[] { "DETERGENT", "WASHING", "SURFACE ACTIVE" },
            ["liquid laundry detergent"] = new[] { "DETERGENT", "WASHING", "SURFACE ACTIVE" },
            ["dishwashing preparation"] = new[] { "DISHWASH", "WASHING", "CLEANING", "SURFACE ACTIVE" },
            ["dishwashing liquid"] = new[] { "DISHWASH", "WASHING", "CLEANING", "SURFACE ACTIVE" },
            ["toilet soap"] = new[] { "SOAP" },
            ["shampoo"] = new[] { "SHAMPOO", "HAIR" },
            ["hair conditioner"] = new[] { "HAIR" },
            ["facial skin-care cleanser"] = new[] { "SKIN", "BEAUTY", "MAKE-UP" },
            ["toothpaste"] = new[] { "TOOTHPASTE", "DENTIFRICE" },
            ["baby diapers"] = new[] { "DIAPER", "NAPKIN", "BABY" },
            ["sanitary pads"] = new[] { "SANITARY", "PAD", "TOWEL", "NAPKIN" },
            ["aluminium foil"] = new[] { "ALUMINIUM", "ALUMINUM", "FOIL" },
            ["incense sticks"] = new[] { "INCENSE" },
            ["mosquito coils"] = new[] { "INSECTICIDE", "MOSQUITO" }
        };
}
