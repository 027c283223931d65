using IntrastatInvoiceAssistant.Models;
using IntrastatInvoiceAssistant.Services;
using Microsoft.Win32;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace IntrastatInvoiceAssistant;

public partial class MainWindow : Window
{
    private void CommitOriginCountry(OriginCountryOption country, bool returnFocus = true)
    {
        // The flag is set so handlers watching the origin box ignore these programmatic changes.
        // The finally block clears it even if an update throws.
        _updatingOriginCountry = true;
        try
        {
            OriginText.Text = country.Code;
            OriginText.CaretIndex = OriginText.Text.Length;
            _originCountryBeforeEdit = country.Code;
            OriginCountryPopup.IsOpen = false;
            // The origin is written to the candidate only when a current index points inside the
            // list.
            if (_session != null && _session.CurrentCandidateIndex >= 0 && _session.CurrentCandidateIndex < _session.Candidates.Count)
                _session.Candidates[_session.CurrentCandidateIndex].CountryOfOrigin = country.Code;
            SyncHeaderFromUi();
            StatusText.Text = $"Origin set to {country.Name} ({country.Code}).";
        }
        finally
        {
            _updatingOriginCountry = false;
        }

        // Focus is returned after the flag is cleared, so any handlers raised by focus run
        // normally.
        if (returnFocus)
        {
            OriginText.Focus();
            OriginText.SelectAll();
        }
    }

    private void RestoreOriginCountryBeforeEdit(bool returnFocus = true)
    {
        // The same guard applies here so restoring the previous text is not treated as a user
        // edit.
        _updatingOriginCountry = true;
        try
        {
            OriginText.Text = _originCountryBeforeEdit;
            OriginCountryPopup.IsOpen = false;
        }
        finally
        {
            _updatingOriginCountry = false;
        }

        if (returnFocus)
        {
            OriginText.Focus();
            OriginText.SelectAll();
        }
    }

    private static OriginCountryOption? FindExactOriginCountry(string? text)
    {
        // Matches either the code or the name, trimmed and case-insensitive. Null input becomes an
        // empty string, and an unmatched value returns null.
        var value = (text ?? "").Trim();
        return OriginCountryOptions.FirstOrDefault(country =>
            country.Code.Equals(value, StringComparison.OrdinalIgnoreCase) ||
            country.Name.Equals(value, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Unknown or empty text normalizes to an empty string, never to the raw input.
    /// </summary>
    private static string NormalizeOriginCode(string? text)
        => FindExactOriginCountry(text)?.Code ?? "";

    private void RefreshLiveGroceryUnderstanding(InvoiceItemCandidate item, string description, bool recalculatePackWeight)
    {
        // The user's own product meaning, when present, drives the "understood as" text. Pack and
        // weight hints always come from the invoice description.
        var nameText = string.IsNullOrWhiteSpace(item.UserProductMeaning) ? description : item.UserProductMeaning;
        var interpretation = GroceryProductInterpreter.Interpret(nameText, item.Quantity, item.CountryOfOrigin);
        // Reuses the first result when both texts match case-insensitively, which avoids
        // interpreting twice.
        var descriptionInterpretation = string.Equals(nameText, description, StringComparison.OrdinalIgnoreCase)
            ? interpretation
            : GroceryProductInterpreter.Interpret(description, item.Quantity, item.CountryOfOrigin);

        item.InterpretedDescription = interpretation.UnderstoodAs;
        item.PackUnderstanding = descriptionInterpretation.PackSummary;
        item.WeightInferenceText = descriptionInterpretation.WeightExplanation;

        InterpretationText.Text = string.IsNullOrWhiteSpace(interpretation.UnderstoodAs)
            ? ""
            : "Understood as: " + interpretation.UnderstoodAs;

        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(descriptionInterpretation.PackSummary)) parts.Add("Pack: " + descriptionInterpretation.PackSummary);
        if (!string.IsNullOrWhiteSpace(descriptionInterpretation.WeightExplanation)) parts.Add(descriptionInterpretation.WeightExplanation);
        PackUnderstandingText.Text = string.Join("  •  ", parts);

        if (!recalculatePackWeight) return;

        var currentNet = ParseDecimal(NetMassText.Text);
        // Overwrites net mass only when it was pack-derived before or the box holds no positive
        // value. A mass the user typed is kept.
        if (descriptionInterpretation.EstimatedNetMassKg > 0 && (item.NetMassCalculatedFromPack || currentNet <= 0m))
        {
            item.NetMass = descriptionInterpretation.EstimatedNetMassKg;
            item.NetMassCalculatedFromPack = true;
            // Suppression stops the text change from feeding back into handlers while the box is
            // set from code.
            _suppressEvents = true;
            NetMassText.Text = descriptionInterpretation.EstimatedNetMassKg.ToString("0.###", CultureInfo.InvariantCulture);
            _suppressEvents = false;
        }
        else if (item.NetMassCalculatedFromPack && descriptionInterpretation.EstimatedNetMassKg <= 0)
        {
            item.NetMass = 0m;
            item.NetMassCalculatedFromPack = false;
            _suppressEvents = true;
            NetMassText.Text = "";
            _suppressEvents = false;
        }
    }

    private void SelectedCn_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressEvents) return;
        var digits = DigitsOnly(SelectedCnText.Text);
        // CN codes are limited to 8 digits. Non-digits are stripped, and the caret moves to the
        // end after the rewrite.
        if (digits.Length > 8) digits = digits[..8];
        if (SelectedCnText.Text != digits)
        {
            _suppressEvents = true;
            SelectedCnText.Text = digits;
            SelectedCnText.CaretIndex = digits.Length;
            _suppressEvents = false;
        }
    }

