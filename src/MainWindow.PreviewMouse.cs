/*
 * Handles left-button input on the PDF preview surface, checking three modes in order: manual
 * product-marker correction by dragging a box, single-click calibration of one invoice column
 * role, and drag-panning when zoomed. Surface pixels are turned into page-relative ratios through
 * GetPageAtSurfaceY, which maps a surface Y to a page number, that page's top and its height.
 * Mouse-down records the start state in shared fields. Mouse-up reads those fields to end a pan,
 * or to turn the drag into a pending PdfMarker whose text is shown for confirmation. The redraw,
 * end and reset helpers clear the same selection fields and panels.
 */
using Microsoft.Win32;
using IntrastatInvoiceAssistant.Models;
using IntrastatInvoiceAssistant.Services;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace IntrastatInvoiceAssistant;

public partial class MainWindow
{

    private void PreviewSurface_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Without a session or with a zero-sized surface there is nothing to map, and the ratio
        // divisions below would be meaningless.
        if (_session == null || PreviewSurface.ActualWidth <= 0 || PreviewSurface.ActualHeight <= 0) return;

        // Manual product marker correction: drag an accurate rectangle around the real product name.
        if (_markerFixMode)
        {
            // Mouse-up only finishes a marker box while this flag is set, using the start point
            // stored on the next line.
            _markerSelectionDragging = true;
            _markerSelectionStart = e.GetPosition(PreviewSurface);
            _currentPdfPage = GetPageAtSurfaceY(_markerSelectionStart.Y).Page;
            UpdatePreviewInfoText();
            // Drops any earlier pending box so a stale marker cannot be confirmed while a new one
            // is being drawn.
            _pendingMarkerSelection = null;
            _pendingMarkerSelectionText = "";
            SelectionConfirmPanel.Visibility = Visibility.Collapsed;
            SelectionBorder.Visibility = Visibility.Visible;
            Canvas.SetLeft(SelectionBorder, _markerSelectionStart.X);
            Canvas.SetTop(SelectionBorder, _markerSelectionStart.Y);
            SelectionBorder.Width = 1;
            SelectionBorder.Height = 1;
            // Capturing the mouse lets the button-up event reach this surface even if the pointer
            // is released outside it.
            PreviewSurface.CaptureMouse();
            e.Handled = true;
            return;
        }

        // Invoice-specific calibration must take precedence because the preview may already be zoomed.
        // When a Set buttons is active, preserve the current zoom and every cell marker while setting
        // one invoice role to exactly the clicked PDF point.
        if (!string.IsNullOrWhiteSpace(_calibrationRole))
        {
            var p = e.GetPosition(PreviewSurface);
            var (page, pageTop, pageHeight) = GetPageAtSurfaceY(p.Y);
            _currentPdfPage = page;
            UpdatePreviewInfoText();

            // X is measured against the whole surface width, Y against the clicked page only. For
            // example, a click at Y=1250 on a page whose top is 1000 and height 1000 gives yRatio
            // 0.25. Math.Max(1, …) keeps a zero page height from dividing by zero.
            double xRatio = Math.Clamp(p.X / PreviewSurface.ActualWidth, 0, 1);
            double yRatio = Math.Clamp((p.Y - pageTop) / Math.Max(1, pageHeight), 0, 1);
            string selectedRole = _calibrationRole;
            var profile = _session.LayoutProfile;
            profile.IsEnabled = true;

            // After the first anchor is placed, never move the row anchor when adjusting individual columns.
            if (selectedRole == "Item description" || profile.FirstItemTop < 0)
            {
                profile.FirstItemPage = page;
                profile.FirstItemTop = _layoutReader.SnapToRowTop(_session.PdfPath, page, yRatio);
            }

            // A role name not listed here changes no column X, although the anchor above may
            // already have been set.
            switch (selectedRole)
            {
                case "Item description": profile.DescriptionX = xRatio; break;
                // Mapping Origin also switches the origin mode, so the value is read from this
                // column.
                case "Origin": profile.OriginX = xRatio; profile.OriginMode = "Read origin from selected invoice column"; break;
                case "Quantity": profile.QuantityX = xRatio; break;
                case "Net weight": profile.NetMassX = xRatio; break;
                case "Unit price": profile.UnitPriceX = xRatio; break;
                case "Line total / invoice value": profile.LineValueX = xRatio; break;
            }

            // Clearing the role makes the next click pan or do nothing instead of recalibrating.
            _calibrationRole = "";
            UpdatePreviewCursor();
            // Samples are read with the profile just updated, and a sample is quoted in the status
            // only when it is non-blank.
            string sampleText = _layoutReader.GetFieldPreviewSamples(_session.PdfPath, profile).TryGetValue(selectedRole, out var s) && !string.IsNullOrWhiteSpace(s)
                ? " Captured: " + s + "."
                : "";
            CalibrationStatusText.Text = $"✓ {selectedRole} mapped at {xRatio:P0}.{sampleText}";
            StatusText.Text = CalibrationStatusText.Text + " Review it in the mapping window before applying.";
            e.Handled = true;
            // The setup window is queued at Background priority, so it opens after this mouse
            // event has finished being handled.
            Dispatcher.BeginInvoke(new Action(OpenReaderSetup), DispatcherPriority.Background);
            return;
        }

