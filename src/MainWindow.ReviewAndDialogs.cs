/*
 * Handles the review and dialog side of the main window: removing and skipping reviewed invoice
 * items, auto-recording items with a previously approved CN code, and opening the setup, reader,
 * ignore-rule and CN mapping windows. All review state lives in _session. A candidate counts as
 * reviewed when a recorded line points at its Id or its Id is in PendingCandidateIds. A
 * CurrentCandidateIndex equal to Candidates.Count means nothing is left to show. Handlers move
 * through items by calling MoveToNextReviewItem, which uses FindNextUnreviewedCandidateIndex,
 * before ShowCurrentCandidate. Invoice setup runs as one chain: the details dialog, an optional
 * re-read, declaration setup, then PrepareProductReviewAsync.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using IntrastatInvoiceAssistant.Models;
using IntrastatInvoiceAssistant.Services;

namespace IntrastatInvoiceAssistant;

public partial class MainWindow : Window
{
    /// <summary>
    /// Un-records the selected grid row and points the review back at the candidate it came from,
    /// so the user can correct and record it again.
    /// </summary>
    private void DeleteRecorded_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null || RecordedGrid.SelectedItem is not IntrastatLine line)
        {
            ModernDialog.Show(this, "Select a recorded DataGrid row first.", "Delete recorded entry", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var answer = ModernDialog.Show(this,
            $"Remove recorded row {line.LineNo}: {line.Description}?\n\nThe extracted PDF row will remain available so you can correct and record it again.",
            "Delete recorded entry", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes)
        {
            return;
        }

        // Matching on SourceCandidateId removes every recorded line built from that candidate, not
        // only the selected row.
        _session.RecordedLines.RemoveAll(x => x.SourceCandidateId == line.SourceCandidateId);
        // Dropping the pending Id as well makes FindNextUnreviewedCandidateIndex treat the
        // candidate as unreviewed again.
        _session.PendingCandidateIds.RemoveAll(x => x == line.SourceCandidateId);
        var index = _session.Candidates.FindIndex(x => x.Id == line.SourceCandidateId);
        // If the source candidate is no longer in the list, FindIndex gives -1 and the current
        // index is left unchanged.
        if (index >= 0)
        {
            _session.CurrentCandidateIndex = index;
        }

        RebindRecorded();
        SyncHeaderFromUi();
        ShowCurrentCandidate();
        StatusText.Text = "Recorded row removed. Correct the invoice item and record it again when ready.";
    }

    /// <summary>
    /// Skips the shown item without recording it. The search starts after the current index, so
    /// unreviewed items earlier in the list are passed over.
    /// </summary>
    private void CancelEdit_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null)
        {
            return;
        }

        MoveToNextReviewItem();
        ShowCurrentCandidate();
        // MoveToNextReviewItem sets the index to Candidates.Count when nothing is found, and that
        // is the case tested here.
        StatusText.Text = _session.CurrentCandidateIndex < _session.Candidates.Count
            ? "Returned to the next item needing review."
            : "No items need review.";
    }

    /// <summary>
    /// Returns the first index at or after startIndex whose candidate is neither recorded nor
    /// pending, or -1 if there is none or no session.
    /// </summary>
    private int FindNextUnreviewedCandidateIndex(int startIndex)
    {
        if (_session is null)
        {
            return -1;
        }

        // Clamping sends a negative start to 0 and an oversized start to Count. For example, a
        // start of 7 with 5 candidates becomes 5, the loop never runs, and the method returns -1.
        for (var i = Math.Clamp(startIndex, 0, _session.Candidates.Count); i < _session.Candidates.Count; i++)
        {
            var id = _session.Candidates[i].Id;
            // Every candidate scans all recorded lines, so the cost grows with candidates times
            // recorded lines.
            var recorded = _session.RecordedLines.Any(x => x.SourceCandidateId == id);
            var pending = _session.PendingCandidateIds.Contains(id);
            if (!recorded && !pending)
            {
                return i;
            }
        }

        return -1;
    }

    private void MoveToNextReviewItem(bool fromBeginning = false)
    {
        if (_session is null)
        {
            return;
        }

        // When the index already sits at the end (Count), the start is Count + 1, which the clamp
        // reduces to Count, so the result is -1.
        var start = fromBeginning ? 0 : _session.CurrentCandidateIndex + 1;
        var next = FindNextUnreviewedCandidateIndex(start);
        // A result of -1 becomes Candidates.Count, the end marker that CancelEdit_Click and
        // ForgetMapping_Click check for.
        _session.CurrentCandidateIndex = next >= 0 ? next : _session.Candidates.Count;
    }

    /// <summary>
    /// Records a line directly for each unreviewed candidate whose description has a previously
    /// approved 8-digit CN code, and returns how many it added. A non-blank exactDescription
    /// restricts this to candidates with that description, trimmed and compared case-insensitively.
    /// </summary>
    private int AutoApprovePreviouslyApprovedItems(string? exactDescription = null)
    {
        if (_session is null)
        {
            return 0;
        }

        // Transport treatment must be statutory-PDF verified before approvals are trusted.
        if (_session.Header.FreightMode == "Transport treatment needs review")
        {
            return 0;
        }

        // The supplier key is the VAT number, or the supplier name when the VAT number is blank.
        // When both are blank, the supplier-free unambiguous lookup is used instead.
        var supplierKey = string.IsNullOrWhiteSpace(_session.Header.SupplierVatNumber)
            ? _session.Header.SupplierName
            : _session.Header.SupplierVatNumber;
        var prefersSupplierMatch = !string.IsNullOrWhiteSpace(supplierKey);
        // The freight base adds up every candidate, including ones already recorded, and counts
        // negative values as zero. Each item's freight share therefore does not depend on which
        // items get auto-approved.
        var totalForFreightAllocation = _session.Candidates.Sum(x => Math.Max(0m, x.InvoiceValue));
        var accepted = 0;
        foreach (var item in _session.Candidates)
        {
            if (!string.IsNullOrWhiteSpace(exactDescription) &&
                !string.Equals(item.Description.Trim(), exactDescription.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (_session.RecordedLines.Any(x => x.SourceCandidateId == item.Id) || _session.PendingCandidateIds.Contains(item.Id))
            {
                continue;
            }

            // Items without a two-character origin, with a net mass of zero or less, or with a
            // negative value are left for manual review. A zero invoice value is still accepted.
            if (item.CountryOfOrigin.Length != 2 || item.NetMass <= 0 || item.InvoiceValue < 0)
            {
                continue;
            }

            // A confidence of 0 passes this check, while values from 1 to 74 are skipped. For
            // example, 60 is skipped and 75 is accepted.
            if (item.DetectionConfidence > 0 && item.DetectionConfidence < 75)
            {
                continue;
            }

            var approved = prefersSupplierMatch
                ? Cn.GetPreviouslyApproved(supplierKey!, item.Description)
                : Cn.GetUnambiguousPreviouslyApproved(item.Description);
            // The code must be exactly 8 characters long and all digits. A null result or a code
            // such as "0406" is skipped.
            if (approved is not { Code.Length: 8 } || !approved.Code.All(char.IsDigit))
            {
                continue;
            }

            // The candidate itself is updated as well, so it shows the applied code with a score
            // of 100 if it is displayed again.
            item.SelectedCnCode = approved.Code;
            item.SuggestedCnCode = approved.Code;
            item.SuggestedCnDescription = approved.Description;
            item.SuggestedCnSource = approved.Source;
            item.SuggestionScore = 100;

            var breakdown = StatisticalValueService.CalculateBreakdown(_session.Header, _settings, item.InvoiceValue, totalForFreightAllocation);
            var zeroValue = item.InvoiceValue == 0m;
            var roundedNetMass = StatisticalValueService.RoundNetMassForNso(item.NetMass);
            // Zero-value items get zeroed statistical value and freight. For other items, the
            // statistical value is rounded using the already rounded net mass rather than the raw
            // one.
            var roundedStatisticalValue = zeroValue
                ? 0m
                : StatisticalValueService.RoundStatisticalValueForNso(breakdown.StatisticalValue, roundedNetMass);
            _session.RecordedLines.Add(new IntrastatLine
            {
                SourceCandidateId = item.Id,
                Description = item.Description,
                CnCode = approved.Code,
                CountryOfOrigin = item.CountryOfOrigin,
                InvoiceValue = zeroValue ? 0m : item.InvoiceValue,
                AllocatedFreight = zeroValue ? 0m : breakdown.AllocatedFreight,
                StatisticalValue = roundedStatisticalValue,
                NetMass = roundedNetMass,
                Quantity = item.Quantity > 0 ? item.Quantity : null
            });
            accepted++;
        }

        // Recorded values are recalculated only when at least one line was added.
        if (accepted > 0)
        {
            RecalculateRecordedValues();
        }

        return accepted;
    }
    /// <summary>
    /// Sets each candidate's SourceOrder to its 1-based position in the list, so three candidates
    /// become 1, 2 and 3.
    /// </summary>
    private static void RenumberCandidates(InvoiceSession session)
    {
        for (var i = 0; i < session.Candidates.Count; i++)
        {
            session.Candidates[i].SourceOrder = i + 1;
        }
    }

    /// <summary>
    /// Runs the invoice setup chain. When invoice details are already confirmed but declaration
    /// details are not, it skips the details dialog and goes straight to declaration setup.
    /// </summary>
    private async void InvoiceDetails_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null)
        {
            ModernDialog.Show(this, "Upload an invoice first.", "Invoice setup", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Re-opening setup can usefully advance an already confirmed invoice to
        // the declaration step, or recover from a declaration setup timeout.
        if (_invoiceDetailsConfirmed && !_declarationDetailsConfirmed)
        {
            if (await RunRequiredSetupAsync().ConfigureAwait(true))
            {
                // PrepareProductReviewAsync returns the count of auto-applied products, which
                // picks the status message.
                var autoApproved = await PrepareProductReviewAsync().ConfigureAwait(true);
                StatusText.Text = autoApproved > 0
                    ? $"Setup confirmed • {autoApproved} familiar products applied automatically."
                    : "Setup confirmed • product review is ready.";
            }

            return;
        }

        // Captured before the dialog opens, because the dialog writes its edits into the same
        // header.
        var previousNumberFormatMode = _session.Header.NumberFormatMode;
        // The last argument is true only until invoice details have been confirmed once.
        var detailsWindow = new InvoiceDetailsWindow(_session.Header, Suppliers, _session.PdfPath, !_invoiceDetailsConfirmed)
        {
            Owner = this
        };

        if (detailsWindow.ShowDialog() != true)
        {
            return;
        }

        // The dialog has written its edits into the header; the header boxes show them before a
        // declined or failed re-read returns.
        SyncHeaderBridgeControls();

        var requestedNumberFormatMode = detailsWindow.RequestedNumberFormatMode;
        // A re-read happens only when one of the two explicit formats is chosen and it differs
        // from the earlier mode. For example, changing from dot decimal to comma decimal triggers
        // it, and any other requested value never does.
        var shouldReReadInvoice = requestedNumberFormatMode is "Dot decimal (1,234.56)" or "Comma decimal (1.234,56)"
            && !string.Equals(previousNumberFormatMode, requestedNumberFormatMode, StringComparison.Ordinal);

        // If the re-read is declined or fails, the confirmation flags keep their earlier values
        // and the chain stops here.
        if (shouldReReadInvoice && !await ReReadForConfirmedNumberFormatAsync(requestedNumberFormatMode))
        {
            return;
        }

        _invoiceDetailsConfirmed = true;
        // Clearing _reviewPrepared marks product review as not prepared for the newly confirmed
        // details.
        _reviewPrepared = false;
        RecalculateRecordedValues(rebind: true);
        UpdateWorkflowState();

        // Setup is one continuous workflow: after invoice details are confirmed,
        // immediately move to the mandatory declaration setup before product review.
        if (!_declarationDetailsConfirmed)
        {
            // If declaration setup is not confirmed, the invoice stays confirmed. The next click
            // on this button then takes the shortcut branch at the top.
            if (!await RunRequiredSetupAsync().ConfigureAwait(true))
            {
                StatusText.Text = $"Invoice details confirmed • declaration details still need confirmation.";
                return;
            }
        }

        var autoApprovedAfterSetup = await PrepareProductReviewAsync().ConfigureAwait(true);
        StatusText.Text = autoApprovedAfterSetup > 0
            ? $"Invoice setup confirmed • {autoApprovedAfterSetup} familiar products applied automatically."
            : "Invoice setup confirmed.";
        UpdateWorkflowState();
    }

    /// <summary>
    /// Copies the user-editable invoice fields from one header to another. Buyer fields, gross
    /// weight and freight detection text are not copied, and freight is copied only for the two
    /// manual freight modes.
    /// </summary>
    private static void CopyUserInvoiceDetails(InvoiceHeader source, InvoiceHeader target)
    {
        target.SupplierName = source.SupplierName;
        target.SupplierVatCountry = source.SupplierVatCountry;
        target.SupplierVatNumber = source.SupplierVatNumber;
        target.SupplierAddress = source.SupplierAddress;
        target.InvoiceNumber = source.InvoiceNumber;
        target.InvoiceDate = source.InvoiceDate;
        target.Period = source.Period;
        target.Currency = source.Currency;
        target.TermsOfDelivery = source.TermsOfDelivery;
        target.TermsDetectedFromInvoice = source.TermsDetectedFromInvoice;
        target.CountryOfConsignment = source.CountryOfConsignment;
        target.NatureOfTransaction = source.NatureOfTransaction;
        target.ModeOfTransport = source.ModeOfTransport;

        // Only explicit manual freight values replace the automatically detected
        // freight amount. Auto, included and needs-review are derived options.
        if (source.FreightMode is "Freight entered manually" or "Freight already included in item prices")
        {
            target.FreightMode = source.FreightMode;
            target.FreightOrInsurance = source.FreightOrInsurance;
        }
    }

    /// <summary>
    /// Collects example field values for the current layout, and for a layout suggested from table
    /// headers, on a worker thread. It then opens the mapping window and acts on the action chosen
    /// there.
    /// </summary>
    private async void OpenReaderSetup()
    {
        if (_session is null)
        {
            ModernDialog.Show(this, "Upload an invoice first.", "Reader setup", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The layout and path are read into locals on the UI thread before the worker lambda uses
        // them.
        var layout = _session.LayoutProfile;
        var pdfPath = _session.PdfPath;
        InvoiceLayoutProfile? detected = null;
        IReadOnlyDictionary<string, string> selectedSamples = new Dictionary<string, string>();
        IReadOnlyDictionary<string, string> detectedSamples = new Dictionary<string, string>();
        await ShowBusyAndRenderAsync("Preparing invoice field mapping…", "Reading example values and locating the detected invoice columns.");
        try
        {
            (selectedSamples, detected, detectedSamples) = await Task.Run(() =>
            {
                var selected = _layoutReader.GetFieldPreviewSamples(pdfPath, layout);
                var suggested = _layoutReader.TryBuildProfileFromTableHeaders(pdfPath);
                IReadOnlyDictionary<string, string> samples = new Dictionary<string, string>();
                if (suggested is not null)
                {
                    // The suggested profile takes the current number format, so both sets of
                    // samples are read with the same decimal convention.
                    suggested.NumberFormatMode = layout.NumberFormatMode;
                    samples = _layoutReader.GetFieldPreviewSamples(pdfPath, suggested);
                }

                return (selected, suggested, samples);
            });
        }
        catch
        {
        }
        finally
        {
            HideBusy();
        }

        // If the background read threw, the window still opens, with empty sample dictionaries and
        // no detected layout.
        var window = new ReaderSetupWindow(DescribeLayout(layout), layout, detected, selectedSamples, detectedSamples)
        {
            Owner = this
        };

        if (window.ShowDialog() != true)
        {
            return;
        }

        switch (window.Action)
        {
            // Arms calibration mode. The user's next click on the preview is expected to capture
            // the cell for this role.
            case "Field":
                _calibrationRole = window.SelectedRole;
                UpdatePreviewCursor();
                CalibrationStatusText.Text = $"Click the {window.SelectedRole.ToLowerInvariant()} cell in the FIRST real product row.";
                StatusText.Text = $"{CalibrationStatusText.Text} The mapping window will reopen automatically after your click.";
                break;
            case "Origin":
                ShowOriginSetup();
                // Separate modal windows cannot share the same modal capability.
                // If a column capture is requested from the Country of origin
                // window, let that window close first, then return to mapping.
                if (string.IsNullOrWhiteSpace(_calibrationRole))
                {
                    Dispatcher.BeginInvoke(OpenReaderSetup, DispatcherPriority.Background);
                }
                break;
            case "Reset":
                ResetLayout_Click(this, new RoutedEventArgs());
                // Queued at Background priority, so the dialog that just closed finishes before
                // the mapping window reopens.
                Dispatcher.BeginInvoke(OpenReaderSetup, DispatcherPriority.Background);
                break;
            case "Apply":
                ApplyLayout_Click(this, new RoutedEventArgs());
                break;
        }
    }

    /// <summary>
    /// Pushes every header value into its text box, combo box or date picker. _suppressEvents is
    /// raised while this runs and is restored even if an assignment throws.
    /// </summary>
    private void SyncHeaderBridgeControls()
    {
        if (_session is null)
        {
            return;
        }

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
            // The invariant "0.##" format drops trailing zeros and rounds to two places. For
            // example, 12.50 shows as "12.5", 3 as "3", and 1.236 as "1.24".
            FreightText.Text = h.FreightOrInsurance.ToString("0.##", CultureInfo.InvariantCulture);
            GrossWeightText.Text = h.GrossWeight.ToString("0.##", CultureInfo.InvariantCulture);
            FreightDetectionText.Text = h.FreightDetectionText;
        }
        finally
        {
            _suppressEvents = false;
        }

        // Called after the flag is cleared, so the freight-mode state is worked out from the
        // refreshed controls.
        UpdateFreightModeState();
    }

    private void IgnoreRules_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Ignored lines are reloaded whatever result the dialog returns.
            var window = new IgnoreRulesWindow(_storage) { Owner = this };
            window.ShowDialog();
            IgnoredLines.Reload();
            StatusText.Text = "Ignore rules updated. Removed rules apply the next time this invoice is re-read or re-uploaded.";
        }
        catch (Exception ex)
        {
            ModernDialog.Show(this, "Ignore Rules could not be opened.\n\n" + ex.GetBaseException().Message,
                "Ignore rules", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Opens the CN mappings window, then refreshes the CN source status and recomputes suggestions
    /// for every candidate of the open invoice.
    /// </summary>
    private async void CnMappings_Click(object sender, RoutedEventArgs e)
    {
        await ShowBusyAndRenderAsync("Opening saved CN mappings…", "Freeing the CN and learned-code workbook services before they are shown.");
        try
        {
            var window = new CnMappingsWindow(Cn) { Owner = this };
            // The busy overlay is hidden before the modal dialog opens, then shown again for the
            // refresh. The finally block hides it on every path.
            HideBusy();
            window.ShowDialog();

            await ShowBusyAndRenderAsync("Applying CN mapping changes…", "Rebuilding weighted CN candidates with the updated learned-code list.");
            UpdateCnSourceStatus();

            UpdateBusy("Refreshing learned CN suggestions for this invoice…", "This keeps the current product unchecked until the buyer confirms it.");
            if (_session is not null)
            {
                var cnProgress = CreateCnMatchProgress(_session);
                // Suggestions are computed off the UI thread against the live session, with
                // progress reported through cnProgress.
                await Task.Run(() => ApplyCnSuggestions(_session, cnProgress));
            }

            UpdateBusy("Refreshing the current invoice item…", "");
            // Yielding at Render priority lets the busy text paint before the current item is
            // redrawn.
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Render);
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

    /// <summary>
    /// Deletes the saved mapping for the shown product and replaces the candidate's suggestion with
    /// a fresh weighted one. It uses the same VAT-number-then-name supplier key as auto-approval,
    /// but reads it from the header text boxes.
    /// </summary>
    private void ForgetMapping_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null || _session.CurrentCandidateIndex >= _session.Candidates.Count)
        {
            return;
        }

        var supplier = string.IsNullOrWhiteSpace(VatNumberText.Text) ? SupplierText.Text : VatNumberText.Text;
        var description = DescriptionText.Text.Trim();
        // The mapping is looked up before asking, so the confirmation can show its code and
        // description. Nothing is deleted when no mapping exists.
        var savedMapping = Cn.GetExactLockedMapping(supplier, description);
        if (savedMapping is null)
        {
            StatusText.Text = "No confirmed mapping exists for this product name.";
            return;
        }

        var answer = ModernDialog.Show(this,
            $"Delete this confirmed product mapping?\n\n" +
            $"PRODUCT NAME\n{description}\n\n" +
            $"CN / HS CODE\n{savedMapping.Code}\n\n" +
            $"CN DESCRIPTION\n{savedMapping.Description}\n\n" +
            "Warning: future invoices will no longer auto-approve this exact product name until you approve it again.",
            "Delete confirmed mapping?", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (answer != MessageBoxResult.Yes)
        {
            return;
        }

        var removed = Cn.Forget(supplier, description);
        UpdateCnSourceStatus();

        // Let the current item become searchable again. A remembered code is a
        // best estimate only, not an approved declaration answer.
        var candidate = _session.Candidates[_session.CurrentCandidateIndex];
        // The selection is cleared in both the model and the box, so the item is no longer treated
        // as having a chosen code.
        candidate.SelectedCnCode = "";
        SelectedCnText.Text = "";

        // Fall back to the normal weighted suggestion immediately.
        var interpretation = GroceryProductInterpreter.Interpret(description, candidate.Quantity, candidate.CountryOfOrigin);
        var suggestion = Cn.Suggest(supplier, description, interpretation);
        // When Suggest returns null, the suggestion fields become blank and the score becomes 0.
        candidate.SuggestedCnCode = suggestion?.Code ?? "";
        candidate.SuggestedCnDescription = suggestion?.Description ?? "";
        candidate.SuggestedCnSource = suggestion?.Source ?? "";
        candidate.SuggestionScore = suggestion?.Score ?? 0;
        ShowCurrentCandidate();
        // The message follows the result of Forget, which can be false even after the earlier
        // lookup succeeded.
        StatusText.Text = removed
            ? "Saved CN mapping removed. Choose the correct CN code and the new choice will be remembered."
            : "No saved mapping existed for this item.";
    }

    private void CalibrationRole_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null)
        {
            ModernDialog.Show(this, "Upload an invoice first.", "Invoice layout", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (sender is not Button button)
        {
            return;
        }

        // The role comes from the clicked button's Tag. A missing Tag gives an empty role and an
        // empty cell name in the prompt.
        _calibrationRole = button.Tag?.ToString() ?? "";
        UpdatePreviewCursor();
        CalibrationStatusText.Text = $"Click the {_calibrationRole.ToLowerInvariant()} cell in the FIRST real invoice item row.";
        StatusText.Text = CalibrationStatusText.Text;
    }

    /// <summary>
    /// While a marker selection is being dragged, that drag takes priority over preview panning.
    /// </summary>
    private void PreviewSurface_MouseMove(object sender, MouseEventArgs e)
    {
        if (_markerFixMode && _markerSelectionDragging)
        {
            UpdateMarkerSelectionRectangle(e.GetPosition(PreviewSurface));
            e.Handled = true;
            return;
        }

        if (_previewPanning)
        {
            // If the left button is no longer pressed, panning ends here and mouse capture is
            // released if the preview surface holds it.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                _previewPanning = false;
                if (Mouse.Captured == PreviewSurface)
                {
                    PreviewSurface.ReleaseMouseCapture();
                }
                UpdatePreviewCursor();
            }
            else
            {
                var pointer = e.GetPosition(PreviewHost);
                var deltaX = pointer.X - _previewPanPointerStart.X;
                var deltaY = pointer.Y - _previewPanPointerStart.Y;
                // Offsets move opposite to the pointer, so the content follows the drag. For
                // example, a start offset of 100 with a 30-pixel drag to the right gives 70.
                SetPreviewPan(_previewPanStartHorizontalOffset - deltaX, _previewPanStartVerticalOffset - deltaY);
                e.Handled = true;
            }
        }
    }
}
