/*
 * Reads a PDF with PdfPig, converts each word's box into page-relative fractions, groups words
 * into text lines by vertical centre, and keeps only the most recent file's result in static
 * fields. Get builds a key from the full path (compared case-insensitively), last-write ticks and
 * length, and returns the stored snapshot on a match. On a miss it extracts outside the lock, then
 * stores the key and snapshot, so concurrent misses each extract and the last one stored remains.
 * Clear resets the stored key and snapshot.
 */
using System.IO;
using PdfPigDocument = UglyToad.PdfPig.PdfDocument;

namespace IntrastatInvoiceAssistant.Services;

/// <summary>
/// Caches PDF geometry (page number, text line, bounding box) after the first read. Thread-safe;
/// callers may invoke <see cref="Get"/> concurrently.
/// </summary>
public static class PdfTextCache
{
    private static readonly object Gate = new();
    /// <summary>
    /// _path, _stamp and _length together form the key for _snapshot; a missing file gives stamp
    /// and length 0.
    /// </summary>
    private static string _path = "";
    private static long _stamp;
    private static long _length;
    private static Snapshot? _snapshot;

    /// <summary>
    /// Left, Right, Top, Bottom and the centres are fractions of the page, with 0 at the top edge,
    /// while PageWidth and PageHeight stay in raw page units.
    /// </summary>
    public sealed record WordToken(int Page, string Text, double Left, double Right,
        double Top, double Bottom, double CenterX, double CenterY, double PageWidth, double PageHeight)
    {
        public double TopNorm => Top;
        public double BottomNorm => Bottom;
    }

    public sealed record TextLine(int Page, double CenterY, IReadOnlyList<WordToken> Words)
    {
        /// <summary>
        /// Words are joined in left-to-right order whatever order the list holds.
        /// </summary>
        public string Text => string.Join(" ", Words.OrderBy(x => x.Left).Select(x => x.Text)).Trim();
        /// <summary>
        /// An empty line reports 0 for its bounds and 1 for its page size.
        /// </summary>
        public double Left => Words.Count == 0 ? 0 : Words.Min(x => x.Left);
        public double Right => Words.Count == 0 ? 0 : Words.Max(x => x.Right);
        public double Top => Words.Count == 0 ? 0 : Words.Min(x => x.Top);
        public double Bottom => Words.Count == 0 ? 0 : Words.Max(x => x.Bottom);
        public double TopNorm => Top;
        public double BottomNorm => Bottom;
        public double PageWidth => Words.Count == 0 ? 1 : Words[0].PageWidth;
        public double PageHeight => Words.Count == 0 ? 1 : Words[0].PageHeight;
    }

    public sealed class Snapshot
    {
        public string Path { get; init; } = "";
        public int PageCount { get; init; }
        public IReadOnlyList<TextLine> Lines { get; init; } = Array.Empty<TextLine>();
        /// <summary>
        /// Page numbers start at 1, so maxPages 2 keeps the lines of pages 1 and 2.
        /// </summary>
        public string GetPlainText(int maxPages = int.MaxValue) =>
            string.Join(" ", Lines.Where(x => x.Page <= maxPages).Select(x => x.Text));
    }

    public static Snapshot Get(string pdfPath, IProgress<string>? progress = null)
    {
        var full = Path.GetFullPath(pdfPath);
        var fi = new FileInfo(full);
        var stamp = fi.Exists ? fi.LastWriteTimeUtc.Ticks : 0;
        var len = fi.Exists ? fi.Length : 0;
        lock (Gate)
        {
            if (_snapshot != null && string.Equals(_path, full, StringComparison.OrdinalIgnoreCase) && _stamp == stamp && _length == len)
                return _snapshot;
        }

        // Extraction runs without holding Gate, so other callers are not blocked during a slow
        // read.
        var snap = Extract(full, progress);
        lock (Gate)
        {
            _path = full;
            _stamp = stamp;
            _length = len;
            _snapshot = snap;
        }

        return snap;
    }

    public static void Clear(string? pdfPath = null)
    {
        lock (Gate)
        {
            // A null or blank path clears unconditionally; otherwise only a matching cached path
            // is cleared.
            if (!string.IsNullOrWhiteSpace(pdfPath) &&
                !string.Equals(_path, Path.GetFullPath(pdfPath), StringComparison.OrdinalIgnoreCase))
                return;
            _path = "";
            _stamp = 0;
            _length = 0;
            _snapshot = null;
        }
    }

    private static Snapshot Extract(string pdfPath, IProgress<string>? progress)
    {
        var allLines = new List<TextLine>();
        using var doc = PdfPigDocument.Open(pdfPath);
        foreach (var page in doc.GetPages())
        {
            progress?.Report($"Reading PDF text • page {page.Number} of {doc.NumberOfPages}…");
            var words = page.GetWords(UglyToad.PdfPig.DocumentLayoutAnalysis.WordExtractor.NearestNeighbourWordExtractor.Instance)
                .Where(w => !string.IsNullOrWhiteSpace(w.Text))
                .Select(w =>
                {
                    // PDF y grows upward, so subtracting from the height flips it; with height 800
                    // and box top 760, top is 0.05.
                    var top = (page.Height - w.BoundingBox.Top) / page.Height;
                    var bottom = (page.Height - w.BoundingBox.Bottom) / page.Height;
                    return new WordToken(
                        Page: page.Number,
                        Text: w.Text.Trim(),
                        Left: w.BoundingBox.Left / page.Width,
                        Right: w.BoundingBox.Right / page.Width,
                        Top: top,
                        Bottom: bottom,
                        CenterX: (w.BoundingBox.Left + w.BoundingBox.Right) / 2.0 / page.Width,
                        CenterY: (top + bottom) / 2.0,
                        PageWidth: page.Width,
                        PageHeight: page.Height);
                })
                .OrderBy(w => w.CenterY)
                .ThenBy(w => w.Left)
                .ToList();

            var lineGroups = new List<List<WordToken>>();
            foreach (var word in words)
            {
                var wordHeight = word.Bottom - word.Top;
                // Tolerance is 62% of the word's height, clamped to 0.0035–0.0075 of the page; a
                // height of 0.01 gives 0.0062, and 0.02 gives 0.0075.
                var lineYTol  = Math.Clamp(wordHeight * 0.62, 0.0035, 0.0075);
                List<WordToken>? best = null;
                var bestDy = double.MaxValue;
                // Only the six newest groups are checked; because words arrive sorted by CenterY,
                // older groups lie higher on the page.
                for (var i = lineGroups.Count - 1; i >= Math.Max(0, lineGroups.Count - 6); i--)
                {
                    var group = lineGroups[i];
                    // A group's centre is the mean of its current words, so it shifts as words
                    // join.
                    var dy = Math.Abs(group.Average(x => x.CenterY) - word.CenterY);
                    if (dy <= lineYTol && dy < bestDy) { bestDy = dy; best = group; }
                }
                // A word with no group within tolerance starts a new line.
                if (best is null) lineGroups.Add(new List<WordToken> { word });
                else best.Add(word);
            }

            allLines.AddRange(lineGroups.Select(g => new TextLine(page.Number, g.Average(x => x.CenterY), g.OrderBy(x => x.Left).ToList())));
        }

        return new Snapshot
        {
            Path = pdfPath,
            PageCount = doc.NumberOfPages,
            Lines = allLines.OrderBy(x => x.Page).ThenBy(x => x.CenterY).ToList(),
        };
    }
}
