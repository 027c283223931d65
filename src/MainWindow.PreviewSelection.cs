/*
 * Lets the user correct the product-name marker on the PDF preview for the current row: a drag box
 * picks the text, and nothing changes until the selection is applied or cancelled. BeginMarkerFix
 * enters fix mode and resets the pending selection and text that ApplyMarkerFix_Click later reads.
 * Applying replaces the row's description, returns the row to an unreviewed state and recomputes
 * its CN suggestion.
 */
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
    /// Normalises the drag into a box. For example, start (100,50) and current (40,80) give left
    /// 40, top 50, width 60 and height 30. The position is clamped to zero or more, and the size to
    /// at least 1.
    /// </summary>
    private void UpdateMarkerSelectionRectangle(Point current)
    {
        double left = Math.Min(_markerSelectionStart.X, current.X);
        double top = Math.Min(_markerSelectionStart.Y, current.Y);
        double width = Math.Abs(current.X - _markerSelectionStart.X);
        double height = Math.Abs(current.Y - _markerSelectionStart.Y);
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
        // A valid current row is required, because the correction is applied to that row.
        if (_session == null || _session.CurrentCandidateIndex < 0 || _session.CurrentCandidateIndex >= _session.Candidates.Count)
        {
            ModernDialog.Show(this, "Select a product row first.", "Fix marker", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The drag state and pending selection are reset, so an earlier unapplied box cannot be
        // applied by mistake.
        _markerFixMode = true;
        _markerSelectionDragging = false;
        _pendingMarkerSelection = null;
        _pendingMarkerSelectionText = "";
        SelectionBorder.Visibility = Visibility.Collapsed;
        SelectionConfirmPanel.Visibility = Visibility.Collapsed;
        SelectionInstructionPanel.Visibility = Visibility.Visible;
        SelectionInstructionText.Text = "Drag an orange box around the correct PRODUCT NAME. You will see the exact PDF text before anything changes.";
        PreviewSurface.Cursor = Cursors.Arrow;
        UpdateActionButtonStates();
        StatusText.Text = "Fix Marker: drag around the real product name on the PDF. Nothing is changed until you press Use this selection.";
    }

    private void CancelMarkerFix_Click(object sender, RoutedEventArgs e)
    {
        EndMarkerFix("Marker correction cancelled.");
    }

    private void ApplyMarkerFix_Click(object sender, RoutedEventArgs e)
    {
        if (_session == null || _pendingMarkerSelection == null || _session.CurrentCandidateIndex >= _session.Candidates.Count) return;

        // A box with only whitespace text is refused, and fix mode stays active so the user can
        // redraw.
        if (string.IsNullOrWhiteSpace(_pendingMarkerSelectionText))
        {
            ModernDialog.Show(this, "No PDF text was detected in the selected box. Redraw around the product name.", "Fix marker", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var item = _session.Candidates[_session.CurrentCandidateIndex];
        item.Marker = _pendingMarkerSelection;
        // The trimmed text becomes both the description and the raw text.
        item.Description = _pendingMarkerSelectionText.Trim();
        item.RawText = _pendingMarkerSelectionText.Trim();

        // Any recorded line, pending entry and chosen CN code came from the old description, so
        // they are discarded and the row must be approved again.
        _session.RecordedLines.RemoveAll(x => x.SourceCandidateId == item.Id);
        _session.PendingCandidateIds.RemoveAll(x => x == item.Id);
        item.SelectedCnCode = "";

        // The VAT number is the preferred supplier key, and the name is used when the VAT number
        // is blank.
        string supplierKey = string.IsNullOrWhiteSpace(_session.Header.SupplierVatNumber) ? _session.Header.SupplierName : _session.Header.SupplierVatNumber;
        var interpretation = GroceryProductInterpreter.Interpret(item.Description, item.Quantity, item.CountryOfOrigin);
        var suggestion = Cn.Suggest(supplierKey, item.Description, interpretation);
        // With no suggestion, the fields become empty strings and the score becomes 0.
        item.SuggestedCnCode = suggestion?.Code ?? "";
        item.SuggestedCnDescription = suggestion?.Description ?? "";
        item.SuggestedCnSource = suggestion?.Source ?? "";
        item.SuggestionScore = suggestion?.Score ?? 0;
        // Rebinding shows the removed recorded line before fix mode ends.
        RebindRecorded(false);
        EndMarkerFix("Marker and product name updated from your PDF selection. Check origin, value and net weight, then approve.");
        ShowCurrentCandidate();
        RefreshTotals();
    }
}
