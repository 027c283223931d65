/*
 * Reads numbers, descriptions and weights out of invoice text lines and rates how good a line-item
 * reading is. Detect scores the lines' number tokens and header words to choose dot-decimal or
 * comma-decimal. The ParseField family strips each raw value and reads it under that mode, and a
 * role decides how many trailing digits after a lone separator count as decimals. InvoiceTextRules
 * supplies the keyword tests that InvoiceReadQuality uses to score a reading and to decide whether
 * a remembered layout may replace the automatic one. InvoiceWeightInference turns pack sizes in a
 * description into kilograms, falling back to GroceryProductInterpreter.
 */
using System.Text.RegularExpressions;
using IntrastatInvoiceAssistant.Models;

namespace IntrastatInvoiceAssistant.Services;
/// <summary>
/// The strings double as keys: ParseField treats only an exact CommaDecimal match as comma mode, so
/// Auto or any other text parses as dot-decimal.
/// </summary>
public static class NumberFormatModes { public const string Auto="Auto detect"; public const string DotDecimal="Dot decimal (1,234.56)"; public const string CommaDecimal="Comma decimal (1.234,56)"; public static readonly string[] All={Auto,DotDecimal,CommaDecimal}; }
public static class InvoiceNumberParser {
    /// <summary>
    /// Signed runs of digits, dots and commas not touching a letter or digit, so part codes such as
    /// "A123" are not counted.
    /// </summary>
    private static readonly Regex NumberTokenRegex=new(@"(?<![A-Za-z0-9])[-+]?\d[\d.,]*(?![A-Za-z0-9])",RegexOptions.Compiled);
    /// <summary>
    /// Tokens shaped as day, month and year are skipped so their separators don't count as votes.
    /// </summary>
    private static readonly Regex DateLikeRegex=new(@"^\d{1,2}[./-]\d{1,2}[./-]\d{2,4}$",RegexOptions.Compiled);
    /// <summary>
    /// Never returns Auto. Comma must lead by more than 1.5 points, so empty input or a near tie
    /// gives DotDecimal.
    /// </summary>
    public static string Detect(IEnumerable<string> invoiceLines) {
        double commaDec=0,dotDec=0; var lines=invoiceLines.Where(x=>!string.IsNullOrWhiteSpace(x)).ToList(); var all=string.Join(" ",lines);
        // Whole-word header keywords add a fixed bias before any digits are looked at.
        if(Regex.IsMatch(all,@"\b(AANTAL|OMSCHRIJVING|PRIJS|TOTAAL|FACTUUR|FACTUURDATUM|FACTUURNUMMER|BEDRAG|GRONDSLAG|PAGINA|SUBTOTAAL)\b",RegexOptions.IgnoreCase)) commaDec+=12;
        if(Regex.IsMatch(all,@"\b(TRASPORTO|PREZZO|DESCRIZIONE|FATTURA|TOTALE|PARTITA\s+IVA|IMPONIBILE)\b",RegexOptions.IgnoreCase)) commaDec+=10;
        int dotTrailing=0,dotThousands=0,commaTrailing=0,commaThousands=0;
        // Cleaning drops the sign, and tokens shorter than two characters (single digits) carry no
        // separator evidence.
        foreach(var line in lines) foreach(Match match in NumberTokenRegex.Matches(line??"")) { var token=match.Value.Trim(); if(DateLikeRegex.IsMatch(token)) continue; var cleaned=Regex.Replace(token,"[^0-9.,]",""); if(cleaned.Length<2) continue;
            int commas=cleaned.Count(c=>c==','),dots=cleaned.Count(c=>c=='.');
            // With both separators the later one is the decimal: "1.234,56" adds 20 to the comma
            // score.
            if(commas>0 && dots>0) { if(cleaned.LastIndexOf('.')>cleaned.LastIndexOf(',')) dotDec+=20; else commaDec+=20; continue; }
            // "12,50" (two trailing digits) counts as comma-trailing; "1,250" (three) counts as
            // dotThousands.
            if(commas==1) { int d=cleaned.Length-cleaned.LastIndexOf(',')-1; if(d is >=1 and <=2) commaTrailing++; else if(d==3) dotThousands++; }
            else if(commas>1 && AllGroupsAreThousands(cleaned,',')) dotDec+=2;
            if(dots==1) { int d=cleaned.Length-cleaned.LastIndexOf('.')-1; if(d is >=1 and <=2) dotTrailing++; else if(d==3) commaThousands++; }
            else if(dots>1 && AllGroupsAreThousands(cleaned,'.')) commaDec+=2;
        }
        // Trailing-digit counts give at most 18 points each: 20 dot-trailing tokens give 25,
        // capped to 18.
        dotDec+=Math.Min(18,dotTrailing*1.25); commaDec+=Math.Min(18,commaTrailing*1.25);
        // Needs three or more comma-plus-three-digit tokens and at least one comma-trailing token;
        // 8 such tokens add 8×0.25 = 2 points, capped at 5.
        if(dotThousands>=3 && commaTrailing>0) commaDec+=Math.Min(5,dotThousands*.25);
        if(commaThousands>=3 && dotTrailing>0) dotDec+=Math.Min(5,commaThousands*.25);
        return commaDec>dotDec+1.5?NumberFormatModes.CommaDecimal:NumberFormatModes.DotDecimal;
    }
    public static decimal Parse(string raw,string mode)=>ParseField(raw,mode,"General");
    public static decimal ParseField(string raw,string mode,string role) {
        // Only digits, separators and signs survive, so "€ 1.234,56" becomes "1.234,56"; empty or
        // sign-only input reads as 0.
        if(string.IsNullOrWhiteSpace(raw)) return 0m; raw=Regex.Replace(raw.Trim(),@"[^0-9,.\-+]",""); if(string.IsNullOrWhiteSpace(raw)||raw=="+"||raw=="-") return 0m;
        char decimalSeparator=mode==NumberFormatModes.CommaDecimal?',':'.', groupingSeparator=decimalSeparator==','?'.':',';
        // Unparseable text yields 0 rather than an exception, so callers can't tell failure from a
        // real zero without TryParseField.
        return decimal.TryParse(Normalize(raw,decimalSeparator,groupingSeparator,role),System.Globalization.NumberStyles.AllowLeadingSign|System.Globalization.NumberStyles.AllowDecimalPoint,System.Globalization.CultureInfo.InvariantCulture,out var value)?value:0m;
    }
    public static bool TryParse(string raw,string mode,out decimal value)=>TryParseField(raw,mode,"General",out value);
    /// <summary>
    /// Success needs a nonblank, non-sign cleaned text and either a nonzero value or a '0' digit,
    /// so "0,00" succeeds while "..." fails.
    /// </summary>
    public static bool TryParseField(string raw,string mode,string role,out decimal value) { value=ParseField(raw,mode,role); if(string.IsNullOrWhiteSpace(raw)) return false; var c=Regex.Replace(raw.Trim(),@"[^0-9,.\-+]",""); return !(string.IsNullOrWhiteSpace(c)||c=="+"||c=="-") && (value!=0m||c.Any(ch=>ch=='0')); }
    /// <summary>
    /// Parses deliberate user input in the product editor.  One unambiguous
    /// single separator is honoured exactly; ambiguous grouped digits retain
    /// the normal role rules.
    /// </summary>
    public static decimal ParseUserEntry(string raw) {
        // Blank input returns 0.
        if(string.IsNullOrWhiteSpace(raw)) return 0m;
        // Internal spaces are removed, so "1 250,5" becomes "1250,5" before the separators are
        // inspected.
        string c=raw.Trim().Replace(" ","");
        // With both separators the later one is the decimal, read as Money: "1.250,75" gives
        // 1250.75.
        if(c.Contains(',')&&c.Contains('.')) return ParseField(c,c.LastIndexOf(',')>c.LastIndexOf('.')?NumberFormatModes.CommaDecimal:NumberFormatModes.DotDecimal,"Money");
        // One comma or dot with 1 to 3 trailing digits is a decimal in the editor, so "1,250" gives
        // 1.25 and "1.125" gives 1.125.
        if(c.Contains(',')) { int d=c.Length-c.LastIndexOf(',')-1; return ParseField(c,d>=1&&d<=3?NumberFormatModes.CommaDecimal:NumberFormatModes.DotDecimal,"Weight"); }
        // No comma: dots follow the Weight rules in dot mode.
        return ParseField(c,NumberFormatModes.DotDecimal,"Weight");
    }
    /// <summary>
    /// The sign is kept only when it leads; leading signs are stripped before the separators are
    /// counted.
    /// </summary>
    private static string Normalize(string raw,char decimalSeparator,char groupingSeparator,string role) {
        string sign=raw.StartsWith('-')?"-":""; string unsigned=raw.TrimStart('+','-');
        // Both separators present: grouping is removed first, so in comma mode "1.234,56" →
        // "1234,56" → "1234.56".
        if(unsigned.Contains(decimalSeparator)&&unsigned.Contains(groupingSeparator)) return NormalizeSingleSeparator(sign,unsigned.Replace(groupingSeparator.ToString(),""),decimalSeparator,role,true);
        // Only the grouping separator: it is dropped whatever the digit count, so in dot mode
        // "1,250" gives 1250.
        if(!unsigned.Contains(decimalSeparator)&&unsigned.Contains(groupingSeparator)) return sign+unsigned.Replace(groupingSeparator.ToString(),"");
        // Only the decimal separator, or neither, goes through the role rules.
        return NormalizeSingleSeparator(sign,unsigned,decimalSeparator,role,true);
    }