        // When zoomed and idle, click-drag moves the magnified PDF/image in both directions.
        if (_previewZoom > 1.001)
        {
            _previewPanning = true;
            // The pointer position and both scroll offsets are stored as the baseline for the
            // drag.
            _previewPanPointerStart = e.GetPosition(PreviewHost);
            _previewPanStartHorizontalOffset = PreviewScrollViewer.HorizontalOffset;
            _previewPanStartVerticalOffset = PreviewScrollViewer.VerticalOffset;
            PreviewSurface.Cursor = Cursors.Arrow;
            PreviewSurface.CaptureMouse();
            e.Handled = true;
        }
    }

    private void PreviewSurface_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // An active pan takes priority over marker handling. Capture is released only when this
        // surface still holds it.
        if (_previewPanning)
        {
            _previewPanning = false;
            if (Mouse.Captured == PreviewSurface) PreviewSurface.ReleaseMouseCapture();
            UpdatePreviewCursor();
            e.Handled = true;
            return;
        }

        // Finishes a box only if it was started in marker-fix mode by the mouse-down handler.
        if (!_markerFixMode || !_markerSelectionDragging || _session == null) return;
        var end = e.GetPosition(PreviewSurface);
        UpdateMarkerSelectionRectangle(end);
        _markerSelectionDragging = false;
        PreviewSurface.ReleaseMouseCapture();

        // Normalises the rectangle so dragging in any direction gives a positive width and height.
        double left = Math.Min(_markerSelectionStart.X, end.X);
        double top = Math.Min(_markerSelectionStart.Y, end.Y);
        double width = Math.Abs(end.X - _markerSelectionStart.X);
        double height = Math.Abs(end.Y - _markerSelectionStart.Y);
        // Boxes under 8×6 pixels are treated as accidental clicks and discarded.
        if (width < 8 || height < 6)
        {
            StatusText.Text = "Selection is too small. Drag a box around the actual product name.";
            SelectionBorder.Visibility = Visibility.Collapsed;
            e.Handled = true;
            return;
        }

        // The page is taken from the drag's start point, and the box is clipped to that page. For
        // example, with page top 1000 and height 1000, a box from 1980 to 2040 keeps only
        // 1980–2000.
        var pageInfo = GetPageAtSurfaceY(_markerSelectionStart.Y);
        double pageTop = pageInfo.Top;
        double pageBottom = pageInfo.Top + pageInfo.Height;
        double clippedTop = Math.Clamp(top, pageTop, pageBottom);
        double clippedBottom = Math.Clamp(top + height, pageTop, pageBottom);
        // Fewer than 5 pixels left after clipping means the box lies mostly on another page or in
        // a gap.
        if (clippedBottom - clippedTop < 5)
        {
            StatusText.Text = "Keep the marker selection inside one PDF page.";
            SelectionBorder.Visibility = Visibility.Collapsed;
            e.Handled = true;
            return;
        }

        _currentPdfPage = pageInfo.Page;
        UpdatePreviewInfoText();
        // Left and width are fractions of the surface width, while top and height are fractions of
        // the page. The 0.002 floor keeps the marker from having zero size.
        _pendingMarkerSelection = new PdfMarker
        {
            PageNumber = pageInfo.Page,
            Left = Math.Clamp(left / PreviewSurface.ActualWidth, 0, 1),
            Top = Math.Clamp((clippedTop - pageTop) / Math.Max(1, pageInfo.Height), 0, 1),
            Width = Math.Clamp(width / PreviewSurface.ActualWidth, 0.002, 1),
            Height = Math.Clamp((clippedBottom - clippedTop) / Math.Max(1, pageInfo.Height), 0.002, 1)
        };

        try
        {
            // A read failure leaves the text empty and reports the error, and the confirm panel is
            // still shown so the user can redraw.
            _pendingMarkerSelectionText = _layoutReader.ExtractTextInRegion(_session.PdfPath, _pendingMarkerSelection);
        }
        catch (Exception ex)
        {
            _pendingMarkerSelectionText = "";
            StatusText.Text = "Could not read the selected PDF area: " + ex.Message;
        }

        SelectedPdfText.Text = string.IsNullOrWhiteSpace(_pendingMarkerSelectionText)
            ? "No selectable PDF text was found inside this box. Redraw around the product text."
            : _pendingMarkerSelectionText;
        SelectionConfirmPanel.Visibility = Visibility.Visible;
        SelectionInstructionText.Text = "Check the orange box and selected text below. Apply only when both point to the real product.";
        e.Handled = true;
    }

    private void RedrawMarkerFix_Click(object sender, RoutedEventArgs e)
    {
        // Enters fix mode if needed, then clears the pending box, leaving the user ready to drag a
        // new one.
        if (!_markerFixMode) BeginMarkerFix();
        _pendingMarkerSelection = null;
        _pendingMarkerSelectionText = "";
        SelectionBorder.Visibility = Visibility.Collapsed;
        SelectionConfirmPanel.Visibility = Visibility.Collapsed;
        SelectionInstructionPanel.Visibility = Visibility.Visible;
        SelectionInstructionText.Text = "Redraw the orange box around only the correct product name.";
        PreviewSurface.Cursor = Cursors.Arrow;
    }

    /// <summary>
    /// Single teardown for marker-fix mode. It clears every selection field and panel, and it
    /// releases capture only if this surface holds it.
    /// </summary>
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
        UpdateActionButtonStates();
        StatusText.Text = status;
    }

    private void ResetLayout_Click(object sender, RoutedEventArgs e)
    {
        if (_session == null) return;
        var confirm = ModernDialog.Show(this, "Reset the invoice column positions and return to automatic detection?", "Reset invoice layout",
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;
        // Replacing the whole profile object discards all calibrated positions at once, and the
        // layout is reset only after the user confirms.
        _session.LayoutProfile = new InvoiceLayoutProfile();
        CalibrationStatusText.Text = "Automatic layout detection is active.";
    }
}
