/*
 * Holds the main window's shared state and the plumbing its other parts build on: the services
 * created in the constructor, the two-step setup that must be confirmed before items are worked
 * on, the busy overlay for long reads, and the PDF preview. The preview renders every page once to
 * bitmaps and stacks them on one surface. It records each page's strip, so markers stored as
 * page-relative fractions map to surface rectangles for the marker box and the green highlights.
 * Zooming lays out the same bitmaps again without rendering, and it recomputes the scroll offsets
 * so an anchor point stays put. PDF reads run on worker threads, while the UI thread updates the
 * overlay and the session.
 */
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using IntrastatInvoiceAssistant.Models;
using IntrastatInvoiceAssistant.Services;
using Microsoft.Win32.SafeHandles;

namespace IntrastatInvoiceAssistant;

/// <summary>
/// The main window's core: construction, state, the busy overlay, the setup workflow and the PDF
/// preview (pages, marker, highlights, zoom and pan).
/// </summary>
public partial class MainWindow
{
    private const int ErrorSharingViolation = 32;
    private const int ErrorLockViolation = 33;
    /// <summary>
    /// WmGesture is the WM_GESTURE message. GestureZoom is the zoom gesture's id, and
    /// GestureFlagBegin marks a gesture's first message, on which WndProc records the start
    /// distance.
    /// </summary>
    private const int WmGesture = 0x0119;
    private const uint GestureZoom = 3;
    private const uint GestureFlagBegin = 1;
    /// <summary>
    /// Pages are always rendered at this fixed DPI; their size on screen comes from the layout
    /// width, so zooming never renders again.
    /// </summary>
    private const int PreviewDpi = 144;
    /// <summary>
    /// Vertical gap between stacked pages in surface units. LayoutPreviewPages adds one after each
    /// page and removes the last one from the total height.
    /// </summary>
    private const double PreviewPageGap = 8;

    /// <summary>
    /// Index 0, the review entry, is the default that ClearHeader selects.
    /// </summary>
    private static readonly string[] FreightModes =
    [
        "Transport treatment needs review",
        "Separate freight detected on invoice",
        "Freight already included in item prices",
        "Freight entered manually"
    ];

    private readonly AppStorage _storage;
    private readonly AppSettings _settings;
    private readonly XmlExportService _xml;
    private readonly NsoExcelExportService _excel;
    private readonly InvoiceLayoutReader _layoutReader = new();
    private readonly InvoiceAnalyzer _analyzer = new();
    private readonly PdfPreviewDocument _preview = new();
    private readonly object _cnGate = new();
    private CnCatalogService? _cn;
    /// <summary>
    /// _session is null when no invoice is open, and many methods return early on that. Progress
    /// callbacks compare against it to drop reports that belong to a replaced session.
    /// </summary>
    private InvoiceSession? _session;

    // Starts true so that no change handler runs while InitializeComponent builds the controls.
    private bool _suppressEvents = true;
    /// <summary>
    /// Both confirmation flags must be true before items are worked on (RequiredSetupConfirmed).
    /// _setupRunning keeps RunRequiredSetupAsync from running twice at once, for example when
    /// EnsureRequiredSetup queues a setup while one is open.
    /// </summary>
    private bool _invoiceDetailsConfirmed;
    private bool _declarationDetailsConfirmed;
    private bool _reviewPrepared;
    private bool _setupRunning;

    /// <summary>
    /// RecordedGrid binds to _recordedPage, not to _recorded. _recordedPageIndex is reset to 0 by
    /// ClearHeader.
    /// </summary>
    private readonly ObservableCollection<IntrastatLine> _recorded = [];
    private readonly ObservableCollection<IntrastatLine> _recordedPage = [];
    private int _recordedPageIndex;
    private readonly ObservableCollection<CnSearchResult> _cnResults = [];
    /// <summary>
    /// These fields serve the CN search. The cancellation source is cancelled when the window
    /// closes.
    /// </summary>
    private int _cnSearchVersion;
    private CancellationTokenSource? _cnSearchCancellation;
    private readonly SemaphoreSlim _cnSearchGate = new(1, 1);
    /// <summary>
    /// True only while CnSearchText_PreviewKeyDown changes CnResultsList.SelectedIndex for an arrow
    /// key.
    /// </summary>
    private bool _navigatingCnResults;
    private readonly ObservableCollection<OriginCountryOption> _originCountryResults = [];
    private string _originCountryBeforeEdit = "";
    private bool _updatingOriginCountry;
    private decimal _weightCalculationResult;
    private bool _configuringStatisticalSlider;