    private static string NormalizeSingleSeparator(string sign,string unsigned,char separator,string role,bool configuredDecimal) {
        // No separator: digits only remain.
        int count=unsigned.Count(c=>c==separator); if(count==0) return sign+Regex.Replace(unsigned,"[^0-9]","");
        // Several separators in valid thousand groups are all grouping: dot mode "1.234.567" gives
        // 1234567.
        if(count>1 && AllGroupsAreThousands(unsigned,separator)) return sign+unsigned.Replace(separator.ToString(),"");
        // The last separator splits the value and earlier ones are dropped: dot mode "1.2.34"
        // gives "12.34".
        int index=unsigned.LastIndexOf(separator); string whole=unsigned[..index].Replace(separator.ToString(),""); string trailing=unsigned[(index+1)..];
        // Leftover signs or other characters in either part are discarded rather than failing the
        // parse.
        if(!whole.All(char.IsDigit)||!trailing.All(char.IsDigit)) return sign+Regex.Replace(unsigned,"[^0-9]","");
        // The role sets the decimal width: Money "1.250" is 1250, Weight "1.250" is 1.25, and Unit
        // price "0.1234" is 0.1234.
        bool trailingDecimal=role switch { "Quantity"or"Weight"=>trailing.Length is>=1 and<=3, "Unit price"=>trailing.Length is>=1 and<=4, "Money"=>trailing.Length is>=1 and<=2, _=>trailing.Length is>=1 and<=2 };
        return trailingDecimal ? sign+whole+"."+trailing : sign+unsigned.Replace(separator.ToString(),"");
    }
    /// <summary>
    /// The first group must have 1 to 3 digits and every later group exactly 3: "12,345,678"
    /// passes, "1234,567" and "1,23" fail.
    /// </summary>
    private static bool AllGroupsAreThousands(string numberToken,char separator) { var groups=numberToken.Split(separator); return groups.Length>1 && groups[0].Length is>=1 and<=3 && groups.All(x=>x.Length>0 && x.All(char.IsDigit)) && groups.Skip(1).All(x=>x.Length==3); }
}
public static class InvoiceReadQuality {
    /// <summary>
    /// Scores the actual reading: useful descriptions, populated values and
    /// agreement of the item sum with the detected invoice total.
    /// </summary>
    public static double Score(IReadOnlyList<InvoiceItemCandidate> items,InvoiceHeader header) {
        // An empty reading scores 0.
        if(items.Count==0) return 0;
        int descriptions=items.Count(x=>InvoiceTextRules.IsUsefulProductDescription(x.Description));
        int populated=items.Count(x=>x.InvoiceValue>0||x.Quantity>0||x.NetMass>0);
        int values=items.Count(x=>x.InvoiceValue>0);
        int noisy=items.Count(x=>InvoiceTextRules.IsNoise(x.Description)||InvoiceTextRules.IsTransport(x.Description));

        // Base 25, up to 60 from the three coverage ratios, up to 30 off for noise, then −25 to
        // +20 from the total check, clamped to 0–100.
        double score=25;
        // Example with 10 items, 9 useful, 10 populated, 8 valued and 1 noisy: 25 + 25.2 + 20 +
        // 9.6 − 3 = 76.8.
        score+=28d*descriptions/items.Count;
        score+=20d*populated/items.Count;
        score+=12d*values/items.Count;
        score-=30d*noisy/items.Count;

        decimal goodsTotal=header.DetectedInvoiceTotal;
        // Freight is subtracted only when the mode holds this exact text; the result is floored at
        // 0.
        if(header.FreightOrInsurance>0 && header.FreightMode=="Separate freight detected on invoice")
            goodsTotal=Math.Max(0,goodsTotal-header.FreightOrInsurance);
        if(goodsTotal>0) {
            // Negative item values count as zero. A ratio of 0.5 subtracts 20, and any ratio of
            // 0.625 or more hits the 25 cap.
            double ratio=(double)(Math.Abs(items.Sum(x=>Math.Max(0,x.InvoiceValue))-goodsTotal)/goodsTotal);
            if(ratio<=0.002) score+=20;
            else if(ratio<=0.01) score+=16;
            else if(ratio<=0.03) score+=10;
            else if(ratio<=0.08) score+=3;
            else score-=Math.Min(25,ratio*40);
        }
        // The total check is skipped when no positive goods total remains.
        return Math.Clamp(score,0,100);
    }

