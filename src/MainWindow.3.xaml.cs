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
   private void SyncHeaderBridgeControls()
    {
        if (_session == null) return;
        // Suppressing events keeps the change handlers from writing these values back into the
        // header while they are loaded. The finally block restores the flag even if an assignment
        // throws.
        _suppressEvents = true;
        try
        {
            var h = _session.Header;
            SupplierText.Text = h.SupplierName;
            VatCountryText.Text = h.SupplierVatCountry;
            VatNumberText.Text = h.SupplierVatNumber;
            BuyerText.Text = h.BuyerName;
            BuyerVatCountryText.Text = h.BuyerVatCountry;
            BuyerVatNumberText.Text = h.BuyerVatNumber;
            InvoiceNoText.Text = h.InvoiceNumber;
            InvoiceDatePicker.SelectedDate = h.InvoiceDate;
            PeriodText.Text = h.Period;
            ConsignmentText.Text = h.CountryOfConsignment;
            CurrencyText.Text = h.Currency;
            TermsText.Text = h.TermsOfDelivery;
            NatureText.Text = h.NatureOfTransaction;
            TransportText.Text = h.ModeOfTransport;
            FreightModeCombo.SelectedItem = h.FreightMode;
            // Invariant "0.##" always uses a dot and at most two decimals. For example, 3.456
            // shows as "3.46" and 0 as "0".
            FreightText.Text = h.FreightOrInsurance.ToString("0.##", CultureInfo.InvariantCulture);
            GrossWeightText.Text = h.GrossWeight.ToString("0.##", CultureInfo.InvariantCulture);
            FreightDetectionText.Text = h.FreightDetectionText;
        }
        finally { _suppressEvents = false; }
        // This runs outside the suppressed section so the freight controls react to the mode just
        // loaded.
        UpdateFreightModeState();
    }
    private void IgnoreRules_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var w = new IgnoreRulesWindow(_storage) { Owner = this };
            w.ShowDialog();
            // Only the rule list is reloaded. The rows of the current invoice are not re-filtered
            // here, which is what the status text tells the user.
            IgnoredLines.Reload();
            StatusText.Text = "Ignore rules updated. Removed rules apply the next time this invoice is re-read or re-uploaded.";
        }
        catch (Exception ex)
        {
            ModernDialog.Show(this, "Ignore Rules could not be opened.\n\n" + ex.GetBaseException().Message,
                "Ignore rules", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
    private async void CnMappings_Click(object sender, RoutedEventArgs e)
    {
        await ShowBusyAndRenderAsync("Opening saved CN mappings…");

        try
        {
            var w = new CnMappingsWindow(Cn) { Owner = this };
            // The busy overlay is hidden before the modal dialog so it does not sit behind or over
            // it while mappings are edited.
            HideBusy();
            w.ShowDialog();

            await ShowBusyAndRenderAsync("Applying CN mapping changes…");

            UpdateCnSourceStatus();

            UpdateBusy("Refreshing learned CN suggestions for this invoice…");

            if (_session != null)
            {
                var cnProgress = CreateCnMatchProgress(_session);
                // Matching runs off the UI thread so the busy progress can repaint.
                // ShowCurrentCandidate runs only after the await returns to the UI thread.
                await Task.Run(() => ApplyCnSuggestions(_session, cnProgress));
            }

            UpdateBusy("Refreshing the current invoice item…");
            // Yielding at Render priority lets the new busy text paint before the candidate is
            // redrawn.
            await Dispatcher.Yield(DispatcherPriority.Render);
            ShowCurrentCandidate();

            StatusText.Text = "CN mappings closed. Learned CN suggestions refreshed.";
        }
        catch (Exception ex)
        {
            ModernDialog.Show(this, "CN Mappings could not be opened or refreshed.\n\n" + ex.GetBaseException().Message,
                "CN mappings", MessageBoxButton.OK, MessageBoxImage.Warning);
            StatusText.Text = "CN mappings closed, but the suggestion refresh could not be completed.";
        }
        finally
        {
            HideBusy();
        }
    }
    private void ForgetMapping_Click(object sender, RoutedEventArgs e)
    {
        if (_session == null || _session.CurrentCandidateIndex >= _session.Candidates.Count) return;
        // The VAT number is preferred over the name as the supplier key, and both are read from
        // the text boxes as currently shown.
        string supplier = string.IsNullOrWhiteSpace(VatNumberText.Text) ? SupplierText.Text : VatNumberText.Text;
        string product = DescriptionText.Text.Trim();

        // Only an exact confirmed mapping for this supplier and product text qualifies. Without
        // one, no confirmation dialog is shown.
        var current = Cn.GetExactLockedMapping(supplier, product);
        if (current == null)
        {
            StatusText.Text = "No confirmed mapping exists for this product name.";
            return;
        }

        var confirm = ModernDialog.Show(this,
            "Delete this confirmed product mapping?\n\n" +
            "PRODUCT NAME\n" + product + "\n\n" +
            "CN / HS CODE\n" + current.Code + "\n\n" +
            "CN DESCRIPTION\n" + current.Description + "\n\n" +
            "Warning: future invoices will no longer auto-approve this exact product name until you approve it again.",
            "Delete confirmed mapping?", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (confirm != MessageBoxResult.Yes) return;

        bool removed = Cn.Forget(supplier, product);
        UpdateCnSourceStatus();
        var item = _session.Candidates[_session.CurrentCandidateIndex];
        // The stale selection is cleared first. The ?? defaults also blank every suggestion field
        // and zero the score when Suggest returns nothing.
        item.SelectedCnCode = "";
        SelectedCnText.Text = "";
        var g = GroceryProductInterpreter.Interpret(product, item.Quantity, item.CountryOfOrigin);
        var suggestion = Cn.Suggest(supplier, product, g);
        item.SuggestedCnCode = suggestion?.Code ?? "";
        item.SuggestedCnDescription = suggestion?.Description ?? "";
        item.SuggestedCnSource = suggestion?.Source ?? "";
        item.SuggestionScore = suggestion?.Score ?? 0;
        ShowCurrentCandidate();
        StatusText.Text = removed
            ? "Saved CN mapping removed. Choose the correct CN code and the new choice will be remembered."
            : "No saved mapping existed for this item.";
    }

    private void CalibrationRole_Click(object sender, RoutedEventArgs e)
    {
        if (_session == null)
        {
            ModernDialog.Show(this, "Upload an invoice first.", "Invoice layout", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (sender is not Button b) return;
        // The button Tag must match one of the role strings in the calibration switch. An empty
        // Tag leaves calibration inactive.
        _calibrationRole = b.Tag?.ToString() ?? "";
        UpdatePreviewCursor();
        CalibrationStatusText.Text = "Click the " + _calibrationRole.ToLowerInvariant() + " cell in the FIRST real invoice item row.";
        StatusText.Text = CalibrationStatusText.Text;
    }

    private void PreviewSurface_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A zero-sized surface would make every ratio below divide by zero.
        if (_session == null || PreviewSurface.ActualWidth <= 0 || PreviewSurface.ActualHeight <= 0) return;

        // Manual product marker correction: drag an accurate rectangle around the real product name.
        if (_markerFixMode)
        {
            _markerSelectionDragging = true;
            _markerSelectionStart = e.GetPosition(PreviewSurface);
            _currentPdfPage = GetPageAtSurfaceY(_markerSelectionStart.Y).Page;
            _pendingMarkerSelection = null;
            _pendingMarkerSelectionText = "";
            SelectionConfirmPanel.Visibility = Visibility.Collapsed;
            SelectionBorder.Visibility = Visibility.Visible;
            Canvas.SetLeft(SelectionBorder, _markerSelectionStart.X);
            Canvas.SetTop(SelectionBorder, _markerSelectionStart.Y);
            SelectionBorder.Width = 1;
            SelectionBorder.Height = 1;
            PreviewSurface.CaptureMouse();
            e.Handled = true;
            return;
        }

        // Invoice-specific calibration must take precedence because the preview may already be zoomed.
        // When a Set buttons is active, preserve the current zoom and every cell marker while setting
        // one invoice role to exactly the clicked PDF point.
        if (!string.IsNullOrWhiteSpace(_calibrationRole))
        {
            // Ratios are stored rather than pixels so they survive zoom. X is relative to the
            // whole surface width, Y to the clicked page only. For example, a click at Y 1300 on a
            // page drawn from 1100 with height 1000 gives yRatio 0.2. Math.Max(1, …) keeps a zero
            // page height from dividing by zero.
            var p = e.GetPosition(PreviewSurface);
            var (page, pageTop, pageHeight) = GetPageAtSurfaceY(p.Y);
            _currentPdfPage = page;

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

            switch (selectedRole)
            {
                case "Item description": profile.DescriptionX = xRatio; break;
                // Calibrating the origin column also switches OriginMode, so origins are read from
                // this column on the next layout read.
                case "Origin": profile.OriginX = xRatio; profile.OriginMode = "Read origin from selected invoice column"; break;
                case "Quantity": profile.QuantityX = xRatio; break;
                case "Net weight": profile.NetMassX = xRatio; break;
                case "Unit price": profile.UnitPriceX = xRatio; break;
                case "Line total / invoice value": profile.LineValueX = xRatio; break;
            }

            // The role is cleared before the setup window opens, so the next click on the preview
            // does not recalibrate.
            _calibrationRole = "";
            UpdatePreviewCursor();
            string sampleText = _layoutReader.GetFieldPreviewSamples(_session.PdfPath, profile).TryGetValue(selectedRole, out var s) && !string.IsNullOrWhiteSpace(s)
                ? " Captured: " + s + "."
                : "";
            // P0 shows the ratio as a whole percentage, for example 0.375 as about 38%.
            CalibrationStatusText.Text = $"✓ {selectedRole} mapped at {xRatio:P0}.{sampleText}";
            StatusText.Text = CalibrationStatusText.Text + " Review it in the mapping window before applying.";
            e.Handled = true;
            // Background priority lets this mouse event finish and the status text render before
            // the setup window opens.
            Dispatcher.BeginInvoke(new Action(OpenReaderSetup), DispatcherPriority.Background);
            return;
        }

        // When zoomed and idle, click-drag moves the magnified PDF/image in both directions.
        if (_previewZoom > 1.001)
        {
            _previewPanning = true;
            // The pointer start and both scroll offsets are saved once, so each move sets an
            // absolute offset from them instead of accumulating small steps.
            _previewPanPointerStart = e.GetPosition(PreviewHost);
            _previewPanStartHorizontalOffset = PreviewScrollViewer.HorizontalOffset;
            _previewPanStartVerticalOffset = PreviewScrollViewer.VerticalOffset;
            PreviewSurface.Cursor = Cursors.Arrow;
            PreviewSurface.CaptureMouse();
            e.Handled = true;
        }
    }
    private void PreviewSurface_MouseMove(object sender, MouseEventArgs e)
    {
        if (_markerFixMode && _markerSelectionDragging)
        {
            UpdateMarkerSelectionRectangle(e.GetPosition(PreviewSurface));
            e.Handled = true;
            return;
        }

        if (!_previewPanning) return;
        // A button released without an up event reaching this surface ends the pan here, and
        // capture is released.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            _previewPanning = false;
            if (Mouse.Captured == PreviewSurface) PreviewSurface.ReleaseMouseCapture();
            UpdatePreviewCursor();
            return;
        }

        var current = e.GetPosition(PreviewHost);
        double deltaX = current.X - _previewPanPointerStart.X;
        double deltaY = current.Y - _previewPanPointerStart.Y;
        // Offsets move opposite to the pointer. For example, a start offset of 200 and a 50 px
        // drag to the right give an offset of 150.
        SetPreviewPan(
            _previewPanStartHorizontalOffset - deltaX,
            _previewPanStartVerticalOffset - deltaY);
        e.Handled = true;
    }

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

        if (!_markerFixMode || !_markerSelectionDragging || _session == null) return;
        var end = e.GetPosition(PreviewSurface);
        UpdateMarkerSelectionRectangle(end);
        _markerSelectionDragging = false;
        PreviewSurface.ReleaseMouseCapture();

        double left = Math.Min(_markerSelectionStart.X, end.X);
        double top = Math.Min(_markerSelectionStart.Y, end.Y);
        double width = Math.Abs(end.X - _markerSelectionStart.X);
        double height = Math.Abs(end.Y - _markerSelectionStart.Y);
        // Boxes under 8 × 6 px are treated as stray clicks rather than selections.
        if (width < 8 || height < 6)
        {
            StatusText.Text = "Selection is too small. Drag a box around the actual product name.";
            SelectionBorder.Visibility = Visibility.Collapsed;
            e.Handled = true;
            return;
        }

        // The page is taken from the drag's starting point. The box is clipped to that page, and
        // fewer than 5 px left after clipping means it lay mostly on another page. For example, a
        // page spanning 0–1000 and a box from 980 to 1100 clips to 980–1000, which is kept.
        var pageInfo = GetPageAtSurfaceY(_markerSelectionStart.Y);
        double pageTop = pageInfo.Top;
        double pageBottom = pageInfo.Top + pageInfo.Height;
        double clippedTop = Math.Clamp(top, pageTop, pageBottom);
        double clippedBottom = Math.Clamp(top + height, pageTop, pageBottom);
        if (clippedBottom - clippedTop < 5)
        {
            StatusText.Text = "Keep the marker selection inside one PDF page.";
            SelectionBorder.Visibility = Visibility.Collapsed;
            e.Handled = true;
            return;
        }

        _currentPdfPage = pageInfo.Page;
        // Width and height never fall below 0.002, so a stored marker always has a nonzero area.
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
            // If extraction fails, the text stays empty, so ApplyMarkerFix refuses to apply the
            // selection.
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

    private void FixMarker_Click(object sender, RoutedEventArgs e) => BeginMarkerFix();

    private void BeginMarkerFix()
    {
        if (_session == null || _session.CurrentCandidateIndex < 0 || _session.CurrentCandidateIndex >= _session.Candidates.Count)
        {
            ModernDialog.Show(this, "Select a product row first.", "Fix marker", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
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
        // BeginMarkerFix may refuse when no row is selected; the pending selection is cleared
        // either way.
        if (!_markerFixMode) BeginMarkerFix();
        _pendingMarkerSelection = null;
        _pendingMarkerSelectionText = "";
        SelectionBorder.Visibility = Visibility.Collapsed;
        SelectionConfirmPanel.Visibility = Visibility.Collapsed;
        SelectionInstructionPanel.Visibility = Visibility.Visible;
        SelectionInstructionText.Text = "Redraw the orange box around only the correct product name.";
        PreviewSurface.Cursor = Cursors.Arrow;
    }

    private void CancelMarkerFix_Click(object sender, RoutedEventArgs e) =>
        EndMarkerFix("Marker correction cancelled.");

    private void ApplyMarkerFix_Click(object sender, RoutedEventArgs e)
    {
        if (_session == null || _pendingMarkerSelection == null || _session.CurrentCandidateIndex >= _session.Candidates.Count) return;
        if (string.IsNullOrWhiteSpace(_pendingMarkerSelectionText))
        {
            ModernDialog.Show(this, "No PDF text was detected in the selected box. Redraw around the product name.", "Fix marker", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var item = _session.Candidates[_session.CurrentCandidateIndex];
        // The pre-edit text is captured before the item is overwritten, because it is the key for
        // the supplier's learned correction.
        string oldRaw = string.IsNullOrWhiteSpace(item.RawText) ? item.Description : item.RawText;
        item.Marker = _pendingMarkerSelection;
        item.Description = _pendingMarkerSelectionText.Trim();
        item.RawText = _pendingMarkerSelectionText.Trim();

        // Permanently remember this exact PDF mistake for the supplier.
        bool memorized = Suppliers.RememberProductTextCorrection(_session.Header, oldRaw, item.Description);
        // Edited text invalidates any earlier approval of this item, so its recorded lines and
        // pending entry are dropped and it must be approved again.
        _session.RecordedLines.RemoveAll(x => x.SourceCandidateId == item.Id);
        _session.PendingCandidateIds.RemoveAll(x => x == item.Id);
        item.SelectedCnCode = "";
        // The supplier key is the VAT number when present, otherwise the name. Here it is taken
        // from the header, while ForgetMapping reads it from the text boxes.
        string supplier = string.IsNullOrWhiteSpace(_session.Header.SupplierVatNumber)
            ? _session.Header.SupplierName
            : _session.Header.SupplierVatNumber;
        var g = GroceryProductInterpreter.Interpret(item.Description, item.Quantity, item.CountryOfOrigin);
        var suggestion = Cn.Suggest(supplier, item.Description, g);
        item.SuggestedCnCode = suggestion?.Code ?? "";
        item.SuggestedCnDescription = suggestion?.Description ?? "";
        item.SuggestedCnSource = suggestion?.Source ?? "";
        item.SuggestionScore = suggestion?.Score ?? 0;
        RebindRecorded();
        EndMarkerFix(memorized
            ? "Product name corrected and learned for this supplier. Future matching invoice text will be cleaned automatically. Check the remaining values, then approve."
            : "Marker and product name updated from your PDF selection. Check origin, value and net weight, then approve.");
        ShowCurrentCandidate();
        RefreshTotals();
    }

    private void EndMarkerFix(string status)
    {
        _markerFixMode = false;
        _markerSelectionDragging = false;
        _pendingMarkerSelection = null;
        _pendingMarkerSelectionText = "";
        // Capture is released only when this surface holds it.
        if (Mouse.Captured == PreviewSurface) PreviewSurface.ReleaseMouseCapture();
        SelectionBorder.Visibility = Visibility.Collapsed;
        SelectionInstructionPanel.Visibility = Visibility.Collapsed;
        SelectionConfirmPanel.Visibility = Visibility.Collapsed;
        UpdatePreviewCursor();
        StatusText.Text = status;
    }

    private void ResetLayout_Click(object sender, RoutedEventArgs e)
    {
        if (_session == null) return;
        var confirm = ModernDialog.Show(this, "Reset the invoice column positions and return to automatic detection?", "Reset invoice layout",
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;
        // Only the profile is replaced. Candidates already read stay until the layout is applied
        // again.
        _session.LayoutProfile = new InvoiceLayoutProfile();
        CalibrationStatusText.Text = "Automatic layout detection is active.";
    }

    private async void ApplyLayout_Click(object sender, RoutedEventArgs e)
    {
        if (_session == null) return;
        var profile = _session.LayoutProfile;
        if (!profile.HasDescription)
        {
            ModernDialog.Show(this, "First click ‘Set item name’, then click the description in the first real product row on the invoice.", "Invoice layout", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Line values need either the line total column, or both quantity and unit price to
        // multiply.
        if (!profile.HasLineValue && (!profile.HasQuantity || !profile.HasUnitPrice))
        {
            ModernDialog.Show(this, "Set either the line total column, or both quantity and unit price, so invoice values can be calculated.", "Invoice layout", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            await ShowBusyAndRenderAsync("Re-reading invoice using the selected layout…");
            var items = await Task.Run(() => _layoutReader.Read(_session.PdfPath, profile));
            // With no matching rows the session keeps its previous candidates, and the setup
            // window is reopened for adjustment.
            if (items.Count == 0)
            {
                ModernDialog.Show(this, "No item rows matched those column positions. Adjust the mappings and try again.", "Invoice layout", MessageBoxButton.OK, MessageBoxImage.Warning);
                Dispatcher.BeginInvoke(new Action(OpenReaderSetup), DispatcherPriority.Background);
                return;
            }

            // The recorded, skipped and pending lists refer to the candidates being replaced, so
            // all three are cleared. Ignore rules are then reapplied to the new rows before the
            // index is reset to the first row.
            _session.Candidates = items;
            _session.RecordedLines.Clear();
            _session.SkippedCandidateIds.Clear();
            _session.PendingCandidateIds.Clear();
            IgnoredLines.Apply(_session);
            _session.CurrentCandidateIndex = 0;
            UpdateBusy("Preparing CN matching…", $"{_session.Candidates.Count} product rows will be checked one by one.");
            await Dispatcher.Yield(DispatcherPriority.Render);
            var cnProgress = CreateCnMatchProgress(_session);
            await Task.Run(() => ApplyCnSuggestions(_session, cnProgress));

            LoadSessionIntoUi();
            PromptOriginIfNeeded();
            // Auto-approval runs before MoveToNextReviewItem so that navigation skips rows that
            // are already approved.
            int autoApproved = AutoApprovePreviouslyApprovedItems();
            MoveToNextReviewItem(true);
            RebindRecorded();
            ShowCurrentCandidate();

            UpdateBusy("Saving supplier invoice pattern…", "Remembering these approved column positions for future invoices from this supplier.");
            await Dispatcher.Yield(DispatcherPriority.Render);

            // A null supplier leaves the layout unremembered, and the final dialog asks for a
            // supplier name or VAT number instead.
            var supplier = Suppliers.SaveOrUpdate(_session.Header, _session.PdfPath);
            bool savedPattern = false;
            if (supplier != null)
            {
                InvoiceLayoutProfile? signature = null;
                try
                {
                    // Any failure while building the header signature is ignored, and the pattern
                    // is saved without it.
                    signature = await Task.Run(() => _layoutReader.TryBuildProfileFromTableHeaders(_session.PdfPath));
                }
                catch
                {
                    // The header signature is optional; the approved layout is saved without it.
                }

                Suppliers.SaveInvoicePattern(supplier, profile, signature);
                savedPattern = true;
            }

            StatusText.Text = $"Mapping accepted and applied. {_session.Candidates.Count} product rows read • {autoApproved} auto-approved" +
                (savedPattern ? " • supplier layout remembered." : ".");

            ModernDialog.Show(this, savedPattern
                ? $"Mapping accepted and remembered for this supplier.\n\n{_session.Candidates.Count} product rows were read using your selected columns. Future matching invoices will reuse this layout automatically."
                : $"Mapping accepted for this invoice.\n\n{_session.Candidates.Count} product rows were read. Add or confirm the supplier name/VAT to remember this layout for future invoices.",
                "Invoice mapping applied", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            ModernDialog.Show(this, ex.Message, "Invoice layout", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            HideBusy();
        }
    }

    private void OriginSetup_Click(object sender, RoutedEventArgs e) => ShowOriginSetup();

    private void PromptOriginIfNeeded()
    {
        if (_session == null || _session.Candidates.Count == 0) return;
        // A two-letter value counts as a known origin. Mode strings are compared exactly, so the
        // column mode set during calibration ("Read origin from selected invoice column") never
        // triggers this prompt.
        if (_session.Candidates.All(x => x.CountryOfOrigin.Length == 2)) return;
        if (_session.LayoutProfile.OriginMode != "Read origin from invoice") return;
        ShowOriginSetup();
    }

    private void ShowOriginSetup()
    {
        if (_session == null) return;
        var dlg = new OriginSetupWindow { Owner = this };
        // Cancelling the dialog leaves the origin mode and every item's origin unchanged.
        if (dlg.ShowDialog() != true) return;

        _session.LayoutProfile.OriginMode = dlg.SelectedMode;
        _session.LayoutProfile.SameOrigin = dlg.SameOrigin;

        if (dlg.SelectedMode == "Same origin for all items")
        {
            foreach (var c in _session.Candidates) c.CountryOfOrigin = dlg.SameOrigin;
            StatusText.Text = "Origin " + dlg.SameOrigin + " will be used automatically for every item in this invoice.";
        }
        else if (dlg.SelectedMode == "Enter origin manually for each item")
        {
            // Manual mode wipes every origin so that each item must be entered again.
            foreach (var c in _session.Candidates) c.CountryOfOrigin = "";
            StatusText.Text = "Origin will be entered manually for each item.";
        }
        else if (dlg.SelectedMode == "Read origin from selected invoice column")
        {
            // Column mode only arms calibration. Origins are read the next time the layout is
            // applied.
            _calibrationRole = "Origin";
            PreviewSurface.Cursor = Cursors.Arrow;
            CalibrationStatusText.Text = "Click the origin/ISO code in the first real product row, then press ‘Read items using this layout’.";
            StatusText.Text = CalibrationStatusText.Text;
        }

        // Auto-approval runs whichever mode was chosen, since origins may now complete previously
        // approved items.
        int autoApproved = AutoApprovePreviouslyApprovedItems();
        MoveToNextReviewItem(true);
        RebindRecorded(); ShowCurrentCandidate(); RefreshTotals();
        if (autoApproved > 0)
            StatusText.Text += $" {autoApproved} familiar items were approved automatically.";
    }
    /// <summary>
    /// This copies field by field, so a property added to InvoiceLayoutProfile is lost in the copy
    /// unless it is also added here.
    /// </summary>
    private static InvoiceLayoutProfile CloneInvoiceLayout(InvoiceLayoutProfile p) =>
        new InvoiceLayoutProfile
        {
            IsEnabled = p.IsEnabled,
            FirstItemPage = p.FirstItemPage,
            FirstItemTop = p.FirstItemTop,
            DescriptionX = p.DescriptionX,
            OriginX = p.OriginX,
            QuantityX = p.QuantityX,
            NetMassX = p.NetMassX,
            UnitPriceX = p.UnitPriceX,
            LineValueX = p.LineValueX,
            OriginMode = p.OriginMode,
            SameOrigin = p.SameOrigin,
            NumberFormatMode = p.NumberFormatMode
        };
}