    /// <summary>
    /// A non-empty _calibrationRole, like _markerFixMode, turns the preview cursor into a cross in
    /// UpdatePreviewCursor.
    /// </summary>
    private string _calibrationRole = "";
    private bool _markerFixMode;
    private bool _markerSelectionDragging;
    private Point _markerSelectionStart;
    private PdfMarker? _pendingMarkerSelection;
    private string _pendingMarkerSelectionText = "";
    private PdfMarker? _shownMarker;
    private int _shownMarkerOrder;

    /// <summary>
    /// _currentPdfPage is 1-based, as are the page numbers in PdfMarker and PreviewPageLayout.
    /// </summary>
    private int _currentPdfPage = 1;
    /// <summary>
    /// The zoom is a multiple of the fit width. 1 means fit, and SetPreviewZoom keeps the value
    /// between 1 and 4.
    /// </summary>
    private double _previewZoom = 1;
    private bool _previewPanning;
    private Point _previewPanPointerStart;
    private double _previewPanStartHorizontalOffset;
    private double _previewPanStartVerticalOffset;
    /// <summary>
    /// Fit-size dimensions of the preview surface. RenderAllPages replaces the width with the
    /// viewport width once the viewport is wider than 50, and LayoutPreviewPages sets the height to
    /// the unzoomed total.
    /// </summary>
    private double _basePreviewWidth = 440;
    private double _basePreviewHeight = 620;
    /// <summary>
    /// After each layout, _pageBitmaps holds one bitmap per page in page order and _pageLayouts
    /// holds one strip per bitmap.
    /// </summary>
    private readonly List<BitmapSource> _pageBitmaps = [];
    private readonly List<PreviewPageLayout> _pageLayouts = [];
    /// <summary>
    /// Pinch state: the finger distance and the zoom at the start of the gesture. Each later
    /// message scales from these, so the steps do not compound.
    /// </summary>
    private double _gestureStartDistance;
    private double _gestureStartZoom = 1;

    /// <summary>One rendered page's strip on the preview surface, in surface units.</summary>
    private readonly record struct PreviewPageLayout(int Page, double Top, double Height);

    public MainWindow()
    {
        InitializeComponent();
        _storage = new AppStorage();
        _settings = _storage.LoadSettings();
        _xml = new XmlExportService(_storage);
        _excel = new NsoExcelExportService(_xml);
        Suppliers = new SupplierProfileService(_storage);
        IgnoredLines = new IgnoredLineService(_storage);

        FreightModeCombo.ItemsSource = FreightModes;
        CnResultsList.ItemsSource = _cnResults;
        RecordedGrid.ItemsSource = _recordedPage;
        OriginCountryResultsList.ItemsSource = _originCountryResults;
        // Change handlers run from here on; ClearHeader still suppresses them itself while it
        // blanks the fields.
        _suppressEvents = false;

        ClearHeader();
        ClearCurrentItem();
        RebindRecorded();
        RefreshTotals();
        UpdateWorkflowState();
        UpdateCnSourceStatus();
        // On close, a running CN search is cancelled and the preview document is disposed.
        Closed += (_, _) =>
        {
            _cnSearchCancellation?.Cancel();
            _preview.Dispose();
        };
    }

    /// <summary>The CN catalogue loads on first use; the lock makes that safe from a worker thread.</summary>
    private CnCatalogService Cn
    {
        get { lock (_cnGate) return _cn ??= new CnCatalogService(_storage, _settings); }
    }

    private SupplierProfileService Suppliers { get; }
    private IgnoredLineService IgnoredLines { get; }
    /// <summary>
    /// Both setup steps are required. An open session that lacks either one shows the setup banner.
    /// </summary>
    private bool RequiredSetupConfirmed => _invoiceDetailsConfirmed && _declarationDetailsConfirmed;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes,
        uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

    /// <summary>
    /// GetGestureInfo fills a GestureInfo from the WM_GESTURE lParam handle, and
    /// CloseGestureInfoHandle releases that handle once the message has been read.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool GetGestureInfo(IntPtr hGestureInfo, ref GestureInfo pGestureInfo);

    [DllImport("user32.dll")]
    private static extern bool CloseGestureInfoHandle(IntPtr hGestureInfo);

    // ---- Busy overlay ----

    private async Task ShowBusyAndRenderAsync(string title, string detail = "")
    {
        UpdateBusy(title, detail);
        BusyProgressBar.IsIndeterminate = true;
        BusyOverlay.Visibility = Visibility.Visible;
        // Yielding at Render priority lets WPF draw the overlay before the caller goes on to its
        // long work.
        await Dispatcher.Yield(DispatcherPriority.Render);
    }

    private void UpdateBusy(string title, string detail = "")
    {
        BusyTitleText.Text = title;
        BusyDetailText.Text = detail;
    }