    /// <summary>
    /// Prefer the reading with the better independent score.
    /// </summary>
    public static bool RememberedLayoutIsSafe(IReadOnlyList<InvoiceItemCandidate> remembered,
        IReadOnlyList<InvoiceItemCandidate> automatic,InvoiceHeader header) {
        // An empty remembered reading is never preferred.
        if(remembered.Count==0) return false;
        int rememberedUseful=remembered.Count(x=>InvoiceTextRules.IsUsefulProductDescription(x.Description));
        // At least 85% useful descriptions, rounded up: 7 items need 6.
        if(rememberedUseful<Math.Ceiling(remembered.Count*.85)) return false;
        // Against 10 automatic items, the remembered reading needs at least max(2, 4) = 4 items.
        if(automatic.Count>=4 && remembered.Count<Math.Max(2,(int)Math.Floor(automatic.Count*.45))) return false;
        double rememberedScore=Score(remembered,header);
        double automaticScore=Score(automatic,header);
        // The remembered reading may trail the automatic score by up to 7 points but must reach 62
        // on its own.
        return rememberedScore>=62 && rememberedScore+7>=automaticScore;
    }
}
public static class InvoiceTextRules {
    public static bool IsNoise(string? text) {
        // Blank text counts as noise.
        if(string.IsNullOrWhiteSpace(text)) return true;
        string t=Regex.Replace((text??"").Trim(),@"\s+"," ");
        // Lines beginning with an underscore are treated as noise.
        if(t.StartsWith("_",StringComparison.Ordinal)) return true;
        if(ControlLineRegex.IsMatch(t)) return true;
        // A keyword anywhere as a whole word is enough, so a description containing "TOTAL" is
        // noise.
        return NoiseRegex.IsMatch(t);
    }
    public static bool IsHardBoundary(string? text)=>!string.IsNullOrWhiteSpace(text)&&HardBoundaryRegex.IsMatch(text!);
    public static bool IsTransport(string? text)=>!string.IsNullOrWhiteSpace(text)&&TransportRegex.IsMatch(text!);
    public static bool IsUsefulProductDescription(string? text) {
        if(string.IsNullOrWhiteSpace(text)) return false;
        // The description must still have 3+ characters after cleaning, not be noise, and contain
        // at least three letters.
        string d=CleanDescription(text!); if(d.Length<3||IsNoise(d)) return false; return d.Count(char.IsLetter)>=3;
    }
    public static string CleanDescription(string value) {
        value??=""; value=value.Replace('\u00A0',' ');
        // Drops a leading 3–24 character code containing a digit before "-", "|" or ":": "AB123 -
        // Tomato sauce" becomes "Tomato sauce".
        value=Regex.Replace(value,@"^\s*(?=[A-Z0-9._/-]{3,24}\s*[-|:]\s*)(?=[A-Z0-9._/-]*\d)[A-Z0-9._/-]{3,24}\s*[-|:]\s*","",RegexOptions.IgnoreCase);
        // Drops a leading number of up to 12 digits followed by whitespace.
        value=Regex.Replace(value,@"^\s*\d{1,12}\s+","",RegexOptions.IgnoreCase);
        // Drops a leading 4–20 character token with a digit followed by a space, so "X4512 Olive
        // oil" becomes "Olive oil".
        value=Regex.Replace(value,@"^\s*(?=[A-Z0-9._/-]{4,20}\s)(?=[A-Z0-9._/-]*\d)[A-Z0-9._/-]{4,20}\s+","",RegexOptions.IgnoreCase);
        // From the internal code marker or lot-data label to the end of the text is removed.
        value=Regex.Replace(value,@"\bCOD\.?\s*INT\.?\s*[:.]?\s*\d+.*$","",RegexOptions.IgnoreCase);
        value=Regex.Replace(value,@"\bL/DATA\s*:\s*\S+.*$","",RegexOptions.IgnoreCase);
        // Removes a trailing unit word followed by two numbers, such as " PCS 12 3,50".
        value=Regex.Replace(value,@"\s+(?:EA|PCS?|PKT|CTN|CAR)\s+[-+]?\d[\d.,]*\s+[-+]?\d[\d.,]*\s*$","",RegexOptions.IgnoreCase);
        return Regex.Replace(value,@"\s+"," ").Trim(' ','-',':','|','_');
    }
    /// <summary>Stable product identifier.</summary>
    public static string NormalizeProductKey(string? value)=> Regex.Replace((value??"").ToUpperInvariant(),@"[^\p{L}\p{N}]","");
    private static readonly Regex NoiseRegex=new(@"\b(BANK|BANKDETAILS|IBAN|SWIFT|BIC|ACCOUNT|EMAIL|PHONE|TEL|FAX|ADDRESS|POSTCODE|PAGE\s*\d*|PAGINA\s*\d*|INVOICE\s*(?:NO|NUMBER|DATE)?|FACTUUR(?:NUMMER|DATUM)?|FATTURA|CUSTOMER|BUYER|Klantnummer|SHIP\s*TO|BILL\s*TO|VAT|BTW|TAX|IVA|TOTAL|TOTAAL|TOTALE|SUBTOTAL|SUBTOTAAL|GRAND\s+TOTAL|FACTUURBEDRAG|GRONDSLAG|BEDRAG|BALANCE|PAYMENT|DUE\s*DATE|TERMS|FREIGHT|SHIPPING|CARRIAGE|TRANSPORT|TRASPORTO|DELIVERY|DISCOUNT|GROSS\s*WEIGHT|NET\s*WEIGHT|TOTAAL\s+GEWICHT|DESCRIPTION|DESCRIZIONE|OMSCHRIJVING|QUANTITY|QTY|AANTAL|UNIT\s*PRICE|PRIJS|PREZZO|ARTIKELCODES?|ARTICLE\s*CODES?|DESTINATION|AGENT|CONTACT|ORDER\s+INFO|ORDER\s+CONFIRMED|HANDTEKENING|MAXIMUM\s+ALLOWED\s+CASH|COD\.?\s*INT\.?|L/DATA|EXEMPT\s+ART|TAXABLE\s+AMNT|OPEN\s+ITEMS|PACKAGES?|PALLETS?|VOLUME\s*M3|FORWARDER|DRIVER(?:'S)?\s+SIGNATURE|DATE/TIME\s+TRANSPORT|INTERNAL\s+REF|FISCAL\s+CODE|STAGE)\b",RegexOptions.IgnoreCase|RegexOptions.Compiled);
    /// <summary>
    /// Totals and payment keywords, tested by IsHardBoundary.
    /// </summary>
    private static readonly Regex HardBoundaryRegex=new(@"\b(TOTAL|TOTAAL|TOTALE|SUBTOTAL|SUBTOTAAL|GRAND\s+TOTAL|FACTUURBEDRAG|PAYMENT|BANK|IBAN|SWIFT|BALANCE|AMOUNT\s+DUE|INVOICE\s+TOTAL|TOTAAL\s+EXCL|TOTAAL\s+BTW|EXEMPT\s+ART)\b",RegexOptions.IgnoreCase|RegexOptions.Compiled);
    private static readonly Regex TransportRegex=new(@"\b(TRASPORTO|TRANSPORT(?:ATION)?|FREIGHT|SHIPPING|CARRIAGE|DELIVERY\s+CHARGE|INSURANCE)\b",RegexOptions.IgnoreCase|RegexOptions.Compiled);
    private static readonly Regex ControlLineRegex=new(@"\b(COD\.?\s*INT\.?|L/DATA|DDT\b|PO\s+OF\s+NO|TOTAAL\s+VORIGE\s+PAGINA|ZIE\s+VOLGENDE\s+PAGINA)\b",RegexOptions.IgnoreCase|RegexOptions.Compiled);
}
public static class InvoiceWeightInference {
    /// <summary>
    /// Longer forms come first so that "KGS" or "GRAMS" match whole before the single "G".
    /// </summary>
    private const string MassUnitPattern=@"(?:KILOGRAMMES?|KILOGRAMS?|KILOS?|KGS?|GRAMMES?|GRAMS?|GMS?|GRS?|GR|GM|G)";
    public static decimal InferNetMassKg(string? description,decimal quantity) {
        // A description containing the word GROSS yields no net mass; the gross variant skips this
        // check.
        if(string.IsNullOrWhiteSpace(description)||quantity<=0) return 0; var t=description!.ToUpperInvariant(); if(Regex.IsMatch(t,@"\bGROSS\b",RegexOptions.IgnoreCase)) return 0; return InferPackMassKg(t,quantity);
    }
    public static decimal InferGrossMassKg(string? description,decimal quantity)=>string.IsNullOrWhiteSpace(description)||quantity<=0?0:InferPackMassKg(description!.ToUpperInvariant(),quantity);
    private static decimal InferPackMassKg(string text,decimal qty) {
        // Pack counts: "6 X 500G" with quantity 2 gives 2 × 6 × 0.5 = 6.000 kg.
        var multi=Regex.Match(text,@"(?<!\d)(?<count>\d+)\s*[X×]\s*(?<size>\d+(?:[\.,]\d+)?)\s*(?<unit>"+MassUnitPattern+@")\b",RegexOptions.IgnoreCase);
        // A zero count or size returns 0 at once, without trying the later patterns.
        if(multi.Success) { decimal count=Parse(multi.Groups["count"].Value),size=Parse(multi.Groups["size"].Value); if(count<=0||size<=0) return 0; decimal kg=multi.Groups["unit"].Value.ToUpperInvariant().StartsWith("K",StringComparison.Ordinal)?size:size/1000m; return Math.Round(qty*count*kg,3,MidpointRounding.AwayFromZero); }
        // Kilograms are tried before grams, and sizes preceded by X or a digit are excluded;
        // "1,5KG" with quantity 4 gives 6.000.
        var kgOnly=Regex.Match(text,@"(?<![X×\d])(?<size>\d+(?:[\.,]\d+)?)\s*(?:KILOGRAMMES?|KILOGRAMS?|KILOS?|KGS?)\b",RegexOptions.IgnoreCase);
        if(kgOnly.Success) { decimal kg=Parse(kgOnly.Groups["size"].Value); if(kg>0) return Math.Round(qty*kg,3,MidpointRounding.AwayFromZero); }
        var gramsOnly=Regex.Match(text,@"(?<![X×\d])(?<size>\d+(?:[\.,]\d+)?)\s*(?:GRAMMES?|GRAMS?|GMS?|GRS?|GR|GM|G)\b",RegexOptions.IgnoreCase);
        // "250G" with quantity 3 gives 0.750 kg.
        if(gramsOnly.Success) { decimal grams=Parse(gramsOnly.Groups["size"].Value); if(grams>0) return Math.Round(qty*grams/1000m,3,MidpointRounding.AwayFromZero); }
        // The interpreter's estimate is returned unrounded when positive.
        var grocery=GroceryProductInterpreter.Interpret(text,qty,null); if(grocery.EstimatedNetMassKg>0) return grocery.EstimatedNetMassKg;
        return 0;
    }
    /// <summary>
    /// Commas become dots, so "1,5" and "1.500" both read as 1.5; failure gives 0.
    /// </summary>
    private static decimal Parse(string raw) { raw=raw.Trim().Replace(',','.'); return decimal.TryParse(raw,System.Globalization.NumberStyles.Any,System.Globalization.CultureInfo.InvariantCulture,out var v)?v:0m; }
}
