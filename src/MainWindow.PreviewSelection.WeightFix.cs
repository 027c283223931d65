using IntrastatInvoiceAssistant.Models;
using IntrastatInvoiceAssistant.Services;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace IntrastatInvoiceAssistant;

public partial class MainWindow
{
    /// <summary>
    /// Ends either a pan or a marker-fix drag; a pan takes priority so releasing after panning
    /// never creates a marker selection.
    /// </summary>
    private void PreviewSurface_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_previewPanning)
        {
            _previewPanning = false;
            if (Mouse.Captured == PreviewSurface) PreviewSurface.ReleaseMouseCapture();
            UpdatePreviewCursor();
            e.Handled = true;
            return;
        }
        // Only a drag started in marker-fix mode with a loaded session becomes a selection; other
        // releases fall through untouched.
        if (!_markerFixMode || !_markerSelectionDragging || _session == null) { return; }

        Point position = e.GetPosition(PreviewSurface);
        // Draws the final rectangle at the release point before capture is released, so the orange
        // box matches the stored region.
        UpdateMarkerSelectionRectangle(position);
        _markerSelectionDragging = false;
        PreviewSurface.ReleaseMouseCapture();

        double left = Math.Min(_markerSelectionStart.X, position.X);
        double top = Math.Min(_markerSelectionStart.Y, position.Y);
        double width = Math.Abs(position.X - _markerSelectionStart.X);
        double height = Math.Abs(position.Y - _markerSelectionStart.Y);
        // Boxes under 8 by 6 surface units are treated as accidental clicks rather than a product
        // name.
        if (width < 8 || height < 6)
        {
            StatusText.Text = "Selection is too small. Drag a box around the actual product name.";
            SelectionBorder.Visibility = Visibility.Collapsed;
            e.Handled = true;
            return;
        }

        // The page is chosen from where the drag started; a box crossing into the next page is
        // clipped to this page below.
        var page = GetPageAtSurfaceY(_markerSelectionStart.Y);
        double clampedStrip = Math.Clamp(top, page.top, page.top + page.height);
        double clampedBottom = Math.Clamp(top + height, page.top, page.top + page.height);
        // After clipping, fewer than 5 units of height left means the box lay mostly outside the
        // starting page.
        if (clampedBottom - clampedStrip < 5)
        {
            StatusText.Text = "Keep the marker selection inside one PDF page.";
            SelectionBorder.Visibility = Visibility.Collapsed;
            e.Handled = true;
            return;
        }
        // Stores the region as fractions of the page so it is independent of zoom. Left and width
        // use the full surface width, top and height the page's own strip; e.g. a box 100 units
        // below a page top of 1200 on a 1000-unit page gives Top 0.1. The .002 floor keeps width
        // and height from reaching zero.
        _currentPdfPage = page.page;
        _pendingMarkerSelection = new PdfMarker
        {
            PageNumber = page.page,
            Left = Math.Clamp(left / PreviewSurface.ActualWidth, 0, 1),
            Top = Math.Clamp((clampedStrip - page.top) / Math.Max(1, page.height), 0, 1),
            Width = Math.Clamp(width / PreviewSurface.ActualWidth, .002, 1),
            Height = Math.Clamp((clampedBottom - clampedStrip) / Math.Max(1, page.height), .002, 1)
        };

        // A read failure still shows the confirm panel, with empty text, so Apply refuses it and
        // the user can redraw.
        try
        {
            _pendingMarkerSelectionText = _layoutReader.ExtractTextInRegion(_session.PdfPath, _pendingMarkerSelection);
        }
        catch (Exception exception)
        {
            _pendingMarkerSelectionText = "";
            StatusText.Text = "Could not read the selected PDF area: " + exception.Message;
        }

        SelectedPdfText.Text = string.IsNullOrWhiteSpace(_pendingMarkerSelectionText)
            ? "No selectable PDF text was found inside this box. Redraw around the product text."
            : _pendingMarkerSelectionText;

        // Nothing changes on the candidate yet; the selection only takes effect from
        // ApplyMarkerFix_Click.
        SelectionConfirmPanel.Visibility = Visibility.Visible;
        SelectionInstructionText.Text = "Check the orange box and selected text below. Apply only when both point to the real product.";
        e.Handled = true;
    }

    private void UpdateMarkerSelectionRectangle(Point current)
    {
        double left = Math.Min(_markerSelectionStart.X, current.X);
        double top = Math.Min(_markerSelectionStart.Y, current.Y);
        double width = Math.Abs(current.X - _markerSelectionStart.X);
        double height = Math.Abs(current.Y - _markerSelectionStart.Y);
        // Clamped to non-negative position and at least 1 unit of size so the border stays visible
        // and on the canvas during a drag.
        Canvas.SetLeft(SelectionBorder, Math.Max(0, left));
        Canvas.SetTop(SelectionBorder, Math.Max(0, top));
        SelectionBorder.Width = Math.Max(1, width);
        SelectionBorder.Height = Math.Max(1, height);
    }

    private void FixMarker_Click(object sender, RoutedEventArgs e)
    {
        BeginMarkerFix();
    }

    private void BeginMarkerFix()
    {
        // Marker fixing needs a current candidate, because Apply writes into that row.
        if (_session == null || _session.CurrentCandidateIndex < 0 || _session.CurrentCandidateIndex >= _session.Candidates.Count)
        {
            ModernDialog.Show(this, "Select a product row first.", "Fix marker", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Clears any earlier pending selection so a new fix never applies a stale box or text.
        _markerFixMode = true;
        _markerSelectionDragging = false;
        _pendingMarkerSelection = null;
        _pendingMarkerSelectionText = "";
        SelectionBorder.Visibility = Visibility.Collapsed;
        SelectionConfirmPanel.Visibility = Visibility.Collapsed;
        SelectionInstructionPanel.Visibility = Visibility.Visible;
        SelectionInstructionText.Text = "Drag an orange box around the correct PRODUCT NAME. You will see the exact PDF text before anything changes.";
        PreviewSurface.Cursor = Cursors.Arrow;
        StatusText.Text = "Fix Marker: drag around the real product name on the PDF. Nothing is changed until you press Use this selection.";
    }

    private void RedrawMarkerFix_Click(object sender, RoutedEventArgs e)
    {
        // Entering fix mode first lets Redraw work even when fix mode has already ended.
        if (!_markerFixMode) BeginMarkerFix();
        _pendingMarkerSelection = null;
        _pendingMarkerSelectionText = "";
        SelectionBorder.Visibility = Visibility.Collapsed;
        SelectionConfirmPanel.Visibility = Visibility.Collapsed;
        SelectionInstructionPanel.Visibility = Visibility.Visible;
        SelectionInstructionText.Text = "Redraw the orange box around only the correct product name.";
        PreviewSurface.Cursor = Cursors.Arrow;
    }

    private void CancelMarkerFix_Click(object sender, RoutedEventArgs e)
    {
        EndMarkerFix("Marker correction cancelled.");
    }

    private void ApplyMarkerFix_Click(object sender, RoutedEventArgs e)
    {
        // Guards a session reset or a candidate list shrinking between selection and Apply.
        if (_session == null || _pendingMarkerSelection == null || _session.CurrentCandidateIndex >= _session.Candidates.Count) return;

        if (string.IsNullOrWhiteSpace(_pendingMarkerSelectionText))
        {
            ModernDialog.Show(this, "No PDF text was detected in the selected box. Redraw around the product name.", "Fix marker", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The selected text replaces both the shown description and the raw text the CN suggestion
        // is built from.
        var item = _session.Candidates[_session.CurrentCandidateIndex];
        item.Marker = _pendingMarkerSelection;
        item.Description = _pendingMarkerSelectionText.Trim();
        item.RawText = _pendingMarkerSelectionText.Trim();

        // Removes any recorded or pending line from this candidate and clears its chosen CN, so
        // the product must be reviewed and approved again under its new name.
        _session.RecordedLines.RemoveAll(x => x.SourceCandidateId == item.Id);
        _session.PendingCandidateIds.RemoveAll(x => x == item.Id);
        item.SelectedCnCode = "";

        // The VAT number is preferred as the supplier key; the name is used only when no VAT
        // number is set.
        string supplierKey = string.IsNullOrWhiteSpace(_session.Header.SupplierVatNumber) ? _session.Header.SupplierName : _session.Header.SupplierVatNumber;
        var interpretation = GroceryProductInterpreter.Interpret(item.Description, item.Quantity, item.CountryOfOrigin);
        var suggestion = Cn.Suggest(supplierKey, item.Description, interpretation);
        item.SuggestedCnCode = suggestion?.Code ?? "";
        item.SuggestedCnDescription = suggestion?.Description ?? "";
        item.SuggestedCnSource = suggestion?.Source ?? "";
        item.SuggestionScore = suggestion?.Score ?? 0;
        // RebindRecorded runs before EndMarkerFix so the recorded list no longer shows the removed
        // lines when the status changes.
        RebindRecorded(false);
        EndMarkerFix("Marker and product name updated from your PDF selection. Check origin, value and net weight, then approve.");
        ShowCurrentCandidate();
        RefreshTotals();
    }

    private void EndMarkerFix(string status)
    {
        _markerFixMode = false;
        _markerSelectionDragging = false;
        _pendingMarkerSelection = null;
        _pendingMarkerSelectionText = "";
        if (Mouse.Captured == PreviewSurface) PreviewSurface.ReleaseMouseCapture();
        SelectionBorder.Visibility = Visibility.Collapsed;
        SelectionInstructionPanel.Visibility = Visibility.Collapsed;
        SelectionConfirmPanel.Visibility = Visibility.Collapsed;
        UpdatePreviewCursor();
        StatusText.Text = status;
    }
}