    private void HideBusy() => BusyOverlay.Visibility = Visibility.Collapsed;

    /// <summary>Made on the UI thread, so its reports reach the overlay from CN matching on a worker.</summary>
    private IProgress<CnMatchProgress> CreateCnMatchProgress(InvoiceSession session) =>
        new Progress<CnMatchProgress>(p =>
        {
            // A report from matching for a session that is no longer open is dropped, so an old
            // run cannot overwrite the overlay of a new invoice.
            if (!ReferenceEquals(_session, session)) return;
            UpdateBusy(p.Status, p.Detail);
            BusyProgressBar.IsIndeterminate = false;
            // Math.Max keeps the maximum at 1 or more, so a total of 0 still gives a valid bar.
            BusyProgressBar.Maximum = Math.Max(1, p.Total);
            BusyProgressBar.Value = p.Completed;
        });

    // ---- Setup workflow ----

    /// <summary>
    /// Step 1 confirms the invoice details, step 2 the trader and declaration details (Settings).
    /// True when both are confirmed.
    /// </summary>
    private async Task<bool> RunRequiredSetupAsync()
    {
        // Returns false instead of running a second setup while one is already open.
        if (_session is null || _setupRunning) return false;
        _setupRunning = true;
        try
        {
            if (!_invoiceDetailsConfirmed)
            {
                // Kept to tell whether the dialog changed the number format, because only such a
                // change triggers a new read.
                var previousNumberFormat = _session.Header.NumberFormatMode;
                var details = new InvoiceDetailsWindow(_session.Header, Suppliers, _session.PdfPath, requireConfirmation: true) { Owner = this };
                if (details.ShowDialog() != true) return false;
                SyncHeaderBridgeControls();
                var requested = details.RequestedNumberFormatMode;
                // Only a confirmed dot or comma format that differs from the previous header
                // format reads the PDF again; any other requested value keeps the rows read so
                // far. A refused or failed read leaves step 1 unconfirmed.
                if (requested is NumberFormatModes.DotDecimal or NumberFormatModes.CommaDecimal &&
                    !string.Equals(requested, previousNumberFormat, StringComparison.Ordinal) &&
                    !await ReReadForConfirmedNumberFormatAsync(requested))
                    return false;
                // A confirmed header can change the values of the recorded rows, so review
                // preparation is reset and those values are recalculated.
                _invoiceDetailsConfirmed = true;
                _reviewPrepared = false;
                RecalculateRecordedValues();
            }

            if (!_declarationDetailsConfirmed)
            {
                // Step 2 runs only after step 1 has succeeded. Cancelling Settings leaves the
                // declaration unconfirmed and returns false.
                if (!OpenSettings()) return false;
                _declarationDetailsConfirmed = true;
            }
            return RequiredSetupConfirmed;
        }
        finally
        {
            // The guard is cleared, and the banner and buttons are refreshed, on every exit,
            // including cancellation and exceptions.
            _setupRunning = false;
            UpdateWorkflowState();
        }
    }

    /// <summary>
    /// True when there is no invoice or its setup is confirmed; otherwise the setup is started and
    /// the caller stops.
    /// </summary>
    private bool EnsureRequiredSetup()
    {
        if (_session is null || RequiredSetupConfirmed) return true;
        StatusText.Text = "Complete the invoice and declaration setup first.";
        // The setup is queued at Background priority instead of being run here, so the calling
        // handler finishes before the modal dialogs open. Nothing is queued while a setup is
        // already running.
        if (!_setupRunning)
            Dispatcher.BeginInvoke(() => CompleteSetup_Click(this, new RoutedEventArgs()), DispatcherPriority.Background);
        return false;
    }

