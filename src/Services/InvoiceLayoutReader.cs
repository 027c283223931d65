using System.Text.RegularExpressions;
using IntrastatInvoiceAssistant.Models;

namespace IntrastatInvoiceAssistant.Services;

/// <summary>
/// Reads product rows from an invoice by column positions. X values are fractions of the page
/// width and FirstItemTop a fraction of the page height from its top, the units of the PdfTextCache
/// words. Thread-safe: it keeps no state of its own.
/// </summary>
public sealed class InvoiceLayoutReader
{
    public const string DescriptionRole = "Item description";
    public const string OriginRole = "Origin";
    public const string QuantityRole = "Quantity";
    public const string NetWeightRole = "Net weight";
    public const string UnitPriceRole = "Unit price";
    public const string LineValueRole = "Line total / invoice value";

    private static readonly Regex PureNumberRegex = new(@"^[-+]?\d[\d.,]*-?$", RegexOptions.Compiled);
    private static readonly Regex DescriptionHeaderRegex = new(@"^(DESCRIPTION|DESCRIZIONE|OMSCHRIJVING|BESCHRIJVING|PRODUCT|PRODOTTO|ARTICLE|ARTIKEL|ARTICOLO|ITEM|GOODS)$", RegexOptions.Compiled);
    private static readonly Regex QuantityHeaderRegex = new(@"^(QTY|QUANTITY|AANTAL|QTA|QUANTITA|QUANTITÀ|PCS|UNITS)$", RegexOptions.Compiled);
    private static readonly Regex UnitPriceHeaderRegex = new(@"^(PRICE|PRIJS|PREZZO|RATE|STUKPRIJS)$", RegexOptions.Compiled);
    private static readonly Regex LineValueHeaderRegex = new(@"^(AMOUNT|TOTAL|TOTAAL|TOTALE|BEDRAG|IMPORTO|VALUE)$", RegexOptions.Compiled);
    private static readonly Regex WeightHeaderRegex = new(@"^(WEIGHT|GEWICHT|PESO|NETT)$", RegexOptions.Compiled);
    private static readonly Regex OriginHeaderRegex = new(@"^(ORIGIN|ORIGINE|HERKOMST|COO)$", RegexOptions.Compiled);
    private static readonly Regex SubtotalRegex = new(@"\bSUB\s*TOTA(?:L|AL|LE)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private sealed class Row
    {
        public int Page;
        public double Top, Bottom, Left, Right;
        public readonly Dictionary<string, string> Columns = new();
        public readonly List<string> DescriptionLines = [];
        public readonly List<string> RawLines = [];
    }

    public List<InvoiceItemCandidate> Read(string pdfPath, InvoiceLayoutProfile layout)
    {
        var snapshot = PdfTextCache.Get(pdfPath);
        var mode = ResolveNumberFormat(layout.NumberFormatMode, snapshot);
        var items = new List<InvoiceItemCandidate>();
        foreach (var row in ReadRows(snapshot, layout))
        {
            var description = InvoiceTextRules.CleanDescription(string.Join(" ", row.DescriptionLines));
            var quantity = Number(row, QuantityRole, mode, "Quantity");
            var unitPrice = Number(row, UnitPriceRole, mode, "Unit price");
            var lineValue = Number(row, LineValueRole, mode, "Money");
            var value = layout.HasLineValue ? lineValue : Math.Round(quantity * unitPrice, 2, MidpointRounding.AwayFromZero);
            var item = new InvoiceItemCandidate
            {
                SourceOrder = items.Count + 1,
                Description = description,
                RawText = string.Join(" ", row.RawLines),
                Quantity = quantity,
                InvoiceValue = value,
                CountryOfOrigin = Origin(row, layout),
                Marker = new PdfMarker { PageNumber = row.Page, Left = row.Left, Top = row.Top, Width = Math.Max(0.002, row.Right - row.Left), Height = Math.Max(0.002, row.Bottom - row.Top) }
            };
            if (layout.HasNetMass) item.NetMass = Number(row, NetWeightRole, mode, "Weight");
            if (item.NetMass <= 0)
            {
                item.NetMass = InvoiceWeightInference.InferNetMassKg(description, quantity);
                item.NetMassCalculatedFromPack = item.NetMass > 0;
            }
            item.DetectionConfidence = Confidence(item, layout, unitPrice, lineValue);
            items.Add(item);
        }
        return items;
    }

    /// <summary>
    /// The item table's header row: its column positions and the first row below it; null when no
    /// line names a description column together with a quantity, price or amount column.
    /// </summary>
    public InvoiceLayoutProfile? TryBuildProfileFromTableHeaders(string pdfPath)
    {
        var snapshot = PdfTextCache.Get(pdfPath);
        foreach (var line in snapshot.Lines)
        {
            var profile = ProfileFromHeader(line);
            if (profile is null) continue;
            var next = snapshot.Lines.FirstOrDefault(x => x.Page == line.Page && x.Top > line.Bottom - 0.001);
            profile.FirstItemPage = line.Page;
            profile.FirstItemTop = next?.Top ?? line.Bottom;
            return profile;
        }
        return null;
    }

    /// <summary>
    /// The text each set column holds on the first item row, keyed by role name.
    /// </summary>
    public IReadOnlyDictionary<string, string> GetFieldPreviewSamples(string pdfPath, InvoiceLayoutProfile layout)
    {
        var first = ReadRows(PdfTextCache.Get(pdfPath), layout).FirstOrDefault();
        if (first is null) return new Dictionary<string, string>();
        var samples = first.Columns.Where(x => x.Key != DescriptionRole).ToDictionary(x => x.Key, x => x.Value);
        samples[DescriptionRole] = string.Join(" ", first.DescriptionLines);
        return samples;
    }

    /// <summary>
    /// The top of the text line at or nearest to y on the page; y itself when the page has no text.
    /// </summary>
    public double SnapToRowTop(string pdfPath, int pageNumber, double y)
    {
        var line = PdfTextCache.Get(pdfPath).Lines.Where(x => x.Page == pageNumber)
            .OrderBy(x => y >= x.Top && y <= x.Bottom ? 0 : Math.Min(Math.Abs(y - x.Top), Math.Abs(y - x.Bottom)))
            .FirstOrDefault();
        return line?.Top ?? y;
    }

    public string ExtractTextInRegion(string pdfPath, PdfMarker region)
    {
        var right = region.Left + region.Width;
        var bottom = region.Top + region.Height;
        var words = PdfTextCache.Get(pdfPath).Lines.Where(x => x.Page == region.PageNumber)
            .SelectMany(line => line.Words)
            .Where(w => w.Left < right && w.Right > region.Left && w.Top < bottom && w.Bottom > region.Top)
            .Select(w => w.Text);
        return string.Join(" ", words).Trim();
    }

    private static IEnumerable<Row> ReadRows(PdfTextCache.Snapshot snapshot, InvoiceLayoutProfile layout)
    {
        var columns = new List<(string Role, double X)>();
        void Add(string role, double x) { if (x >= 0) columns.Add((role, x)); }
        Add(DescriptionRole, layout.DescriptionX);
        Add(OriginRole, layout.OriginX);
        Add(QuantityRole, layout.QuantityX);
        Add(NetWeightRole, layout.NetMassX);
        Add(UnitPriceRole, layout.UnitPriceX);
        Add(LineValueRole, layout.LineValueX);
        if (columns.Count == 0) yield break;
        // A row starts on a line with a number in its value column (else price, else quantity);
        // a line without one continues the description of the row above.
        var anchorRole = layout.HasLineValue ? LineValueRole : layout.HasUnitPrice ? UnitPriceRole : layout.HasQuantity ? QuantityRole : null;

        Row? current = null;
        var endedPage = 0;
        foreach (var line in snapshot.Lines)
        {
            if (line.Page < layout.FirstItemPage || line.Page == endedPage) continue;
            if (line.Page == layout.FirstItemPage && layout.FirstItemTop >= 0 && line.Bottom < layout.FirstItemTop + 0.001) continue;
            if (ProfileFromHeader(line) is not null) continue;

            var (cells, inDescriptionColumn) = SplitIntoColumns(line, columns);
            var description = cells.GetValueOrDefault(DescriptionRole, "");
            // A line with a description and its quantity or value in the table's columns (each of
            // the two that the table has) is a product row, whatever words its description holds.
            var productRow = inDescriptionColumn && (layout.HasQuantity || layout.HasLineValue) &&
                (!layout.HasQuantity || cells.ContainsKey(QuantityRole)) && (!layout.HasLineValue || cells.ContainsKey(LineValueRole));
            if (!productRow && InvoiceTextRules.IsHardBoundary(line.Text))
            {
                // A subtotal ends the rows of its page only; any other total ends the table.
                if (!SubtotalRegex.IsMatch(line.Text)) break;
                endedPage = line.Page;
                continue;
            }
            if (!productRow && description.Length > 0 && InvoiceTextRules.IsNoise(description)) continue;
            if (InvoiceTextRules.IsTransport(line.Text)) continue;

            var startsRow = anchorRole is null || cells.ContainsKey(anchorRole);
            if (!startsRow)
            {
                // A wrapped description joins its row when it sits close below it on the same page.
                if (current is not null && line.Page == current.Page && line.Top - current.Bottom < 2.5 * Math.Max(0.008, line.Bottom - line.Top) && description.Length > 0)
                {
                    current.DescriptionLines.Add(description);
                    current.RawLines.Add(line.Text);
                    Extend(current, line);
                }
                continue;
            }

            if (current is not null) yield return current;
            current = new Row { Page = line.Page, Top = line.Top, Bottom = line.Bottom, Left = line.Left, Right = line.Right };
            foreach (var cell in cells.Where(x => x.Key != DescriptionRole)) current.Columns[cell.Key] = cell.Value;
            if (description.Length > 0) current.DescriptionLines.Add(description);
            current.RawLines.Add(line.Text);
        }
        if (current is not null) yield return current;
    }

    /// <summary>
    /// Each word goes to the nearest column; a numeric column keeps only the plain number nearest
    /// to it, and the other plain numbers under it belong to no column. Every other word stays
    /// with the description. Also tells whether a word stands in the description column itself.
    /// </summary>
    private static (Dictionary<string, string> Cells, bool InDescriptionColumn) SplitIntoColumns(PdfTextCache.TextLine line, List<(string Role, double X)> columns)
    {
        static double Distance(PdfTextCache.WordToken w, double x) => x < w.Left ? w.Left - x : x > w.Right ? x - w.Right : 0;
        var claimed = new Dictionary<string, PdfTextCache.WordToken>();
        var underNumericColumn = new HashSet<PdfTextCache.WordToken>();
        var inDescriptionColumn = false;
        foreach (var word in line.Words)
        {
            var nearest = columns.OrderBy(c => Distance(word, c.X)).First();
            if (nearest.Role == DescriptionRole)
            {
                inDescriptionColumn = true;
                continue;
            }
            var fits = nearest.Role == OriginRole ? word.Text.Any(char.IsLetter) : PureNumberRegex.IsMatch(word.Text);
            if (fits && nearest.Role != OriginRole) underNumericColumn.Add(word);
            if (fits && (!claimed.TryGetValue(nearest.Role, out var held) || Distance(word, nearest.X) < Distance(held, nearest.X)))
                claimed[nearest.Role] = word;
        }
        var cells = claimed.ToDictionary(x => x.Key, x => x.Value.Text);
        if (columns.Any(c => c.Role == DescriptionRole))
        {
            var rest = string.Join(" ", line.Words.Where(w => !claimed.ContainsValue(w) && !underNumericColumn.Contains(w)).Select(w => w.Text)).Trim();
            if (rest.Length > 0) cells[DescriptionRole] = rest;
        }
        return (cells, inDescriptionColumn);
    }

    private static InvoiceLayoutProfile? ProfileFromHeader(PdfTextCache.TextLine line)
    {
        var profile = new InvoiceLayoutProfile();
        var words = line.Words;
        for (var i = 0; i < words.Count; i++)
        {
            var word = words[i].Text.Trim(':', '.', '(', ')').ToUpperInvariant();
            var next = i + 1 < words.Count ? words[i + 1].Text.ToUpperInvariant() : "";
            var center = (words[i].Left + words[i].Right) / 2;
            if (DescriptionHeaderRegex.IsMatch(word) && next is not ("CODE" or "NO" or "NR" or "NO.") && profile.DescriptionX < 0) profile.DescriptionX = words[i].Left;
            else if (QuantityHeaderRegex.IsMatch(word) && profile.QuantityX < 0) profile.QuantityX = center;
            else if (UnitPriceHeaderRegex.IsMatch(word) && profile.UnitPriceX < 0) profile.UnitPriceX = center;
            else if (LineValueHeaderRegex.IsMatch(word) && profile.LineValueX < 0) profile.LineValueX = center;
            else if (WeightHeaderRegex.IsMatch(word) && profile.NetMassX < 0) profile.NetMassX = center;
            else if (OriginHeaderRegex.IsMatch(word) && profile.OriginX < 0) profile.OriginX = center;
        }
        return profile.HasDescription && (profile.HasQuantity || profile.HasUnitPrice || profile.HasLineValue) ? profile : null;
    }

    private static void Extend(Row row, PdfTextCache.TextLine line)
    {
        row.Bottom = Math.Max(row.Bottom, line.Bottom);
        row.Left = Math.Min(row.Left, line.Left);
        row.Right = Math.Max(row.Right, line.Right);
    }

    private static string ResolveNumberFormat(string? mode, PdfTextCache.Snapshot snapshot) =>
        mode is NumberFormatModes.DotDecimal or NumberFormatModes.CommaDecimal
            ? mode
            : InvoiceNumberParser.Detect(snapshot.Lines.Select(x => x.Text));

    private static decimal Number(Row row, string role, string mode, string parseRole) =>
        row.Columns.TryGetValue(role, out var raw) ? InvoiceNumberParser.ParseField(raw, mode, parseRole) : 0m;

    private static string Origin(Row row, InvoiceLayoutProfile layout)
    {
        if (layout.OriginMode == "Same origin for all items") return (layout.SameOrigin ?? "").Trim().ToUpperInvariant();
        if (layout.OriginMode == "Enter origin manually for each item") return "";
        var code = row.Columns.GetValueOrDefault(OriginRole, "").Trim().ToUpperInvariant();
        return code.Length == 2 && code.All(char.IsLetter) ? code : "";
    }

    /// <summary>
    /// 0-100: a useful description, a quantity and a value each add to it, and a value that agrees
    /// with quantity × unit price adds the rest.
    /// </summary>
    private static double Confidence(InvoiceItemCandidate item, InvoiceLayoutProfile layout, decimal unitPrice, decimal lineValue)
    {
        double score = 55;
        if (InvoiceTextRules.IsUsefulProductDescription(item.Description)) score += 20;
        if (item.Quantity > 0) score += 10;
        if (item.InvoiceValue > 0) score += 10;
        if (layout.HasLineValue && layout.HasQuantity && layout.HasUnitPrice && item.Quantity > 0 && unitPrice > 0)
            score += Math.Abs(item.Quantity * unitPrice - lineValue) <= Math.Max(0.02m, lineValue * 0.01m) ? 5 : -15;
        else score += 5;
        return Math.Clamp(score, 0, 100);
    }
}
