using Microsoft.Win32;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using IntrastatInvoiceAssistant.Models;
using IntrastatInvoiceAssistant.Services;

namespace IntrastatInvoiceAssistant;

public partial class MainWindow : Window
{
    private void PreviousItem_Click(object sender, RoutedEventArgs e)
    {
        // An open marker correction is cancelled before moving so it is not applied to a different
        // row.
        if (_markerFixMode)
        {
            EndMarkerFix("Marker correction cancelled.");
        }

        if (_session == null || _session.Candidates.Count == 0)
        {
            return;
        }

        // An index of Count means review has run past the last row, so stepping back lands on the
        // last row.
        if (_session.CurrentCandidateIndex >= _session.Candidates.Count)
        {
            _session.CurrentCandidateIndex = _session.Candidates.Count - 1;
        }
        else
        {
            _session.CurrentCandidateIndex = Math.Max(0, _session.CurrentCandidateIndex - 1);
        }

        ShowCurrentCandidate();
        StatusText.Text = "Moved the PDF marker back to the previous extracted row.";
    }

    private void NextItem_Click(object sender, RoutedEventArgs e)
    {
        if (_markerFixMode)
        {
            EndMarkerFix("Marker correction cancelled.");
        }

        if (_session == null || _session.Candidates.Count == 0)
        {
            return;
        }

        // A negative index restarts at the first row. Otherwise the index stops at the last row.
        if (_session.CurrentCandidateIndex < 0)
        {
            _session.CurrentCandidateIndex = 0;
        }
        else
        {
            _session.CurrentCandidateIndex = Math.Min(_session.Candidates.Count - 1, _session.CurrentCandidateIndex + 1);
        }

        ShowCurrentCandidate();
        StatusText.Text = "Moved to the next extracted product row and loaded its values.";
    }

    private void LastSkippedItem_Click(object sender, RoutedEventArgs e)
    {
        if (_session == null)
        {
            return;
        }

        var recordedIds = _session.RecordedLines.Select(x => x.SourceCandidateId).ToHashSet();
        // Pending ids are the skipped rows. The last one that is not yet recorded and is still
        // among the candidates is opened.
        var lastSkippedId = _session.PendingCandidateIds
            .LastOrDefault(id => !recordedIds.Contains(id) && _session.Candidates.Any(x => x.Id == id));
        // Guid.Empty is what LastOrDefault returns when no skipped row is left.
        if (lastSkippedId == Guid.Empty)
        {
            UpdateActionButtonStates();
            return;
        }

        _session.CurrentCandidateIndex = _session.Candidates.FindIndex(x => x.Id == lastSkippedId);
        ShowCurrentCandidate();
        StatusText.Text = $"Opened the last skipped invoice row: {_session.Candidates[_session.CurrentCandidateIndex].SourceOrder}.";
    }

    private void EditRecorded_Click(object sender, RoutedEventArgs e)
    {
        if (RecordedGrid.SelectedItem is not IntrastatLine line)
        {
            ModernDialog.Show(this, "Select a recorded DataGrid row first.", "Edit recorded entry",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        BeginEditRecordedLine(line);
    }

    private void RecordedGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (RecordedGrid.SelectedItem is IntrastatLine line)
        {
            BeginEditRecordedLine(line);
        }
    }

    private void RecordedGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        UpdateActionButtonStates();
        ConfigureStatisticalAdjustment();
    }