    /// <summary>
    /// Reads the invoice again with the number format the user confirmed. The user's invoice
    /// details are kept; rows approved so far are cleared.
    /// </summary>
    private async Task<bool> ReReadForConfirmedNumberFormatAsync(string numberFormatMode)
    {
        if (_session is null) return false;
        // Confirmation is asked only when approved rows would be lost; with none, the read starts
        // at once.
        if (_session.RecordedLines.Count > 0 && ModernDialog.Show(this,
                $"Read the invoice again as {numberFormatMode}? The rows approved so far will be cleared.",
                "Number format", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return false;

        // The session is captured so the worker lambdas and the later steps work on this session
        // even if _session changes during an await.
        var session = _session;
        try
        {
            await ShowBusyAndRenderAsync("Reading the invoice again…", "Reading values as " + numberFormatMode + ".");
            var progress = new Progress<string>(message => UpdateBusy(message, "Reading values as " + numberFormatMode + "."));
            var layout = session.LayoutProfile;
            layout.NumberFormatMode = numberFormatMode;
            // An enabled layout profile with a description reads only the item rows and keeps the
            // header. Otherwise the analyzer reads the whole invoice again, the user's confirmed
            // details and the buyer settings are copied onto its new header, and that header
            // replaces the old one.
            if (layout.IsEnabled && layout.HasDescription)
            {
                session.Candidates = await Task.Run(() => _layoutReader.Read(session.PdfPath, layout));
                session.Header.NumberFormatMode = numberFormatMode;
            }
            else
            {
                var fresh = await Task.Run(() => _analyzer.Analyze(session.PdfPath, _settings, numberFormatMode, progress));
                CopyUserInvoiceDetails(session.Header, fresh.Header);
                ApplyBuyerSettings(fresh.Header);
                session.Header = fresh.Header;
                session.Candidates = fresh.Candidates;
            }
            // Both paths replace the candidates, so the recorded rows, the pending and skipped ids
            // and the position all refer to old rows and are reset.
            session.RecordedLines.Clear();
            session.PendingCandidateIds.Clear();
            session.SkippedCandidateIds.Clear();
            session.CurrentCandidateIndex = 0;
            // Ignore rules are applied to the new candidates before they are renumbered and shown.
            await Task.Run(() => IgnoredLines.Apply(session));
            RenumberCandidates(session);
            _reviewPrepared = false;
            LoadSessionIntoUi();
            StatusText.Text = $"Invoice read again as {numberFormatMode} • {session.Candidates.Count} product rows.";
            return true;
        }
        catch (Exception ex)
        {
            // Any failure is shown and returns false, which leaves step 1 unconfirmed. The overlay
            // is hidden in every case.
            ModernDialog.Show(this, ex.Message, "Number format", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
        finally
        {
            HideBusy();
        }
    }

    /// <summary>
    /// Opens Settings; true when saved. A changed CN catalogue reloads the catalogue service.
    /// </summary>
    private bool OpenSettings()
    {
        var window = new SettingsWindow(_settings, _storage) { Owner = this };
        var saved = window.ShowDialog() == true;
        // The catalogue flag is checked even when the dialog was cancelled. Reload runs only if
        // the catalogue service already exists; otherwise the new catalogue loads on first use.
        if (window.CnCatalogChanged)
        {
            _cn?.Reload();
            UpdateCnSourceStatus();
        }
        // Saved settings are copied into the open invoice's buyer fields, and the recorded values
        // and totals are recomputed.
        if (saved && _session is not null)
        {
            ApplyBuyerSettings(_session.Header);
            SyncHeaderBridgeControls();
            RecalculateRecordedValues();
            RefreshTotals();
        }
        return saved;
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        StatusText.Text = OpenSettings() ? "Settings saved." : "Settings closed.";
    }

    private void ApplyBuyerSettings(InvoiceHeader header)
    {
        header.BuyerName = _settings.BuyerName;
        header.BuyerVatCountry = _settings.BuyerVatCountry;
        header.BuyerVatNumber = _settings.TraderVatNumber;
    }

    private void UpdateWorkflowState()
    {
        var needsSetup = _session is not null && !RequiredSetupConfirmed;
        SetupBanner.Visibility = needsSetup ? Visibility.Visible : Visibility.Collapsed;
        SetupBannerText.Text = !needsSetup ? ""
            : !_invoiceDetailsConfirmed ? "Step 1 of 2 • confirm the invoice details read from the PDF."
            : "Step 2 of 2 • confirm the trader and declaration details.";
        UpdateActionButtonStates();
    }

    private void UpdateActionButtonStates()
    {
        // A current item exists only when the index lies within the candidates, so a negative
        // index or one past the end disables the per-item buttons. Recording is also disabled
        // while the marker is being fixed.
        var hasItem = _session is not null && _session.CurrentCandidateIndex >= 0 && _session.CurrentCandidateIndex < _session.Candidates.Count;
        RecordItemButton.IsEnabled = hasItem && !_markerFixMode;
        LaterButton.IsEnabled = hasItem;
        IgnoreButton.IsEnabled = hasItem;
        FixMarkerButton.IsEnabled = hasItem;
        WeightCalculatorButton.IsEnabled = hasItem;
        PreviousButton.IsEnabled = _session?.Candidates.Count > 0;
        NextButton.IsEnabled = _session?.Candidates.Count > 0;
        // Enabled only when some pending candidate id has no recorded line that comes from it.
        LastSkippedButton.IsEnabled = _session is not null &&
            _session.PendingCandidateIds.Any(id => _session.RecordedLines.All(x => x.SourceCandidateId != id));
        EditRecordedButton.IsEnabled = RecordedGrid.SelectedItem is IntrastatLine;
        DeleteRecordedButton.IsEnabled = RecordedGrid.SelectedItem is IntrastatLine;
        GenerateXmlButton.IsEnabled = _session?.RecordedLines.Count > 0;
        GenerateExcelButton.IsEnabled = _session?.RecordedLines.Count > 0;
    }

    private void ClearHeader()
    {
        // The previous suppression state is restored rather than set to false, so a caller that
        // already suppressed events keeps them suppressed.
        var suppressed = _suppressEvents;
        _suppressEvents = true;
        try
        {
            foreach (var box in new[] { SupplierText, VatCountryText, VatNumberText, BuyerText, BuyerVatCountryText, BuyerVatNumberText, InvoiceNoText,
                         PeriodText, ConsignmentText, CurrencyText, TermsText, NatureText, TransportText, GrossWeightText, FreightText })
                box.Text = "";
            InvoiceDatePicker.SelectedDate = null;
            // Resets to the first freight mode, the one that asks for review.
            FreightModeCombo.SelectedItem = FreightModes[0];
            FreightDetectionText.Text = "";
            CalibrationStatusText.Text = "Automatic layout detection is active.";
            LockedCnBadge.Text = "";
            StatAdjustmentPanel.Visibility = Visibility.Collapsed;
            _recordedPageIndex = 0;
            UpdateFreightModeState();
        }
        finally { _suppressEvents = suppressed; }
    }

    // ---- Small helpers ----

    private static decimal ParseDecimal(string? text) => InvoiceNumberParser.ParseUserEntry(text ?? "");

    /// <summary>
    /// Keeps every character that char.IsDigit accepts, which includes non-ASCII decimal digits.
    /// </summary>
    private static string DigitsOnly(string? text) => new((text ?? "").Where(char.IsDigit).ToArray());

    /// <summary>A file-name-safe form of value, or fallback when nothing is left.</summary>
    private static string Sanitize(string? value, string fallback)
    {
        var invalid = System.IO.Path.GetInvalidFileNameChars();
        // Invalid file-name characters and whitespace become underscores, then underscores and
        // dots are trimmed from both ends. For example, " Inv/12. " becomes "_Inv_12._" and then
        // "Inv_12".
        var cleaned = new string((value ?? "").Select(c => invalid.Contains(c) || char.IsWhiteSpace(c) ? '_' : c).ToArray()).Trim('_', '.');
        // The cut to 60 characters comes after trimming, so it can leave a trailing underscore or
        // dot.
        if (cleaned.Length > 60) cleaned = cleaned[..60];
        return cleaned.Length == 0 ? fallback : cleaned;
    }

    private static Brush CnSourceBrush(string? source)
    {
        var text = source ?? "";
        // The review check looks anywhere in the text and wins over the two prefix checks. Empty
        // text and any unmatched wording each get their own neutral colour.
        var color = string.IsNullOrWhiteSpace(text) ? Color.FromRgb(100, 116, 139)
            : text.Contains("review required", StringComparison.OrdinalIgnoreCase) ? Color.FromRgb(180, 83, 9)
            : text.StartsWith("Previously approved", StringComparison.OrdinalIgnoreCase) ? Color.FromRgb(4, 120, 87)
            : text.StartsWith("Learned", StringComparison.OrdinalIgnoreCase) ? Color.FromRgb(37, 99, 235)
            : Color.FromRgb(71, 85, 105);
        return new SolidColorBrush(color);
    }

    /// <summary>
    /// Before the catalogue is first used, the count comes from storage so it is not loaded here.
    /// </summary>
    private void UpdateCnSourceStatus()
    {
        if (_cn is null)
        {
            // The flag and the count come from stored metadata. An inactive catalogue, a missing
            // or non-numeric count, or a count of zero all show the no-catalogue text.
            var active = _storage.GetMeta("user_cn_catalog_active") == "1";
            CnSourceStatusText.Text = active && int.TryParse(_storage.GetMeta("user_cn_catalog_count"), out var count) && count > 0
                ? $"CN catalogue: {count:N0} codes"
                : "No CN catalogue imported • exact approvals only (import one in More → Settings)";
            return;
        }
        // Once the service exists, it reports its own counts, including the saved mappings.
        CnSourceStatusText.Text = _cn.HasUserCatalog
            ? $"CN catalogue: {_cn.CatalogCount:N0} codes • {_cn.SavedMappingCount:N0} saved mappings"
            : $"No CN catalogue imported • {_cn.SavedMappingCount:N0} saved mappings";
    }

    // ---- Keys ----

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+L with no other modifier opens the last skipped item from anywhere in the window.
        if (e.Key == Key.L && Keyboard.Modifiers == ModifierKeys.Control)
        {
            LastSkippedItem_Click(sender, e);
            e.Handled = true;
        }
    }

    /// <summary>Up and Down move through the CN results, Enter takes one, Escape closes the list.</summary>
    private void CnSearchText_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.Down or Key.Up && _cnResults.Count > 0)
        {
            // The flag is cleared in finally, so it is set only while this selection change runs.
            _navigatingCnResults = true;
            try
            {
                // Moves one step and clamps to the list. Up from no selection (index -1) lands on
                // the first result, and Down on the last result stays there.
                var index = CnResultsList.SelectedIndex + (e.Key == Key.Down ? 1 : -1);
                CnResultsList.SelectedIndex = Math.Clamp(index, 0, _cnResults.Count - 1);
                CnResultsList.ScrollIntoView(CnResultsList.SelectedItem);
            }
            finally { _navigatingCnResults = false; }
            CnSearchPopup.IsOpen = true;
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && (CnResultsList.SelectedItem as CnSearchResult ?? _cnResults.FirstOrDefault()) is { } result)
        {
            // Enter takes the selected result, or the first one when none is selected. With no
            // results, the key is left unhandled.
            CommitCnSearchResult(result);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && CnSearchPopup.IsOpen)
        {
            CloseCnSearchResults(false);
            e.Handled = true;
        }
    }

    // ---- PDF preview ----

    /// <summary>Renders every page of the open PDF and lays them out at the current zoom.</summary>
    private void RenderAllPages()
    {
        // Pages are rendered only here; zooming reuses these bitmaps.
        _pageBitmaps.Clear();
        if (_preview.IsOpen)
            for (var page = 1; page <= _preview.PageCount; page++)
                _pageBitmaps.Add(_preview.RenderPage(page, PreviewDpi));
        // The fit width follows the viewport less 2 units, but only once the viewport is wider
        // than 50, so an unmeasured viewport keeps the previous width.
        if (PreviewScrollViewer.ViewportWidth > 50) _basePreviewWidth = PreviewScrollViewer.ViewportWidth - 2;
        LayoutPreviewPages();
    }

    /// <summary>Pages stacked at the full surface width, with the page strips GetPageAtSurfaceY reads.</summary>
    private void LayoutPreviewPages()
    {
        PdfPagesCanvas.Children.Clear();
        _pageLayouts.Clear();
        var width = _basePreviewWidth * _previewZoom;
        double top = 0;
        for (var i = 0; i < _pageBitmaps.Count; i++)
        {
            var bitmap = _pageBitmaps[i];
            // The height keeps the bitmap's aspect ratio at the zoomed width; for example, a
            // 1190×1684 px page at width 440 is about 622.7 high. Math.Max avoids a division by
            // zero.
            var height = width * bitmap.PixelHeight / Math.Max(1, bitmap.PixelWidth);
            var image = new Image { Source = bitmap, Width = width, Height = height, Stretch = Stretch.Fill };
            Canvas.SetTop(image, top);
            PdfPagesCanvas.Children.Add(image);
            _pageLayouts.Add(new PreviewPageLayout(i + 1, top, height));
            // Each page's top is the sum of the heights and gaps above it. GetPageAtSurfaceY and
            // SurfaceRect rely on the strips recorded here.
            top += height + PreviewPageGap;
        }
        // The trailing gap is removed, so two pages 600 high give 1208, not 1216.
        var totalHeight = Math.Max(0, top - PreviewPageGap);
        if (_pageLayouts.Count > 0)
        {
            // The height is stored divided by the zoom, which keeps it at fit size.
            _basePreviewHeight = totalHeight / _previewZoom;
            PreviewSurface.Width = width;
            PreviewSurface.Height = totalHeight;
            // All overlay canvases take the size of the pages, so marker and highlight coordinates
            // line up across them.
            foreach (var canvas in new[] { PdfPagesCanvas, ReadyHighlightCanvas, MarkerCanvas, SelectionCanvas })
            {
                canvas.Width = width;
                canvas.Height = totalHeight;
            }
        }
        UpdatePreviewInfoText();
        // A zoom within 0.001 of 1 counts as fit.
        ZoomTextButton.Content = _previewZoom <= 1.001 ? "Fit" : $"{_previewZoom * 100:0}%";
        // Highlights and the marker are placed again because their surface rectangles depend on
        // the new layout.
        RenderReadyHighlights();
        PlaceMarker();
    }

    /// <summary>The file name, the page count and the page in view.</summary>
    private void UpdatePreviewInfoText()
    {
        var name = _session is null ? "" : string.IsNullOrWhiteSpace(_session.OriginalPdfName) ? System.IO.Path.GetFileName(_session.PdfPath) : _session.OriginalPdfName;
        PreviewInfoText.Text = _pageLayouts.Count == 0 ? "No PDF loaded" : $"{name} • {_pageLayouts.Count} page(s) • page {_currentPdfPage}";
    }

    private PreviewPageLayout GetPageAtSurfaceY(double surfaceY)
    {
        // With no pages, the result is page 1 covering the whole surface.
        if (_pageLayouts.Count == 0) return new PreviewPageLayout(1, 0, PreviewSurface.ActualHeight);
        // A y in the gap below a page falls to the next page, and a y below the last page returns
        // the last page.
        foreach (var page in _pageLayouts)
            if (surfaceY < page.Top + page.Height) return page;
        return _pageLayouts[^1];
    }

    /// <summary>A marker's rectangle on the surface; null when its page is not shown.</summary>
    private Rect? SurfaceRect(PdfMarker marker)
    {
        // For a page that is not laid out, FirstOrDefault gives a default layout with Height 0,
        // which the next line turns into null.
        var page = _pageLayouts.FirstOrDefault(x => x.Page == marker.PageNumber);
        if (page.Height <= 0) return null;
        var width = _basePreviewWidth * _previewZoom;
        // Marker coordinates are fractions of the page: x and width scale by the surface width,
        // while y and height scale by the page strip, offset by its top. For example, Top 0.5 on a
        // page whose strip starts at 630 with height 622 gives y 941.
        return new Rect(marker.Left * width, page.Top + marker.Top * page.Height, marker.Width * width, marker.Height * page.Height);
    }

    private void ShowMarker(PdfMarker? marker, int sourceOrder)
    {
        _shownMarker = marker;
        _shownMarkerOrder = sourceOrder;
        // The marker is stored even when it cannot be placed, so a later layout shows it once its
        // page is laid out.
        if (!PlaceMarker()) return;
        _currentPdfPage = marker!.PageNumber;
        UpdatePreviewInfoText();
        // The scroll extent must include pages laid out just before, as on the first load.
        PreviewScrollViewer.UpdateLayout();
        var top = Canvas.GetTop(MarkerBorder);
        // Scrolls only when the marker is partly out of view, and then puts its top a third of the
        // way down the viewport.
        if (top < PreviewScrollViewer.VerticalOffset || top + MarkerBorder.Height > PreviewScrollViewer.VerticalOffset + PreviewScrollViewer.ViewportHeight)
            SetPreviewPan(PreviewScrollViewer.HorizontalOffset, top - PreviewScrollViewer.ViewportHeight / 3);
    }

    private bool PlaceMarker()
    {
        if (_shownMarker is null || SurfaceRect(_shownMarker) is not { } rect)
        {
            MarkerBorder.Visibility = Visibility.Collapsed;
            return false;
        }
        Canvas.SetLeft(MarkerBorder, rect.X);
        Canvas.SetTop(MarkerBorder, rect.Y);
        // Each side is at least 4 units, so a tiny marker stays visible.
        MarkerBorder.Width = Math.Max(4, rect.Width);
        MarkerBorder.Height = Math.Max(4, rect.Height);
        MarkerNumberText.Text = _shownMarkerOrder.ToString();
        MarkerBorder.Visibility = Visibility.Visible;
        return true;
    }

    /// <summary>Green boxes over the invoice rows that are approved.</summary>
    private void RenderReadyHighlights()
    {
        ReadyHighlightCanvas.Children.Clear();
        if (_session is null || _pageLayouts.Count == 0) return;
        // A row counts as approved when a recorded line refers to its candidate id. Candidates
        // with no marker, or whose page is not laid out, get no box.
        var ready = _session.RecordedLines.Select(x => x.SourceCandidateId).ToHashSet();
        foreach (var candidate in _session.Candidates.Where(x => ready.Contains(x.Id) && x.Marker is not null))
        {
            if (SurfaceRect(candidate.Marker!) is not { } rect) continue;
            var box = new System.Windows.Shapes.Rectangle
            {
                Width = rect.Width,
                Height = rect.Height,
                Fill = new SolidColorBrush(Color.FromArgb(0x33, 4, 120, 87)),
                Stroke = new SolidColorBrush(Color.FromRgb(4, 120, 87)),
                StrokeThickness = 1
            };
            Canvas.SetLeft(box, rect.X);
            Canvas.SetTop(box, rect.Y);
            ReadyHighlightCanvas.Children.Add(box);
        }
    }

    private void SetPreviewPan(double horizontalOffset, double verticalOffset)
    {
        // Offsets are clamped to the scrollable range, so callers can pass values beyond either
        // end.
        PreviewScrollViewer.ScrollToHorizontalOffset(Math.Clamp(horizontalOffset, 0, Math.Max(0, PreviewScrollViewer.ScrollableWidth)));
        PreviewScrollViewer.ScrollToVerticalOffset(Math.Clamp(verticalOffset, 0, Math.Max(0, PreviewScrollViewer.ScrollableHeight)));
    }

    private void UpdatePreviewCursor()
    {
        // Calibration or marker fixing takes precedence over panning, and panning takes precedence
        // over the zoomed hand cursor.
        PreviewSurface.Cursor = !string.IsNullOrWhiteSpace(_calibrationRole) || _markerFixMode ? Cursors.Cross
            : _previewPanning ? Cursors.SizeAll
            : _previewZoom > 1.001 ? Cursors.Hand
            : Cursors.Arrow;
    }

    /// <summary>Zooms between fit (1) and 4×, keeping the point under anchor (viewport units) in place.</summary>
    private void SetPreviewZoom(double zoom, Point anchor)
    {
        zoom = Math.Clamp(zoom, 1, 4);
        // Does nothing when there are no pages or when the clamped zoom equals the current one,
        // for example when wheeling past 4.
        if (_pageBitmaps.Count == 0 || Math.Abs(zoom - _previewZoom) < 0.001) return;
        // The anchor is converted to unzoomed content coordinates and then scrolled back under the
        // same viewport point. For example, offset 100 and anchor 200 at zoom 1 give content 300,
        // and at zoom 2 the new offset is 600 - 200 = 400.
        var contentX = (PreviewScrollViewer.HorizontalOffset + anchor.X) / _previewZoom;
        var contentY = (PreviewScrollViewer.VerticalOffset + anchor.Y) / _previewZoom;
        _previewZoom = zoom;
        LayoutPreviewPages();
        // UpdateLayout lets the scroll extent grow to the new size before the offset is set;
        // otherwise SetPreviewPan would clamp to the old range.
        PreviewScrollViewer.UpdateLayout();
        SetPreviewPan(contentX * zoom - anchor.X, contentY * zoom - anchor.Y);
        UpdatePreviewCursor();
    }

    /// <summary>
    /// Returns to fit, with anchor (0,0); the clamp in SetPreviewPan then adjusts the offsets to
    /// the smaller surface.
    /// </summary>
    private void ZoomText_Click(object sender, RoutedEventArgs e) => SetPreviewZoom(1, new Point(0, 0));

    private void PreviewHost_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (Keyboard.Modifiers != ModifierKeys.Control) return;
        // Each wheel event multiplies or divides the zoom by 1.15 around the pointer. Without Ctrl
        // alone held, the wheel event passes on unhandled.
        SetPreviewZoom(_previewZoom * (e.Delta > 0 ? 1.15 : 1 / 1.15), e.GetPosition(PreviewScrollViewer));
        e.Handled = true;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The hook is added here because the window handle first exists at this point.
        HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WndProc);
    }

    /// <summary>The touchpad or touch-screen pinch (WM_GESTURE, zoom) zooms the preview.</summary>
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != WmGesture) return IntPtr.Zero;
        var info = new GestureInfo { cbSize = (uint)Marshal.SizeOf<GestureInfo>() };
        if (!GetGestureInfo(lParam, ref info) || info.dwID != GestureZoom) return IntPtr.Zero;
        // For a zoom gesture, the low 32 bits of ullArguments hold the distance between the two
        // touch points.
        double distance = info.ullArguments & 0xFFFFFFFF;
        // The begin message stores the start distance and zoom, and later messages zoom by the
        // ratio to it. For example, fingers moving from 200 to 300 apart at a start zoom of 1.2
        // give 1.8.
        if ((info.dwFlags & GestureFlagBegin) != 0)
        {
            _gestureStartDistance = distance;
            _gestureStartZoom = _previewZoom;
        }
        else if (_gestureStartDistance > 0)
        {
            // The gesture point is in screen coordinates and is turned into a viewport point for
            // the anchor.
            var anchor = PreviewScrollViewer.PointFromScreen(new Point(info.ptsLocation.X, info.ptsLocation.Y));
            SetPreviewZoom(_gestureStartZoom * distance / _gestureStartDistance, anchor);
        }
        // A read zoom gesture has its info handle closed and is marked handled. Other messages and
        // other gestures return earlier and stay unhandled.
        CloseGestureInfoHandle(lParam);
        handled = true;
        return IntPtr.Zero;
    }
}