    private void HeaderField_Changed(object sender, TextChangedEventArgs e)
    {
        if (_suppressEvents) return;
        SyncHeaderFromUi();
        RefreshTotals();
    }

    private void UpdateFreightModeState()
    {
        var mode = FreightModeCombo.SelectedItem?.ToString() ?? "Transport treatment needs review";
        // Freight cannot be entered when it is already inside item prices.
        FreightText.IsEnabled = mode != "Freight already included in item prices";
        FreightDetectionText.Foreground = mode switch
        {
            "Transport treatment needs review" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xb4, 0x53, 0x09)),
            "Separate freight detected on invoice" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x16, 0x65, 0x34)),
            _ => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x4b, 0x55, 0x63))
        };
    }

    private void UpdateCurrentTransportBreakdown(bool overwriteStat)
    {
        // Returns when there is no session or the current index is past the last candidate.
        if (_session == null || _session.CurrentCandidateIndex >= _session.Candidates.Count) return;
        PullHeaderFromUi();
        var productValue = ParseDecimal(InvoiceValueText.Text);
        var goodsValue = GetTotalGoodsValueIncludingCurrent();
        var breakdown = StatisticalValueService.CalculateBreakdown(_session.Header, _settings, productValue, goodsValue);
        _suppressEvents = true;
        try
        {
            AllocatedFreightText.Text = breakdown.AllocatedFreight.ToString("0.00", CultureInfo.InvariantCulture);
            if (overwriteStat)
            {
                // Net mass is rounded first because the statistical value rounding takes the
                // rounded mass as input.
                var currentMass = StatisticalValueService.RoundNetMassForNso(ParseDecimal(NetMassText.Text));
                var currentStat = StatisticalValueService.RoundStatisticalValueForNso(breakdown.StatisticalValue, currentMass);
                StatValueText.Text = currentStat.ToString("0", CultureInfo.InvariantCulture);
            }
        }
        finally { _suppressEvents = false; }
    }

    private void RecalculateRecordedValues(bool refreshUi = true)
    {
        if (_session == null) return;
        PullHeaderFromUi();
        var goodsValue = GetTotalGoodsValueIncludingCurrent();
        var productValues = _session.RecordedLines.Select(x => x.InvoiceValue).ToList();
        var breakdowns = StatisticalValueService.CalculateBatch(_session.Header, _settings, productValues, goodsValue);
        // Stops at the shorter of the two lists, so a breakdown list of a different length cannot
        // index past either one.
        for (var i = 0; i < _session.RecordedLines.Count && i < breakdowns.Count; i++)
        {
            _session.RecordedLines[i].AllocatedFreight = breakdowns[i].AllocatedFreight;
            // Mass is rounded and written back before the statistical value is computed from it,
            // matching the order used for the current line.
            _session.RecordedLines[i].NetMass = StatisticalValueService.RoundNetMassForNso(_session.RecordedLines[i].NetMass);
            _session.RecordedLines[i].StatisticalValue = StatisticalValueService.RoundStatisticalValueForNso(breakdowns[i].StatisticalValue, _session.RecordedLines[i].NetMass);
        }
        if (refreshUi)
        {
            RebindRecorded();
            SyncHeaderFromUi();
        }
    }

    private decimal GetTotalGoodsValueIncludingCurrent()
    {
        if (_session == null) return 0m;
        var total = 0m;
        for (var i = 0; i < _session.Candidates.Count; i++)
        {
            var candidate = _session.Candidates[i];
            if (_session.SkippedCandidateIds.Contains(candidate.Id)) continue;
            // The current candidate's value comes from the text box, not the model, so totals
            // reflect edits not yet committed. Skipped candidates never count.
            total += i == _session.CurrentCandidateIndex ? ParseDecimal(InvoiceValueText.Text) : candidate.InvoiceValue;
        }
        // Fallback order: the candidate sum if positive, then the read invoice total (less
        // separate freight, floored at 0), then the sum of recorded lines. A zero at each step
        // drops to the next.
        if (total > 0m) return total;
        if (_session.Header.DetectedInvoiceTotal > 0m)
        {
            var expectedGoods = _session.Header.DetectedInvoiceTotal;
            if (_session.Header.FreightMode == "Separate freight detected on invoice" && _session.Header.FreightOrInsurance > 0m)
                expectedGoods = Math.Max(0m, expectedGoods - _session.Header.FreightOrInsurance);
            if (expectedGoods > 0m) return expectedGoods;
        }
        return _session.RecordedLines.Sum(x => x.InvoiceValue);
    }

    private void RebindRecorded(bool showLastPage = false)
    {
        _recorded.Clear();
        if (_session != null)
        {
            var sourceOrderByCandidateId = _session.Candidates.ToDictionary(x => x.Id, x => x.SourceOrder);
            foreach (var line in _session.RecordedLines)
            {
                // A recorded line takes its line number from its source candidate's order whenever
                // that order is positive.
                if (sourceOrderByCandidateId.TryGetValue(line.SourceCandidateId, out var sourceOrder) && sourceOrder > 0)
                    line.LineNo = sourceOrder;
            }
            // Lines without a positive number sort last, and ties are ordered by description.
            _session.RecordedLines = _session.RecordedLines
                .OrderBy(x => x.LineNo <= 0 ? int.MaxValue : x.LineNo)
                .ThenBy(x => x.Description)
                .ToList();

            foreach (var line in _session.RecordedLines)
                _recorded.Add(line);
        }

        RenderReadyHighlights();

        // Pages hold 9 lines. For example, 10 lines give 2 pages, and an empty list still counts
        // as 1 page so the index clamps to 0.
        var pageCount = Math.Max(1, (int)Math.Ceiling(_recorded.Count / 9.0));
        // The last page is chosen before clamping so the clamp still bounds it.
        if (showLastPage)
            _recordedPageIndex = pageCount - 1;
        _recordedPageIndex = Math.Clamp(_recordedPageIndex, 0, pageCount - 1);
        RefreshRecordedPage();
        RefreshTotals();
    }

    private void SetRecordedPageText(string text)
    {
        if (FindName("RecordedPageText") is System.Windows.Controls.TextBlock label)
            label.Text = text;
    }

    private void RefreshRecordedPage()
    {
        _recordedPage.Clear();
        var pageCount = Math.Max(1, (int)Math.Ceiling(_recorded.Count / 9.0));
        _recordedPageIndex = Math.Clamp(_recordedPageIndex, 0, pageCount - 1);
        foreach (var line in _recorded.Skip(_recordedPageIndex * 9).Take(9))
            _recordedPage.Add(line);

        SetRecordedPageText($"Page {_recordedPageIndex + 1} / {pageCount}");
        // Selecting the last row on the page keeps the most recent entry in view.
        RecordedGrid.SelectedItem = _recordedPage.LastOrDefault();
    }

    private void RecordedPrevPage_Click(object sender, RoutedEventArgs e)
    {
        if (_recordedPageIndex <= 0) return;
        _recordedPageIndex--;
        RefreshRecordedPage();
    }

    private void RecordedNextPage_Click(object sender, RoutedEventArgs e)
    {
        var pageCount = Math.Max(1, (int)Math.Ceiling(_recorded.Count / 9.0));
        if (_recordedPageIndex >= pageCount - 1) return;
        _recordedPageIndex++;
        RefreshRecordedPage();
    }

    private void RefreshTotals()
    {
        var ready = _session?.RecordedLines ?? [];
        // Distinct counts a candidate deferred more than once only one time.
        var pendingLaterCount = _session?.PendingCandidateIds.Distinct().Count() ?? 0;
        var remainingCount = _session?.Candidates.Count ?? 0;
        // Floored at 0 so overlapping ready and pending counts never show a negative review count.
        var remaining = _session == null ? 0 : Math.Max(0, remainingCount - ready.Count - pendingLaterCount);
        GridCountText.Text = pendingLaterCount > 0 ? $"{ready.Count} ready • {pendingLaterCount} later" : $"{ready.Count} ready";

        InvoiceTotalText.Text = $"Ready value: {ready.Sum(x => x.ExportInvoiceValue):N0}";
        // The freight total is rounded half away from zero to whole units for display only.
        var freightTotal = decimal.Round(ready.Sum(x => x.AllocatedFreight), 0, MidpointRounding.AwayFromZero);
        FreightTotalText.Text = $"Freight: {freightTotal:N0}";
        StatTotalText.Text = $"Stat: {ready.Sum(x => x.StatisticalValue):N0}";
        // Without a session, gross weight comes straight from the text box.
        var grossMass = StatisticalValueService.RoundNetMassForNso(_session?.Header.GrossWeight ?? ParseDecimal(GrossWeightText.Text));
        MassTotalText.Text = $"Net/Gross: {ready.Sum(x => x.NetMass):N0} / {grossMass:N0} kg";
        if (_session == null)
        {
            ReadyText.Text = "Upload an invoice to begin";
            InvoiceCheckText.Text = "Invoice reading check will appear here.";
            InvoiceCheckText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x47, 0x55, 0x69));
            UpdateActionButtonStates();
            return;
        }

        // The header is pulled before the checks so freight mode and freight amount reflect the
        // current inputs.
        PullHeaderFromUi();
        var candidateValue = _session.Candidates.Sum(x => Math.Max(0m, x.InvoiceValue));
        // Confidence of 80 or more counts as clear. Values above 0 and below 80 count as needing a
        // check, and 0 counts as neither.
        var highConfidenceCount = _session.Candidates.Count(x => x.DetectionConfidence >= 80);
        var weakCount = _session.Candidates.Count(x => x.DetectionConfidence > 0 && x.DetectionConfidence < 80);
        var readingSummary = weakCount == 0
            ? $"{remainingCount} products detected"
            : $"{remainingCount} products detected • {highConfidenceCount} clear • {weakCount} check";
        var invoiceTotal = _session.Header.DetectedInvoiceTotal;
        if (invoiceTotal > 0m)
        {
            var separateFreight = _session.Header.FreightMode == "Separate freight detected on invoice"
                && _session.Header.FreightOrInsurance > 0m;
            var expectedGoodsTotal = separateFreight
                ? Math.Max(0m, invoiceTotal - _session.Header.FreightOrInsurance)
                : invoiceTotal;

            var acceptedTargets = new List<decimal> { invoiceTotal };
            if (separateFreight)
                acceptedTargets.Add(expectedGoodsTotal);

            // Picks whichever accepted total lies closest to the summed product values. With a
            // total of 1,200.00 and 200.00 separate freight, products of 1,000.00 compare against
            // 1,000.00, while products of 1,199.00 compare against 1,200.00.
            var comparisonTarget = acceptedTargets.OrderBy(x => Math.Abs(candidateValue - x)).First();
            // The tolerance is 0.1% of the target, but never below 0.05. A target of 12,000 allows
            // a difference of 12, while a target of 20 allows only 0.05, so small invoices still
            // absorb cent rounding.
            var tolerance = Math.Max(0.05m, comparisonTarget * 0.001m);
            var delta = Math.Abs(candidateValue - comparisonTarget);

            if (delta <= tolerance)
            {
                // Only when separate freight exists and the goods-after-freight figure was the
                // closer target does the message explain the subtraction.
                if (separateFreight && comparisonTarget == expectedGoodsTotal)
                    InvoiceCheckText.Text = $"✓ {readingSummary} • product value {candidateValue:N2} matches goods after transport ({invoiceTotal:N2} − {_session.Header.FreightOrInsurance:N2}).";
                else
                    InvoiceCheckText.Text = $"✓ {readingSummary} • values match invoice goods total {candidateValue:N2}.";

                InvoiceCheckText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x04, 0x78, 0x57));
            }
            else
            {
                InvoiceCheckText.Text = !separateFreight
                    ? $"⚠ {readingSummary} • product value {candidateValue:N2}; invoice total {invoiceTotal:N2}. Difference {delta:N2}. Check missed/extra rows."
                    : $"⚠ {readingSummary} • product value {candidateValue:N2}; expected about {expectedGoodsTotal:N2}. Difference {delta:N2}. Check missed/extra rows.";
                InvoiceCheckText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xb4, 0x53, 0x09));
            }
        }
        else
        {
            InvoiceCheckText.Text = $"ℹ {readingSummary} • product value {candidateValue:N2}. Invoice total was not read confidently, so verify the count/value before export.";
            InvoiceCheckText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x47, 0x55, 0x69));
        }

        ProgressText.Text = $"{remainingCount} read • {ready.Count} ready • {remaining} review" + (pendingLaterCount > 0 ? $" • {pendingLaterCount} later" : "");
        var errors = _xml.GetValidationErrors(_session, _settings, includeAcceptedIntrastat: false);

        if (errors.Count == 0)
        {
            ReadyText.Text = remaining <= 0 && pendingLaterCount <= 0 ? "✓ Ready for export" : $"{ready.Count} ready to export • {remaining} review left";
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

        ReadyText.Foreground = errors.Count == 0 ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x04, 0x78, 0x57)) : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x64, 0x74, 0x8b));
        UpdateWorkflowState();
        UpdateActionButtonStates();
    }

    private void PullHeaderFromUi()
    {
        if (_session == null) return;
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
        // Negative freight and gross weight are clamped to 0.
        h.FreightOrInsurance = Math.Max(0m, ParseDecimal(FreightText.Text));
        h.FreightMode = FreightModeCombo.SelectedItem?.ToString() ?? "Transport treatment needs review";
        h.GrossWeight = Math.Max(0m, ParseDecimal(GrossWeightText.Text));
    }

    private void SyncHeaderFromUi()
    {
        // Skipped during programmatic updates so half-set fields are not copied into the header.
        if (_session == null || _suppressEvents) return;
        PullHeaderFromUi();
    }

    private bool EnsureFinalExportReady(string exportName)
    {
        if (_session == null)
        {
            ModernDialog.Show(this, "Upload and review an invoice first.", $"Generate {exportName}", icon: MessageBoxImage.Information);
            return false;
        }

        if (!EnsureRequiredSetup()) return false;
        // The header is synced and values are recalculated before validating, so validation sees
        // the figures that will be exported.
        SyncHeaderFromUi();
        RecalculateRecordedValues();

        var errors = _xml.GetValidationErrors(_session, _settings, includeAcceptedIntrastat: false);
        if (errors.Count > 0)
        {
            ModernDialog.Show(this, string.Join(Environment.NewLine, errors), "Not ready for export", icon: MessageBoxImage.Warning);
            return false;
        }

        return true;
    }
}