    private void ConfigureStatisticalAdjustment()
    {
        if (_session == null || RecordedGrid.SelectedItem is not IntrastatLine line)
        {
            StatAdjustmentPanel.Visibility = Visibility.Collapsed;
            return;
        }

        var approvedTarget = GetApprovedStatisticalTarget();
        var maximumIncrease = Math.Max(0m, _settings.MaxStatisticalRoundingDifference);
        var currentTotal = _session.RecordedLines
            .Where(x => x.SourceCandidateId != line.SourceCandidateId)
            .Sum(x => x.StatisticalValue);
        var allowedMaximum = approvedTarget + maximumIncrease;
        // The lower bound is the row's invoice value rounded half away from zero, so 250.50 gives
        // 251. It is never below zero.
        var sliderMinimum = Math.Max(0m, Math.Round(line.InvoiceValue, 0, MidpointRounding.AwayFromZero));
        // Floor keeps the whole-number maximum inside the allowed total. Example: rows with
        // invoice value plus freight of 1,000.40 give a target of 1,001; with a limit of 2 the
        // total may reach 1,003, so if the other rows hold 700 this row may go up to 303.
        var sliderMaximum = Math.Max(sliderMinimum, Math.Floor(allowedMaximum - currentTotal));
        var netMass = StatisticalValueService.RoundNetMassForNso(line.NetMass);
        // A statistical value may not equal the rounded net mass, so a minimum that matches it
        // moves up by one. Other slider values are checked again on apply.
        if (sliderMinimum == netMass)
        {
            sliderMinimum++;
        }

        // When the other rows already use up the allowance, the range collapses to the minimum so
        // the slider bounds stay ordered. The preview then shows whether that value exceeds the
        // limit.
        if (sliderMaximum < sliderMinimum)
        {
            sliderMaximum = sliderMinimum;
        }

        // The flag stops ValueChanged from running the preview while the bounds and value are set
        // one by one. The preview runs once at the end instead.
        _configuringStatisticalSlider = true;
        StatisticalValueSlider.Minimum = (double)sliderMinimum;
        StatisticalValueSlider.Maximum = (double)sliderMaximum;
        StatisticalValueSlider.Value = (double)Math.Clamp(line.StatisticalValue, sliderMinimum, sliderMaximum);
        _configuringStatisticalSlider = false;

        StatSelectedRowText.Text = $"Row {line.LineNo} • {line.Description}";
        StatMinimumText.Text = $"Minimum {sliderMinimum:N0}";
        StatMaximumText.Text = $"Maximum {sliderMaximum:N0}";
        StatSafeRangeText.Text = $"Calculated invoice target {approvedTarget:N0} • allowed up to {allowedMaximum:N0}";
        StatAdjustmentPanel.Visibility = Visibility.Visible;
        UpdateStatisticalAdjustmentPreview();
    }

