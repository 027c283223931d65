/*
 * Fills the main window's totals, invoice check and readiness text from the current session, and
 * runs the guarded XML and Excel export flows. RefreshTotals and both exports copy the header
 * fields from the UI into the session before they read or validate it. Each export passes four
 * gates in order: validation, a summary the user must confirm, a save dialog, and a check that the
 * chosen file is not locked. Only then is the file written on a background task.
 * DiscardActiveInvoice resets the session, the preview state and the flags, then calls
 * RefreshTotals so the empty-state texts come back.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Media;
using IntrastatInvoiceAssistant.Models;
using IntrastatInvoiceAssistant.Services;
using Microsoft.Win32;

namespace IntrastatInvoiceAssistant;

public partial class MainWindow
{
    /// <summary>
    /// Recomputes every summary text and readiness indicator. It works with no session at all,
    /// using zeros and the raw gross-weight field, and after a load it also checks the detected
    /// product values against the invoice total.
    /// </summary>
    private void RefreshTotals()
    {
        var recorded = _session?.RecordedLines ?? [];
        // Distinct keeps a candidate id that was queued more than once from being counted as
        // several deferred rows.
        var pending = _session?.PendingCandidateIds.Distinct().Count() ?? 0;
        var totalCandidates = _session?.Candidates.Count ?? 0;
        // Rows still to review are whatever is neither recorded nor deferred, floored at zero. For
        // example, 10 candidates with 6 recorded and 2 later give 2 to review.
        var review = _session is null ? 0 : Math.Max(0, totalCandidates - recorded.Count - pending);
        GridCountText.Text = pending > 0 ? $"{recorded.Count} ready • {pending} later" : $"{recorded.Count} ready";
        InvoiceTotalText.Text = $"Ready value: {recorded.Sum(x => x.ExportInvoiceValue):N0}";
        // Freight is rounded half away from zero before display, so a total of 12.5 shows as 13
        // and not as banker's-rounded 12.
        var readyFreight = Math.Round(recorded.Sum(x => x.AllocatedFreight), 0, MidpointRounding.AwayFromZero);
        FreightTotalText.Text = $"Freight: {readyFreight:N0}";
        StatTotalText.Text = $"Stat: {recorded.Sum(x => x.StatisticalValue):N0}";
        // With a session the stored header gross weight is used. Without one, the typed text is
        // parsed so the mass total still shows before any invoice is loaded.
        var exportMass = StatisticalValueService.RoundNetMassForNso(_session?.Header.GrossWeight ?? ParseDecimal(GrossWeightText.Text));
        MassTotalText.Text = $"Net/Gross: {recorded.Sum(x => x.NetMass):N0} / {exportMass:N0} kg";

        if (_session is null)
        {
            ReadyText.Text = "Upload an invoice to begin";
            InvoiceCheckText.Text = "Invoice reading check will appear here.";
            InvoiceCheckText.Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105));
            UpdateActionButtonStates();
            return;
        }

        // The header is refreshed from the form first because the freight mode and freight amount
        // read below must match what the user currently sees.
        PullHeaderFromUi();
        var candidateValue = _session.Candidates.Sum(x => Math.Max(0m, x.InvoiceValue));
        var clearRows = _session.Candidates.Count(x => x.DetectionConfidence >= 80d);
        // Rows scoring 80 or more count as clear and rows above 0 but under 80 need checking. Rows
        // at 0 or below fall into neither count, so clear plus check can be less than the total.
        var checkRows = _session.Candidates.Count(x => x.DetectionConfidence > 0d && x.DetectionConfidence < 80d);
        var confidenceSummary = checkRows <= 0 ? $"{totalCandidates} products detected" : $"{totalCandidates} products detected • {clearRows} clear • {checkRows} check";
        var headerInvoiceTotal = _session.Header.DetectedInvoiceTotal;
        if (headerInvoiceTotal > 0)
        {
            // Separate freight is recognised only when the combo text matches this exact string
            // and a positive freight amount has been entered.
            var hasSeparateFreight = _session.Header.FreightMode == "Separate freight detected on invoice" && _session.Header.FreightOrInsurance > 0;
            var goodsWithoutFreight = hasSeparateFreight ? Math.Max(0m, headerInvoiceTotal - _session.Header.FreightOrInsurance) : headerInvoiceTotal;

            // Some suppliers show product value + transport before the invoice total.
            // Others already include transport in the product amounts and simply print
            // the same invoice total at the end. Compare against both interpretations
            // and explain the layout found instead of showing a false failure.
            var possibleGoodsTotals = new List<decimal> { headerInvoiceTotal };
            if (hasSeparateFreight)
                possibleGoodsTotals.Add(goodsWithoutFreight);
            // Whichever interpretation lies closest to the summed product values wins. For a total
            // of 1000 with freight 50 and products summing to 950, the candidates are 1000 and
            // 950, so 950 is chosen. On a tie the header total wins because it is listed first.
            var expectedGoodsTotal = possibleGoodsTotals.OrderBy(x => Math.Abs(candidateValue - x)).First();
            // The tolerance is 0.1 % of the expected total, but never less than 0.05. For 950 that
            // allows a difference of 0.95, and for 20 it allows 0.05.
            var tolerance = Math.Max(0.05m, expectedGoodsTotal * 0.001m);
            var difference = Math.Abs(candidateValue - expectedGoodsTotal);
            if (difference <= tolerance)
            {
                // The transport-deducted wording is used only when the deducted figure is the one
                // that matched.
                if (hasSeparateFreight && expectedGoodsTotal == goodsWithoutFreight)
                {
                    InvoiceCheckText.Text = $"✓ {confidenceSummary} • product value {candidateValue:N2} matches goods after transport ({headerInvoiceTotal:N2} − {_session.Header.FreightOrInsurance:N2}).";
                }
                else
                {
                    InvoiceCheckText.Text = $"✓ {confidenceSummary} • values match invoice goods total {candidateValue:N2}.";
                }
                InvoiceCheckText.Foreground = new SolidColorBrush(Color.FromRgb(4, 120, 87));
            }
            else
            {
                // When freight is separate the warning quotes the after-transport figure. The
                // difference shown is still measured against whichever total was closest.
                InvoiceCheckText.Text = !hasSeparateFreight
                    ? $"⚠ {confidenceSummary} • product value {candidateValue:N2}; invoice total {headerInvoiceTotal:N2}. Difference {difference:N2}. Check missed/extra rows."
                    : $"⚠ {confidenceSummary} • product value {candidateValue:N2}; expected about {goodsWithoutFreight:N2}. Difference {difference:N2}. Check missed/extra rows.";
                InvoiceCheckText.Foreground = new SolidColorBrush(Color.FromRgb(180, 83, 9));
            }
        }
        else
        {
            InvoiceCheckText.Text = $"ℹ {confidenceSummary} • product value {candidateValue:N2}. Invoice total was not read confidently, so verify the count/value before export.";
            InvoiceCheckText.Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105));
        }

        ProgressText.Text = $"{totalCandidates} read • {recorded.Count} ready • {review} review" + (pending <= 0 ? "" : $" • {pending} later");
        // Validation here passes requireWholeInvoice false, so unapproved rows alone do not block
        // the ready state. Only the first error is shown.
        var errors = _xml.GetValidationErrors(_session, _settings, requireWholeInvoice: false);
        if (errors.Count == 0)
        {
            ReadyText.Text = review <= 0 && pending <= 0 ? "✓ Ready for export" : $"{recorded.Count} ready to export • {review} review left";
            ReadyText.ToolTip = null;
        }
        else if (errors[0].StartsWith("Invoice reading check failed", StringComparison.OrdinalIgnoreCase))
        {
            ReadyText.Text = "⚠ Invoice reading needs attention";
            ReadyText.ToolTip = errors[0];
        }
        else
        {
            ReadyText.Text = errors[0];
            ReadyText.ToolTip = errors[0];
        }
        ReadyText.Foreground = new SolidColorBrush(errors.Count == 0 ? Color.FromRgb(4, 120, 87) : Color.FromRgb(100, 116, 139));
        UpdateWorkflowState();
        UpdateActionButtonStates();
    }

    /// <summary>
    /// Copies every header field from the form into the session. Country, currency and
    /// delivery-terms codes are trimmed and upper-cased, and freight and gross weight are parsed
    /// and clamped to at least zero.
    /// </summary>
    private void PullHeaderFromUi()
    {
        if (_session is null) return;
        var h = _session.Header;
        h.SupplierName = SupplierText.Text.Trim();
        h.SupplierVatCountry = VatCountryText.Text.Trim().ToUpperInvariant();
        h.SupplierVatNumber = VatNumberText.Text.Trim();
        h.BuyerName = BuyerText.Text.Trim();
        h.BuyerVatCountry = BuyerVatCountryText.Text.Trim().ToUpperInvariant();
        h.BuyerVatNumber = BuyerVatNumberText.Text.Trim();
        h.InvoiceNumber = InvoiceNoText.Text.Trim();
        h.InvoiceDate = InvoiceDatePicker.SelectedDate;
        h.Currency = CurrencyText.Text.Trim().ToUpperInvariant();
        h.TermsOfDelivery = TermsText.Text.Trim().ToUpperInvariant();
        h.Period = PeriodText.Text.Trim();
        h.CountryOfConsignment = ConsignmentText.Text.Trim().ToUpperInvariant();
        h.NatureOfTransaction = NatureText.Text.Trim();
        h.ModeOfTransport = TransportText.Text.Trim();
        h.FreightOrInsurance = Math.Max(0, ParseDecimal(FreightText.Text));
        // When no freight treatment is selected, this review text is stored instead of leaving the
        // mode empty.
        h.FreightMode = FreightModeCombo.SelectedItem?.ToString() ?? "Transport treatment needs review";
        h.GrossWeight = Math.Max(0, ParseDecimal(GrossWeightText.Text));
    }

    private void SyncHeaderFromUi()
    {
        // Unlike PullHeaderFromUi, this does nothing while _suppressEvents is set.
        if (_session is null || _suppressEvents) return;
        PullHeaderFromUi();
    }

    /// <summary>
    /// Returns true only when a session exists, required setup passes, and validation reports no
    /// errors. Validation runs after the header sync and the recorded-value recalculation so it
    /// sees current figures.
    /// </summary>
    private bool EnsureFinalExportReady(string exportName)
    {
        if (_session is null)
        {
            ModernDialog.Show(this, "Upload and review an invoice first.", "Generate " + exportName, MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        if (!EnsureRequiredSetup()) return false;
        SyncHeaderFromUi();
        RecalculateRecordedValues(true);
        var errors = _xml.GetValidationErrors(_session, _settings, requireWholeInvoice: false);
        if (errors.Count > 0)
        {
            ModernDialog.Show(this, string.Join(Environment.NewLine, errors), "Not ready for export", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Shows a summary of what will be written and returns true only when the user chooses to go
    /// ahead. Choosing to review missing rows navigates to the first one and returns false.
    /// </summary>
    private bool ConfirmFinalExport(string exportName)
    {
        if (_session is null) return false;

        var warnings = _xml.GetReviewWarnings(_session, _settings);
        var exportLines = _session.RecordedLines;
        var readyIds = exportLines.Select(x => x.SourceCandidateId).ToHashSet();
        // Incomplete rows are candidates with no recorded line, ordered by their position on the
        // invoice so the list and the jump target follow the document.
        var incompleteItems = _session.Candidates.Where(x => !readyIds.Contains(x.Id)).OrderBy(x => x.SourceOrder).ToList();
        var exportSummary =
            $"Invoice: {(_session.Header.InvoiceNumber.Length > 0 ? _session.Header.InvoiceNumber : "(not stated)")}\n" +
            $"Supplier: {(_session.Header.SupplierName.Length > 0 ? _session.Header.SupplierName : _session.Header.SupplierVatNumber)}\n" +
            $"Items: {exportLines.Count}\n" +
            $"Invoice value: {exportLines.Sum(x => x.InvoiceValue):N2} {_session.Header.Currency}\n" +
            $"Transport / insurance allocated: {exportLines.Sum(x => x.AllocatedFreight):N2}\n" +
            $"Statistical value method: {_settings.StatisticalValueMethod}\n" +
            $"Statistical value: {exportLines.Sum(x => x.StatisticalValue):N0}\n" +
            $"Net mass: {exportLines.Sum(x => x.NetMass):N2} kg";

        if (incompleteItems.Count > 0)
        {
            var incompleteLines = incompleteItems.Select(item =>
            {
                // A row still in the pending list is reported as skipped. Any other unrecorded row
                // is reported as not approved.
                var reason = _session.PendingCandidateIds.Contains(item.Id) ? "skipped" : "not approved";
                return $"Row {item.SourceOrder}: {item.Description} ({reason})";
            });
            exportSummary += $"\n\nNOT INCLUDED — {incompleteItems.Count} ROW(S):\n• " + string.Join("\n• ", incompleteLines) +
                             $"\n\nOnly the {exportLines.Count} approved row(s) will be written to the file.";
        }
        if (warnings.Count > 0) exportSummary += "\n\nReview warning:\n• " + string.Join("\n• ", warnings);
        exportSummary += "\n\nGenerate the " + exportName + " for this invoice?";
        // With nothing missing a plain Yes/No confirmation is enough. The warning icon appears
        // only when review warnings exist.
        if (incompleteItems.Count == 0)
        {
            return ModernDialog.Show(
                this,
                exportSummary,
                "Final invoice review",
                MessageBoxButton.YesNo,
                warnings.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        var choice = ModernDialog.ShowChoice(this, exportSummary, "Incomplete rows found", MessageBoxImage.Warning,
            "Export approved", "Review missing", "Cancel");
        // The code treats No as the review-missing choice and Yes as exporting the approved rows.
        // Any other result cancels.
        if (choice == MessageBoxResult.No)
        {
            // This jumps to the earliest missing row, because incompleteItems is sorted by
            // SourceOrder.
            _session.CurrentCandidateIndex = _session.Candidates.FindIndex(x => x.Id == incompleteItems[0].Id);
            ShowCurrentCandidate();
            StatusText.Text = $"Opened missing invoice row {incompleteItems[0].SourceOrder}. Approve it, mark it Later, or export the approved rows.";
            return false;
        }
        return choice == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Runs the XML export through the readiness, confirmation, save-location and lock checks, then
    /// writes the file off the UI thread.
    /// </summary>
    private async void GenerateXml_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureFinalExportReady("XML")) return;
        if (!ConfirmFinalExport("XML file")) return;
        var dialog = new SaveFileDialog { Filter = "XML file (*.xml)|*.xml", FileName = "Intrastat_" + Sanitize(_session!.Header.InvoiceNumber, "invoice") + ".xml" };
        if (dialog.ShowDialog(this) != true) return;
        // The lock check runs before the busy overlay appears, so a file already open in another
        // program is reported without starting the export.
        if (!EnsureOutputFileAvailable(dialog.FileName, "XML file")) return;

        try
        {
            await ShowBusyAndRenderAsync("Checking invoice for XML…", "Every required value will be checked before the file is saved.");
            // Progress is created here on the UI thread, so messages reported from the background
            // export are marshalled back to update the busy overlay.
            var progress = new Progress<string>(message => UpdateBusy(message, "Building the XML one item at a time."));
            await Task.Run(() => _xml.Export(dialog.FileName, _session!, _settings, progress));
            StatusText.Text = "XML generated: " + dialog.FileName;
            ModernDialog.Show(this, "XML generated for this invoice only.", "XML ready", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (IOException exception) when (IsSharingViolation(exception))
        {
            ShowOutputFileInUse(dialog.FileName, "XML file");
        }
        catch (UnauthorizedAccessException)
        {
            ShowOutputAccessDenied(dialog.FileName, "XML file");
        }
        catch (Exception exception)
        {
            ModernDialog.Show(this, exception.Message, "XML export", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // The busy overlay is hidden on every path, including after a failed export.
            HideBusy();
        }
    }

    /// <summary>
    /// Runs the same gate sequence and error handling as the XML export, but writes the workbook
    /// through the Excel exporter.
    /// </summary>
    private async void GenerateExcel_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureFinalExportReady("Excel")) return;
        if (!ConfirmFinalExport("Excel workbook")) return;
        var dialog = new SaveFileDialog { Filter = "Excel workbook (*.xlsx)|*.xlsx", FileName = "Intrastat_" + Sanitize(_session!.Header.InvoiceNumber, "invoice") + ".xlsx" };
        if (dialog.ShowDialog(this) != true) return;
        if (!EnsureOutputFileAvailable(dialog.FileName, "Excel workbook")) return;

        try
        {
            await ShowBusyAndRenderAsync("Checking invoice for Excel...", "The workbook uses the same approved rows as the XML export.");
            var progress = new Progress<string>(message => UpdateBusy(message, "Building the NSO Excel workbook."));
            await Task.Run(() => _excel.Export(dialog.FileName, _session!, _settings, progress));
            StatusText.Text = "Excel generated: " + dialog.FileName;
            ModernDialog.Show(this, "Excel workbook generated with NSO upload fields and a review sheet.", "Excel ready", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (IOException exception) when (IsSharingViolation(exception))
        {
            ShowOutputFileInUse(dialog.FileName, "Excel workbook");
        }
        catch (UnauthorizedAccessException)
        {
            ShowOutputAccessDenied(dialog.FileName, "Excel workbook");
        }
        catch (Exception exception)
        {
            ModernDialog.Show(this, exception.Message, "Excel export", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            HideBusy();
        }
    }

    /// <summary>
    /// Returns false only when an existing file is locked by another process. A missing file, a
    /// successful open, or any other open failure returns true, so other errors come out later
    /// during the export itself.
    /// </summary>
    private bool EnsureOutputFileAvailable(string path, string outputName)
    {
        if (!File.Exists(path)) return true;

        const uint genericRead = 0x80000000;
        const uint genericWrite = 0x40000000;
        const uint openExisting = 3;

        // A share mode of zero asks for exclusive access. The open fails with a sharing or lock
        // error if any other process holds the file, and the handle is disposed as soon as the
        // method returns.
        using var handle = CreateFileW(path, genericRead | genericWrite, 0, IntPtr.Zero, openExisting, 0, IntPtr.Zero);
        if (!handle.IsInvalid) return true;

        var lastError = Marshal.GetLastWin32Error();
        if (lastError is ErrorSharingViolation or ErrorLockViolation)
        {
            ShowOutputFileInUse(path, outputName);
            return false;
        }
        return true;
    }

    private void ShowOutputFileInUse(string path, string outputName)
    {
        StatusText.Text = outputName + " was not saved because the selected file is open.";
        ModernDialog.Show(
            this,
            $"This {outputName.ToLowerInvariant()} is already open in Excel or another program, so it cannot be replaced yet.\n\nClose the open file and export again, or choose a different filename. Your invoice and approved rows are still safe.\n\nFILE\n" + path,
            "Close the open file first",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }

    private void ShowOutputAccessDenied(string path, string outputName)
    {
        StatusText.Text = outputName + " was not saved because the selected location is not writable.";
        ModernDialog.Show(
            this,
            $"Windows did not allow the {outputName.ToLowerInvariant()} to be saved in this location.\n\nChoose a normal writable folder such as Documents or Desktop and try again. Your invoice and approved rows are still safe.\n\nFILE\n" + path,
            "Cannot save in this location",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }

    /// <summary>
    /// Walks the whole inner-exception chain because export libraries may wrap the original
    /// IOException. Only the low 16 bits of HResult are compared, since that is where the Win32
    /// error code sits.
    /// </summary>
    private static bool IsSharingViolation(Exception exception)
    {
        for (var current = exception; current is not null; current = current.InnerException)
        {
            if (current is IOException && (current.HResult & 0xFFFF) is ErrorSharingViolation or ErrorLockViolation)
                return true;
        }
        return false;
    }

    private void NewInvoice_Click(object sender, RoutedEventArgs e)
    {
        if (_markerFixMode) EndMarkerFix("Marker correction cancelled.");
        // Confirmation is asked only when a session exists. With none, the reset runs straight
        // away.
        if (_session is not null && ModernDialog.Show(this, "Start a new invoice? The current working session will be cleared. Make sure you saved the XML or Excel export first.", "New invoice", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        DiscardActiveInvoice();
        StatusText.Text = "Ready for the next invoice.";
    }

    /// <summary>
    /// Fully resets the working invoice. The stored session is cleared before _session becomes
    /// null, and RefreshTotals runs last so its no-session branch restores the empty-state texts.
    /// </summary>
    private void DiscardActiveInvoice()
    {
        if (_markerFixMode) EndMarkerFix("Marker correction cancelled.");
        ClearPdfPreview();
        _storage.ClearCurrentSession();
        _session = null;
        _invoiceDetailsConfirmed = false;
        _declarationDetailsConfirmed = false;
        _reviewPrepared = false;
        RebindRecorded();
        ClearHeader();
        ClearCurrentItem();
        PreviewInfoText.Text = "No PDF loaded";
        ProgressText.Text = "Upload an invoice to begin";
        RefreshTotals();
        UpdateWorkflowState();
    }

    private void ClearPdfPreview()
    {
        // Mouse capture is released before the preview is disposed so the surface does not keep
        // receiving drag input from an interrupted pan or selection.
        if (ReferenceEquals(Mouse.Captured, PreviewSurface)) PreviewSurface.ReleaseMouseCapture();
        _preview.Dispose();
        _previewPanning = false;
        _markerFixMode = false;
        _markerSelectionDragging = false;
        _pendingMarkerSelection = null;
        _pendingMarkerSelectionText = "";
        _calibrationRole = "";
        _currentPdfPage = 1;
        _previewZoom = 1d;
        _basePreviewWidth = 440d;
        _basePreviewHeight = 620d;
        PdfImage.Source = null;
        PdfPagesCanvas.Children.Clear();
        ReadyHighlightCanvas.Children.Clear();
        _pageBitmaps.Clear();
        _pageLayouts.Clear();
        ShowMarker(null, 0);
        MarkerNumberText.Text = "";
        SelectionBorder.Visibility = Visibility.Collapsed;
        SelectionInstructionPanel.Visibility = Visibility.Collapsed;
        SelectionConfirmPanel.Visibility = Visibility.Collapsed;
        SelectedPdfText.Text = "—";
        // A NaN size returns the surface to automatic WPF sizing instead of keeping the dimensions
        // of the previous document.
        PreviewSurface.Width = double.NaN;
        PreviewSurface.Height = double.NaN;
        foreach (var canvas in new[] { PdfPagesCanvas, ReadyHighlightCanvas, MarkerCanvas, SelectionCanvas })
        {
            // The overlay canvases are zeroed so the scroll extent shrinks back along with the
            // cleared content.
            canvas.Width = 0;
            canvas.Height = 0;
        }
        PreviewScrollViewer.ScrollToHorizontalOffset(0);
        PreviewScrollViewer.ScrollToVerticalOffset(0);
        ZoomTextButton.Content = "Fit";
        UpdatePreviewCursor();
    }
}
