using System.IO;
using System.Windows.Media.Imaging;
using PDFtoImage;
using SkiaSharp;

namespace IntrastatInvoiceAssistant;

/// <summary>
/// The PDF shown in the main window's preview. Open reads the whole file into memory, so no lock is
/// held on it and the session copy can be replaced or deleted; Dispose only closes the document,
/// and the same object opens the next invoice.
/// </summary>
public sealed class PdfPreviewDocument : IDisposable
{
    private byte[]? _pdf;

    public bool IsOpen => _pdf is not null;
    public int PageCount { get; private set; }

    public void Open(string pdfPath)
    {
        var pdf = File.ReadAllBytes(pdfPath);
        PageCount = Conversion.GetPageCount(pdf);
        _pdf = pdf;
    }

    /// <summary>
    /// One page (numbered from 1) as a frozen bitmap that any thread may use.
    /// </summary>
    public BitmapSource RenderPage(int pageNumber, int dpi)
    {
        if (_pdf is null) throw new InvalidOperationException("No PDF is open.");
        using var bitmap = Conversion.ToImage(_pdf, pageNumber - 1, null, new RenderOptions(Dpi: dpi));
        using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(png.ToArray());
        image.EndInit();
        image.Freeze();
        return image;
    }

    public void Dispose()
    {
        _pdf = null;
        PageCount = 0;
    }
}