    private void StatisticalValueSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_configuringStatisticalSlider)
        {
            return;
        }

        UpdateStatisticalAdjustmentPreview();
    }

    private void UpdateStatisticalAdjustmentPreview()
    {
        if (_session == null || RecordedGrid.SelectedItem is not IntrastatLine line)
        {
            return;
        }

        // The slider holds a double, so the value is rounded to a whole number before it enters
        // the decimal totals.
        var proposedValue = (decimal)Math.Round(StatisticalValueSlider.Value, 0, MidpointRounding.AwayFromZero);
        var currentTotal = _session.RecordedLines.Sum(x => x.StatisticalValue);
        var proposedTotal = currentTotal - line.StatisticalValue + proposedValue;
        var approvedTarget = GetApprovedStatisticalTarget();
        var variance = proposedTotal - approvedTarget;
        var totalImpact = proposedTotal - currentTotal;
        // Only the excess above the target is compared with the limit, and a negative setting
        // counts as zero. A total below the target counts as within the limit.
        var withinLimit = variance <= Math.Max(0m, _settings.MaxStatisticalRoundingDifference);

        StatSelectedRowValueText.Text = proposedValue.ToString("N0", CultureInfo.CurrentCulture);
        StatCurrentTotalValueText.Text = currentTotal.ToString("N0", CultureInfo.CurrentCulture);
        StatProposedTotalValueText.Text = proposedTotal.ToString("N0", CultureInfo.CurrentCulture);
        StatImpactValueText.Text = totalImpact == 0
            ? "No change"
            : totalImpact > 0 ? $"+{totalImpact:N0}" : totalImpact.ToString("N0", CultureInfo.CurrentCulture);
        StatImpactValueText.Foreground = new SolidColorBrush(totalImpact > 0
            ? Color.FromRgb(194, 65, 12)
            : totalImpact < 0
                ? Color.FromRgb(37, 99, 235)
                : Color.FromRgb(71, 85, 105));
        StatAdjustmentStatusBorder.Background = new SolidColorBrush(withinLimit
            ? Color.FromRgb(236, 253, 245)
            : Color.FromRgb(254, 242, 242));
        StatAdjustmentStatusIcon.Text = withinLimit ? "\uE73E" : "\uE7BA";
        StatAdjustmentStatusIcon.Foreground = new SolidColorBrush(withinLimit
            ? Color.FromRgb(4, 120, 87)
            : Color.FromRgb(220, 38, 38));
        StatAdjustmentText.Foreground = StatAdjustmentStatusIcon.Foreground;
        StatAdjustmentText.Text = withinLimit
            ? variance == 0
                ? $"Matches the calculated invoice total of {approvedTarget:N0}."
                : $"Invoice rounding difference: {variance:+0;-0;0} • within your +{_settings.MaxStatisticalRoundingDifference:0.##} limit."
            : "This would exceed your allowed final rounding difference.";
    }

    private decimal GetApprovedStatisticalTarget()
    {
        // The target is the ceiling of invoice value plus allocated freight over all recorded
        // rows, so 1,000.01 becomes 1,001. Without a session it is 0.
        return Math.Ceiling(_session?.RecordedLines.Sum(x => x.InvoiceValue + x.AllocatedFreight) ?? 0m);
    }

    private void ApplyStatisticalAdjustment_Click(object sender, RoutedEventArgs e)
    {
        if (_session == null || RecordedGrid.SelectedItem is not IntrastatLine line)
        {
            return;
        }

        var proposedValue = (decimal)Math.Round(StatisticalValueSlider.Value, 0, MidpointRounding.AwayFromZero);
        // This repeats the net-mass rule because the slider adjustment above only covers its
        // minimum.
        if (proposedValue == StatisticalValueService.RoundNetMassForNso(line.NetMass))
        {
            ModernDialog.Show(this, "Statistical value cannot equal net mass. Choose another whole value.",
                "Statistical value", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        line.StatisticalValue = proposedValue;
        line.StatisticalValueManuallyAdjusted = true;
        RefreshTotals();
        RecordedGrid.Items.Refresh();
        // Rebuilds the slider range and preview from the updated totals.
        ConfigureStatisticalAdjustment();
        StatusText.Text = $"Row {line.LineNo} statistical value adjusted safely. The invoice rounding limit is still respected.";
    }

    private void ResetStatisticalAdjustment_Click(object sender, RoutedEventArgs e)
    {
        if (RecordedGrid.SelectedItem is not IntrastatLine line)
        {
            return;
        }

        // Cleared before the recalculation runs so that pass treats the row as not manually
        // adjusted.
        line.StatisticalValueManuallyAdjusted = false;
        RecalculateRecordedValues(rebind: true);
        ConfigureStatisticalAdjustment();
        StatusText.Text = $"Row {line.LineNo} restored to the calculated statistical value.";
    }

    private void BeginEditRecordedLine(IntrastatLine line)
    {
        if (_session == null)
        {
            return;
        }

        // Recorded lines point back to their candidate by id, and editing happens on that
        // candidate.
        var index = _session.Candidates.FindIndex(x => x.Id == line.SourceCandidateId);
        if (index < 0)
        {
            ModernDialog.Show(this, "The original extracted invoice row for this entry could not be located.", "Edit recorded entry",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _session.CurrentCandidateIndex = index;
        ShowCurrentCandidate();
        StatusText.Text = $"Editing recorded row {line.LineNo}. Change any value and click ‘Update recorded item’.";
    }

    private void DeleteRecorded_Click(object sender, RoutedEventArgs e)
    {
        if (_session == null || RecordedGrid.SelectedItem is not IntrastatLine line)
        {
            ModernDialog.Show(this, "Select a recorded DataGrid row first.", "Delete recorded entry",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (ModernDialog.Show(this,
                $"Remove recorded row {line.LineNo}: {line.Description}?\n\nThe extracted PDF row will remain available so you can correct and record it again.",
                "Delete recorded entry", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // Removing the id from the pending list as well returns the candidate to the unreviewed
        // set, so review finds it again.
        _session.RecordedLines.RemoveAll(x => x.SourceCandidateId == line.SourceCandidateId);
        _session.PendingCandidateIds.RemoveAll(x => x == line.SourceCandidateId);
        var candidateIndex = _session.Candidates.FindIndex(x => x.Id == line.SourceCandidateId);
        if (candidateIndex >= 0)
        {
            _session.CurrentCandidateIndex = candidateIndex;
        }

        RebindRecorded(false);
        SyncHeaderFromUi();
        ShowCurrentCandidate();
        StatusText.Text = "Recorded row removed. Correct the invoice item and record it again when ready.";
    }

    private void CancelEdit_Click(object sender, RoutedEventArgs e)
    {
        if (_session == null)
        {
            return;
        }

        MoveToNextReviewItem();
        ShowCurrentCandidate();
        StatusText.Text = _session.CurrentCandidateIndex < _session.Candidates.Count
            ? "Returned to the next item needing review."
            : "No items need review.";
    }

    private int FindNextUnreviewedCandidateIndex(int startIndex)
    {
        if (_session == null)
        {
            return -1;
        }

        // The start is clamped to 0..Count. A start at Count, such as after the last row, finds
        // nothing and returns -1.
        for (var index = Math.Clamp(startIndex, 0, _session.Candidates.Count); index < _session.Candidates.Count; index++)
        {
            var id = _session.Candidates[index].Id;
            var alreadyRecorded = _session.RecordedLines.Any(x => x.SourceCandidateId == id);
            var skipped = _session.PendingCandidateIds.Contains(id);
            if (!alreadyRecorded && !skipped)
            {
                return index;
            }
        }

        return -1;
    }

    private void MoveToNextReviewItem(bool fromBeginning = false)
    {
        if (_session == null)
        {
            return;
        }

        var startIndex = fromBeginning ? 0 : _session.CurrentCandidateIndex + 1;
        var nextIndex = FindNextUnreviewedCandidateIndex(startIndex);
        // Count, one past the last row, marks that nothing needs review. Previous navigation and
        // the status text rely on this.
        _session.CurrentCandidateIndex = nextIndex >= 0 ? nextIndex : _session.Candidates.Count;
    }

    private int AutoApprovePreviouslyApprovedItems(string? exactDescription = null)
    {
        // No row is auto-recorded while transport treatment is still unresolved.
        if (_session == null || _session.Header.FreightMode == "Transport treatment needs review")
        {
            return 0;
        }

        // A supplier-specific memory is safest. If an older supplier file has no VAT/company
        // number, allow its product memory only when one product group has one approved CN8.
        var supplierKey = string.IsNullOrWhiteSpace(_session.Header.SupplierVatNumber) ? _session.Header.SupplierName : _session.Header.SupplierVatNumber;
        var hasSupplierKey = !string.IsNullOrWhiteSpace(supplierKey);
        // Negative row values count as zero in the total used for freight allocation.
        var invoiceTotal = _session.Candidates.Sum(x => Math.Max(0m, x.InvoiceValue));
        var applied = 0;

        foreach (var item in _session.Candidates)
        {
            // A blank exactDescription applies the memory to every row. Otherwise only rows whose
            // trimmed description matches, ignoring case, are considered.
            if (!string.IsNullOrWhiteSpace(exactDescription) &&
                !string.Equals(item.Description.Trim(), exactDescription.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Rows already recorded or skipped are left alone. So are rows without a two-letter
            // origin, a positive net mass or a non-negative value, which keeps them in manual
            // review.
            if (_session.RecordedLines.Any(x => x.SourceCandidateId == item.Id) ||
                _session.PendingCandidateIds.Contains(item.Id) ||
                item.CountryOfOrigin.Length != 2 ||
                item.NetMass <= 0m ||
                item.InvoiceValue < 0m)
            {
                continue;
            }

            // A confidence of 0 means no score and does not block the row. Scores from 1 to 74 do
            // block it.
            if (item.DetectionConfidence > 0 && item.DetectionConfidence < 75)
            {
                continue;
            }

            var approved = hasSupplierKey
                ? Cn.GetPreviouslyApproved(supplierKey!, item.Description)
                : Cn.GetUnambiguousPreviouslyApproved(item.Description);
            // Only an eight-digit numeric code is applied.
            if (approved == null || approved.Code.Length != 8 || !approved.Code.All(char.IsDigit))
            {
                continue;
            }

            item.SelectedCnCode = approved.Code;
            item.SuggestedCnCode = approved.Code;
            item.SuggestedCnDescription = approved.Description;
            item.SuggestedCnSource = approved.Source;
            item.SuggestionScore = 100;

            var breakdown = StatisticalValueService.CalculateBreakdown(_session.Header, _settings, item.InvoiceValue, invoiceTotal);
            // A zero-value row is recorded with zero freight and a zero statistical value.
            var inventoryOnly = item.InvoiceValue == 0m;
            var netMass = StatisticalValueService.RoundNetMassForNso(item.NetMass);
            var statisticalValue = inventoryOnly ? 0m : StatisticalValueService.RoundStatisticalValueForNso(breakdown.StatisticalValue, netMass);
            // Quantity is left empty unless it is positive.
            _session.RecordedLines.Add(new IntrastatLine
            {
                SourceCandidateId = item.Id,
                Description = item.Description,
                CnCode = approved.Code,
                CountryOfOrigin = item.CountryOfOrigin,
                InvoiceValue = inventoryOnly ? 0m : item.InvoiceValue,
                AllocatedFreight = inventoryOnly ? 0m : breakdown.AllocatedFreight,
                StatisticalValue = statisticalValue,
                NetMass = netMass,
                Quantity = item.Quantity > 0m ? item.Quantity : null
            });
            applied++;
        }

        if (applied > 0)
        {
            // Values are recalculated once after the loop instead of once per row.
            RecalculateRecordedValues(rebind: false);
        }

        return applied;
    }

    private static void RenumberCandidates(InvoiceSession session)
    {
        for (var index = 0; index < session.Candidates.Count; index++)
        {
            // SourceOrder is the 1-based position in the current list and is shown to the user as
            // the row number.
            session.Candidates[index].SourceOrder = index + 1;
        }
    }

    private async void InvoiceDetails_Click(object sender, RoutedEventArgs e)
    {
        if (_session == null)
        {
            ModernDialog.Show(this, "Upload an invoice first.", "Invoice setup",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Once invoice details are confirmed, this button only completes the declaration setup and
        // skips the details dialog.
        if (_invoiceDetailsConfirmed && !_declarationDetailsConfirmed)
        {
            if (await RunRequiredSetupAsync())
            {
                var setupAutoApplied = await PrepareProductReviewAsync();
                StatusText.Text = setupAutoApplied > 0
                    ? $"Setup confirmed • {setupAutoApplied} familiar products applied automatically."
                    : "Setup confirmed • product review is ready.";
            }

            return;
        }

        // Read before the dialog because the dialog receives the header and may change it.
        var previousNumberFormat = _session.Header.NumberFormatMode;

        var dialog = new InvoiceDetailsWindow(_session.Header, Suppliers, _session.PdfPath, _settings,
            _session.Candidates.Sum(x => x.InvoiceValue), requireConfirmation: !_invoiceDetailsConfirmed)
        { Owner = this };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var requestedFormat = dialog.RequestedNumberFormatMode;
        // The PDF is read again only when one of the two explicit formats is picked and differs
        // from before. If that does not succeed, nothing is confirmed.
        if ((requestedFormat == "Dot decimal (1,234.56)" || requestedFormat == "Comma decimal (1.234,56)") &&
            !string.Equals(previousNumberFormat, requestedFormat, StringComparison.Ordinal) &&
            !await ReReadForConfirmedNumberFormatAsync(requestedFormat))
        {
            return;
        }

        _invoiceDetailsConfirmed = true;
        // Cleared so product review is prepared again for the changed details.
        _reviewPrepared = false;
        SyncHeaderBridgeControls();
        RecalculateRecordedValues(rebind: true);
        UpdateWorkflowState();

        if (!_declarationDetailsConfirmed)
        {
            var confirmed = await RunRequiredSetupAsync();
            if (!confirmed)
            {
                StatusText.Text = "Invoice details confirmed • declaration details still need confirmation.";
                return;
            }
        }

        var autoApplied = await PrepareProductReviewAsync();
        StatusText.Text = autoApplied > 0
            ? $"Invoice setup confirmed • {autoApplied} familiar products applied automatically."
            : "Invoice setup confirmed.";
        UpdateWorkflowState();
    }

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
        // Freight fields are copied only for these two user-chosen modes. Any other mode leaves
        // the target's freight unchanged.
        if (source.FreightMode is "Freight entered manually" or "Freight already included in item prices")
        {
            target.FreightMode = source.FreightMode;
            target.FreightOrInsurance = source.FreightOrInsurance;
        }
    }

    private void ReaderSetup_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureRequiredSetup())
        {
            return;
        }

        OpenReaderSetup();
    }

    private async void OpenReaderSetup()
    {
        if (_session == null)
        {
            ModernDialog.Show(this, "Upload an invoice first.", "Reader setup",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var profile = _session.LayoutProfile;
        var path = _session.PdfPath;
        InvoiceLayoutProfile? detected = null;
        IReadOnlyDictionary<string, string> selectedSamples = new Dictionary<string, string>();
        IReadOnlyDictionary<string, string> detectedSamples = new Dictionary<string, string>();
        await ShowBusyAndRenderAsync("Preparing invoice field mapping…", "Reading example values and locating the detected invoice columns.");
        // If reading fails, the window opens with empty samples and no detected profile.
        try
        {
            (selectedSamples, detected, detectedSamples) = await Task.Run(() =>
            {
                var currentSamples = _layoutReader.GetFieldPreviewSamples(path, profile);
                var byHeader = _layoutReader.TryBuildProfileFromTableHeaders(path);
                IReadOnlyDictionary<string, string> headerSamples = new Dictionary<string, string>();
                if (byHeader != null)
                {
                    // The header-based profile takes the current number format so both sample sets
                    // parse numbers the same way.
                    byHeader.NumberFormatMode = profile.NumberFormatMode;
                    headerSamples = _layoutReader.GetFieldPreviewSamples(path, byHeader);
                }

                return (currentSamples, byHeader, headerSamples);
            });
        }
        catch
        {
        }
        finally
        {
            HideBusy();
        }

        var window = new ReaderSetupWindow(DescribeLayout(profile), profile, detected, selectedSamples, detectedSamples)
        { Owner = this };
        if (window.ShowDialog() != true)
        {
            return;
        }

        switch (window.Action)
        {
            case "Field":
                _calibrationRole = window.SelectedRole;
                UpdatePreviewCursor();
                CalibrationStatusText.Text = "Click the " + window.SelectedRole.ToLowerInvariant() + " cell in the FIRST real product row.";
                StatusText.Text = CalibrationStatusText.Text + " The mapping window will reopen automatically after your click.";
                break;
            case "Origin":
                ShowOriginSetup();
                if (string.IsNullOrWhiteSpace(_calibrationRole))
                {
                    // Posted at background priority so the setup window reopens after this handler
                    // returns instead of nesting. It is skipped while a field click is pending.
                    Dispatcher.BeginInvoke(new Action(OpenReaderSetup), System.Windows.Threading.DispatcherPriority.Background);
                }

                break;
            case "Reset":
                ResetLayout_Click(this, new System.Windows.RoutedEventArgs());
                // Reopens after the reset so the user sees the reset mapping.
                Dispatcher.BeginInvoke(new Action(OpenReaderSetup), System.Windows.Threading.DispatcherPriority.Background);
                break;
            case "Apply":
                ApplyLayout_Click(this, new System.Windows.RoutedEventArgs());
                break;
        }
    }
}
