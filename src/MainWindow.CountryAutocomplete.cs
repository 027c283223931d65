/*
 * Keeps the current invoice item's model fields in step with its edit boxes. It drives a
 * type-ahead picker for the origin country and recomputes freight allocation and statistical
 * values for the line being edited and for recorded lines. Every item edit goes through
 * CurrentItemField_Changed. A new description re-runs the grocery interpreter and the CN
 * suggestion, and RefreshLiveGroceryUnderstanding may rewrite the net-mass box. The origin picker
 * works in a fixed order: focus records the value to return to, typing refills
 * _originCountryResults, keys move or commit the highlight, and losing focus validates. The
 * _suppressEvents and _updatingOriginCountry flags stop programmatic text writes from re-entering
 * these handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using IntrastatInvoiceAssistant.Models;

namespace IntrastatInvoiceAssistant;

public partial class MainWindow
{
    /// <summary>
    /// Builds the status sentence for a layout profile. Column names are listed in a fixed order,
    /// so a profile with description and quantity set gives "Columns set: item name, quantity.". An
    /// enabled profile with no column flags gives "No columns set yet.".
    /// </summary>
    private static string DescribeLayout(InvoiceLayoutProfile profile)
    {
        // A profile that is not enabled still lists its columns when HasDescription is set.
        if (!profile.IsEnabled && !profile.HasDescription)
        {
            return "Automatic layout detection is active.";
        }

        var columns = new List<string>();
        if (profile.HasDescription) columns.Add("item name");
        if (profile.HasOrigin) columns.Add("origin");
        if (profile.HasQuantity) columns.Add("quantity");
        if (profile.HasNetMass) columns.Add("net weight");
        if (profile.HasUnitPrice) columns.Add("unit price");
        if (profile.HasLineValue) columns.Add("line total");

        return columns.Count != 0
            ? "Columns set: " + string.Join(", ", columns) + "."
            : "No columns set yet.";
    }

    /// <summary>
    /// Shared TextChanged handler for the item boxes; sender decides which model field is written.
    /// Item fields change only when CurrentCandidateIndex points inside Candidates.
    /// SyncHeaderFromUi still runs without a current item, unless events are suppressed.
    /// </summary>
    private void CurrentItemField_Changed(object sender, TextChangedEventArgs e)
    {
        // Code sets this flag around its own box writes, such as the net-mass update in
        // RefreshLiveGroceryUnderstanding, so those writes are not treated as user edits.
        if (_suppressEvents) return;

        if (_session != null && _session.CurrentCandidateIndex >= 0 && _session.CurrentCandidateIndex < _session.Candidates.Count)
        {
            var item = _session.Candidates[_session.CurrentCandidateIndex];
            if (sender == DescriptionText)
            {
                var description = DescriptionText.Text.Trim();
                item.Description = description;
                // Clearing the user meaning makes RefreshLiveGroceryUnderstanding interpret the
                // newly typed text instead of an older override.
                item.UserProductMeaning = "";

                // Captured before the suggestion fields are overwritten, so the selected CN can
                // later be compared with what was automatically proposed.
                var oldAutomaticCode = item.SuggestedCnCode;
                RefreshLiveGroceryUnderstanding(item, description, recalculatePackWeight: true);

                // The VAT number is the preferred supplier key; the supplier name is used only
                // when the VAT box is blank or whitespace.
                var supplier = string.IsNullOrWhiteSpace(VatNumberText.Text) ? SupplierText.Text : VatNumberText.Text;
                var live = IntrastatInvoiceAssistant.Services.GroceryProductInterpreter.Interpret(description, item.Quantity, item.CountryOfOrigin);
                var suggestion = Cn.Suggest(supplier, description, live);
                if (suggestion != null)
                {
                    item.SuggestedCnCode = suggestion.Code;
                    item.SuggestedCnDescription = suggestion.Description;
                    item.SuggestedCnSource = suggestion.Source;
                    item.SuggestionScore = suggestion.Score;

                    SuggestionCodeText.Text = suggestion.Code;
                    SuggestionDescriptionText.Text = suggestion.Description;
                    SuggestionSourceText.Text = suggestion.Source;
                    SuggestionSourceText.Foreground = CnSourceBrush(suggestion.Source);

                    // Keep the editable CN change-safe: if the reviewer had not changed the old
                    // suggestion, update the selected CN when the description changes.
                    if (string.IsNullOrWhiteSpace(SelectedCnText.Text) || SelectedCnText.Text == oldAutomaticCode)
                    {
                        SelectedCnText.Text = suggestion.Code;
                    }
                }
                else
                {
                    item.SuggestedCnCode = "";
                    item.SuggestedCnDescription = "";
                    item.SuggestedCnSource = "";
                    item.SuggestionScore = 0;
                    // The item's suggestion fields are blanked so a code proposed for the old
                    // description is not kept with the new one.
                    SuggestionCodeText.Text = "No suggestion";
                    SuggestionSourceText.Text = "No exact user-approved name • manual approval required";
                    SuggestionSourceText.Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139));
                    SuggestionDescriptionText.Text = "Search for the correct CN";
                    // An unchanged earlier suggestion does not belong to the new description.
                    if (SelectedCnText.Text == oldAutomaticCode)
                    {
                        SelectedCnText.Text = "";
                    }
                }
            }
            else if (sender == QuantityText)
            {
                // Negative quantities are clamped to zero; the quantity feeds the interpreter, so
                // the pack weight is re-estimated next.
                item.Quantity = Math.Max(0, ParseDecimal(QuantityText.Text));
                RefreshLiveGroceryUnderstanding(item, DescriptionText.Text.Trim(), recalculatePackWeight: true);
            }
            else if (sender == NetMassText)
            {
                item.NetMass = Math.Max(0, ParseDecimal(NetMassText.Text));
                // Marks the net mass as typed by the user. RefreshLiveGroceryUnderstanding then
                // keeps a positive typed value instead of replacing it with a pack estimate.
                item.NetMassCalculatedFromPack = false;
            }
            else if (sender == OriginText)
            {
                // Stored trimmed and upper-cased, so " ee " becomes "EE".
                item.CountryOfOrigin = OriginText.Text.Trim().ToUpperInvariant();
            }
        }

        SyncHeaderFromUi();
    }

    // ------------------ Origin country autocomplete/country-code mapper ------------------
    //
    // Simple one-case behaviour:
    // - typing EE/Ee/ee/eE → country results + visible Estonia is auto-highlighted
    // - Down / Up arrow → highlight moves to another country
    // - Enter → confirm EE and close the list
    // - typing Esto... → country search
    // - invalid text → restore the previous confirmed value

    private void OriginText_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // The normalized current value is kept as the value that Escape and invalid text return
        // to.
        _originCountryBeforeEdit = NormalizeOriginCode(OriginText.Text);
        // With showAllForCode, a box that already holds an exact code shows the full list rather
        // than one match, so the user can browse around the current country.
        RefreshOriginCountryResults(showAllForCode: true);
        OriginCountryPopup.IsOpen = _originCountryResults.Count > 0;
        // Compared by Code with case-sensitive equality, which relies on the normalized snapshot.
        // This replaces the first-row highlight set by the refresh, and clears the selection when
        // nothing matches.
        var current = OriginCountryOptions.FirstOrDefault(country => country.Code == _originCountryBeforeEdit);
        OriginCountryResultsList.SelectedItem = current;
        if (current != null)
        {
            OriginCountryResultsList.ScrollIntoView(current);
        }
        // Selecting the text lets the first keystroke replace the whole value.
        OriginText.SelectAll();
    }

    private void OriginText_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Forwarded first so the item's CountryOfOrigin follows the text even when the list
        // refresh below is skipped.
        CurrentItemField_Changed(sender, e);
        // The list is not refilled when the box lacks keyboard focus, so text set from code
        // elsewhere does not pop the list open.
        if (_suppressEvents || _updatingOriginCountry || !OriginText.IsKeyboardFocusWithin) return;

        RefreshOriginCountryResults(false);
        OriginCountryPopup.IsOpen = _originCountryResults.Count > 0;
    }

    /// <summary>
    /// An empty query, or an exact code when showAllForCode is set, yields every option in source
    /// order. Otherwise an option matches on a code prefix or a name substring. Results are ranked
    /// with the exact code first, then names starting with the query, then alphabetically by name.
    /// With "ee", the EE option ranks first and any name merely containing "ee" follows.
    /// </summary>
    private void RefreshOriginCountryResults(bool showAllForCode)
    {
        var query = OriginText.Text.Trim();
        IEnumerable<OriginCountryOption> matches;
        if (string.IsNullOrWhiteSpace(query) ||
            (showAllForCode && OriginCountryOptions.Any(country => country.Code.Equals(query, StringComparison.OrdinalIgnoreCase))))
        {
            matches = OriginCountryOptions;
        }
        else
        {
            matches = OriginCountryOptions
                .Where(country =>
                    country.Code.StartsWith(query, StringComparison.OrdinalIgnoreCase) ||
                    country.Name.Contains(query, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(country => country.Code.Equals(query, StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(country => country.Name.StartsWith(query, StringComparison.OrdinalIgnoreCase))
                .ThenBy(country => country.Name, StringComparer.OrdinalIgnoreCase);
        }

        // The same collection is cleared and refilled, then reassigned as ItemsSource.
        _originCountryResults.Clear();
        foreach (var country in matches)
        {
            _originCountryResults.Add(country);
        }
        OriginCountryResultsList.ItemsSource = _originCountryResults;
        // The first result is pre-highlighted so Enter can pick it; -1 when there are no results.
        OriginCountryResultsList.SelectedIndex = _originCountryResults.Count > 0 ? 0 : -1;
    }

    private void OriginText_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Down || e.Key == Key.Up)
        {
            // With no results, the arrow keys are left unhandled and keep the TextBox's own
            // behaviour.
            if (_originCountryResults.Count == 0) return;
            OriginCountryPopup.IsOpen = true;
            var selected = OriginCountryResultsList.SelectedIndex;
            // Down stops at the last row, while Up wraps. With 5 results, Down from index 4 stays
            // at 4, Up from 0 goes to 4, and Down from no selection goes to 0.
            OriginCountryResultsList.SelectedIndex = e.Key == Key.Down
                ? Math.Min(_originCountryResults.Count - 1, selected < 0 ? 0 : selected + 1)
                : selected <= 0 ? _originCountryResults.Count - 1 : selected - 1;
            OriginCountryResultsList.ScrollIntoView(OriginCountryResultsList.SelectedItem);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter)
        {
            // A text that FindExactOriginCountry resolves wins over the highlighted row. Only when
            // that returns null is the highlight used, and with neither, validation restores the
            // earlier value.
            var exact = FindExactOriginCountry(OriginText.Text) ?? OriginCountryResultsList.SelectedItem as OriginCountryOption;
            if (exact != null)
            {
                CommitOriginCountry(exact);
            }
            else
            {
                ValidateAndCloseOriginCountry();
            }
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape)
        {
            RestoreOriginCountryBeforeEdit();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Handled in the preview phase so the row is committed before the ListBox processes the click.
    /// The walk goes up the visual tree from the clicked element to its ListBoxItem. Clicks that
    /// reach no ListBoxItem, such as on a scrollbar, pass through.
    /// </summary>
    private void OriginCountryResultsList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        DependencyObject? source = e.OriginalSource as DependencyObject;
        while (source != null && source is not ListBoxItem)
        {
            source = VisualTreeHelper.GetParent(source);
        }
        if (source is ListBoxItem item && item.DataContext is OriginCountryOption country)
        {
            CommitOriginCountry(country);
            e.Handled = true;
        }
    }

    private void OriginText_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Deferred at Input priority so focus has settled first. If focus has come back inside
        // OriginText by then, validation is skipped.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!OriginText.IsKeyboardFocusWithin)
            {
                ValidateAndCloseOriginCountry();
            }
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void ValidateAndCloseOriginCountry()
    {
        // Returns while _updatingOriginCountry is set, so a commit already in progress is not
        // validated again.
        if (_updatingOriginCountry) return;

        var exact = FindExactOriginCountry(OriginText.Text);
        if (exact != null)
        {
            CommitOriginCountry(exact, returnFocus: false);
            return;
        }

        var typed = OriginText.Text.Trim();
        // Any text that does not resolve to a country, such as a partial name like "Esto", is
        // reverted. Blank text also reverts, but without a status message.
        RestoreOriginCountryBeforeEdit(returnFocus: false);
        if (!string.IsNullOrWhiteSpace(typed))
        {
            StatusText.Text = $"‘{typed}’ is not a complete country. Choose a country from the Origin list.";
        }
    }

    /// <summary>
    /// A user-supplied product meaning only drives the "Understood as" text. The pack summary,
    /// weight explanation and net-mass estimate always come from the raw description. When both
    /// texts are equal ignoring case, the interpreter runs once.
    /// </summary>
    private void RefreshLiveGroceryUnderstanding(InvoiceItemCandidate item, string description, bool recalculatePackWeight)
    {
        var effective = string.IsNullOrWhiteSpace(item.UserProductMeaning) ? description : item.UserProductMeaning;
        var interpretation = IntrastatInvoiceAssistant.Services.GroceryProductInterpreter.Interpret(effective, item.Quantity, item.CountryOfOrigin);
        var originalInterpretation = string.Equals(effective, description, StringComparison.OrdinalIgnoreCase)
            ? interpretation
            : IntrastatInvoiceAssistant.Services.GroceryProductInterpreter.Interpret(description, item.Quantity, item.CountryOfOrigin);

        item.InterpretedDescription = interpretation.UnderstoodAs;
        item.PackUnderstanding = originalInterpretation.PackSummary;
        item.WeightInferenceText = originalInterpretation.WeightExplanation;

        InterpretationText.Text = string.IsNullOrWhiteSpace(interpretation.UnderstoodAs)
            ? ""
            : "Understood as: " + interpretation.UnderstoodAs;
        var packDetails = new List<string>();
        if (!string.IsNullOrWhiteSpace(originalInterpretation.PackSummary))
        {
            packDetails.Add("Pack: " + originalInterpretation.PackSummary);
        }
        if (!string.IsNullOrWhiteSpace(originalInterpretation.WeightExplanation))
        {
            packDetails.Add(originalInterpretation.WeightExplanation);
        }
        PackUnderstandingText.Text = string.Join("  •  ", packDetails);

        // With recalculatePackWeight false, only the displayed understanding changes.
        if (!recalculatePackWeight) return;

        // A positive estimate replaces the net mass when the current value came from a pack or the
        // box holds zero or less. If the estimate is 0, a pack-derived value is cleared. A
        // positive typed value is left alone.
        var typedNetMass = ParseDecimal(NetMassText.Text);
        if (originalInterpretation.EstimatedNetMassKg > 0 &&
            (item.NetMassCalculatedFromPack || typedNetMass <= 0))
        {
            item.NetMass = originalInterpretation.EstimatedNetMassKg;
            item.NetMassCalculatedFromPack = true;
            // Suppression keeps this write from reaching CurrentItemField_Changed, which would
            // mark the estimate as user-typed. The format gives at most three decimals, so 0.12345
            // shows as "0.123".
            _suppressEvents = true;
            NetMassText.Text = originalInterpretation.EstimatedNetMassKg.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            _suppressEvents = false;
        }
        else if (item.NetMassCalculatedFromPack && originalInterpretation.EstimatedNetMassKg <= 0)
        {
            item.NetMass = 0;
            item.NetMassCalculatedFromPack = false;
            _suppressEvents = true;
            NetMassText.Text = "";
            _suppressEvents = false;
        }
    }

    private void UpdateFreightModeState()
    {
        // A missing selection is treated as the review mode; the freight box is disabled only when
        // freight is already included in item prices.
        var mode = FreightModeCombo.SelectedItem?.ToString() ?? "Transport treatment needs review";
        FreightText.IsEnabled = mode != "Freight already included in item prices";

        FreightDetectionText.Foreground = mode switch
        {
            "Transport treatment needs review" => new SolidColorBrush(Color.FromRgb(180, 83, 9)),
            "Separate freight detected on invoice" => new SolidColorBrush(Color.FromRgb(22, 101, 52)),
            _ => new SolidColorBrush(Color.FromRgb(75, 85, 99))
        };
    }

    /// <summary>
    /// Shows the freight allocated to the current line. When overwriteStat is set, it also writes
    /// the NSO-rounded statistical value as a whole number. Header values are pulled from the UI
    /// first so the calculation sees unsaved edits.
    /// </summary>
    private void UpdateCurrentTransportBreakdown(bool overwriteStat)
    {
        if (_session == null || _session.CurrentCandidateIndex >= _session.Candidates.Count) return;
        PullHeaderFromUi();

        var itemValue = ParseDecimal(InvoiceValueText.Text);
        var totalGoods = GetTotalGoodsValueIncludingCurrent();
        var breakdown = IntrastatInvoiceAssistant.Services.StatisticalValueService.CalculateBreakdown(_session.Header, _settings, itemValue, totalGoods);

        // The finally block clears the flag even if a conversion or calculation throws, so later
        // edits are not silently ignored.
        _suppressEvents = true;
        try
        {
            AllocatedFreightText.Text = breakdown.AllocatedFreight.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            if (overwriteStat)
            {
                var netMass = IntrastatInvoiceAssistant.Services.StatisticalValueService.RoundNetMassForNso(ParseDecimal(NetMassText.Text));
                var statValue = IntrastatInvoiceAssistant.Services.StatisticalValueService.RoundStatisticalValueForNso(breakdown.StatisticalValue, netMass);
                StatValueText.Text = statValue.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
            }
        }
        finally
        {
            _suppressEvents = false;
        }
    }

    /// <summary>
    /// Recomputes freight and statistical values for all recorded lines in one balanced batch.
    /// Lines marked as manually adjusted keep their statistical value but still get the automatic
    /// one stored alongside.
    /// </summary>
    private void RecalculateRecordedValues(bool rebind = true)
    {
        if (_session == null) return;
        PullHeaderFromUi();

        var totalGoods = GetTotalGoodsValueIncludingCurrent();
        var itemValues = _session.RecordedLines.Select(x => x.InvoiceValue).ToList();
        var netMasses = _session.RecordedLines.Select(x => x.NetMass).ToList();
        var breakdowns = IntrastatInvoiceAssistant.Services.StatisticalValueService.CalculateBalancedBatch(_session.Header, _settings, itemValues, netMasses, totalGoods);
        // Bounded by both counts, so a shorter batch result does not index past its end.
        for (var i = 0; i < _session.RecordedLines.Count && i < breakdowns.Count; i++)
        {
            _session.RecordedLines[i].AllocatedFreight = breakdowns[i].AllocatedFreight;
            _session.RecordedLines[i].NetMass = IntrastatInvoiceAssistant.Services.StatisticalValueService.RoundNetMassForNso(_session.RecordedLines[i].NetMass);
            _session.RecordedLines[i].AutomaticStatisticalValue = breakdowns[i].StatisticalValue;
            if (!_session.RecordedLines[i].StatisticalValueManuallyAdjusted)
            {
                _session.RecordedLines[i].StatisticalValue = breakdowns[i].StatisticalValue;
            }
        }

        // The total cap is the ceiling of goods plus freight, plus a non-negative rounding
        // allowance. For 998.4 and an allowance of 2, the cap is 999 + 2 = 1001.
        var invoiceLevelBasis = Math.Ceiling(breakdowns.Sum(x => x.InvoiceValue + x.AllocatedFreight))
            + Math.Max(0, _settings.MaxStatisticalRoundingDifference);
        var difference = _session.RecordedLines.Sum(x => x.StatisticalValue) - invoiceLevelBasis;
        if (difference > 0)
        {
            // Any excess is removed from manually adjusted lines, last line first. A line never
            // drops below its invoice value rounded half away from zero. With a cap of 1001 and a
            // sum of 1005, the last such line at 310 with invoice 300.4 drops by 4 to 306.
            foreach (var line in _session.RecordedLines.Where(x => x.StatisticalValueManuallyAdjusted).Reverse())
            {
                if (difference <= 0) break;
                var goodsFloor = Math.Max(0, Math.Round(line.InvoiceValue, 0, MidpointRounding.AwayFromZero));
                var reduction = Math.Min(difference, Math.Max(0, line.StatisticalValue - goodsFloor));
                line.StatisticalValue -= reduction;
                // If the reduced value equals the line's rounded net mass and is still above its
                // floor, one more unit is removed.
                if (line.StatisticalValue == IntrastatInvoiceAssistant.Services.StatisticalValueService.RoundNetMassForNso(line.NetMass) && line.StatisticalValue > goodsFloor)
                {
                    line.StatisticalValue -= 1;
                }
                difference = _session.RecordedLines.Sum(x => x.StatisticalValue) - invoiceLevelBasis;
            }
        }
        // Callers pass false to defer rebinding and header sync to a later step.
        if (rebind)
        {
            RebindRecorded();
            SyncHeaderFromUi();
        }
    }

    /// <summary>
    /// Sums the invoice values of non-skipped candidates, taking the current one from its box so
    /// unsaved edits count. If that is zero or less, it falls back to the detected invoice total,
    /// less separately detected freight. A total of 1200 with freight 50 gives 1150. If that is
    /// also zero or less, it falls back to the recorded lines' sum.
    /// </summary>
    private decimal GetTotalGoodsValueIncludingCurrent()
    {
        if (_session == null) return 0;

        decimal total = 0;
        for (var i = 0; i < _session.Candidates.Count; i++)
        {
            var candidate = _session.Candidates[i];
            if (_session.SkippedCandidateIds.Contains(candidate.Id)) continue;

            total += i == _session.CurrentCandidateIndex
                ? ParseDecimal(InvoiceValueText.Text)
                : candidate.InvoiceValue;
        }

        if (total > 0)
        {
            return total;
        }

        if (_session.Header.DetectedInvoiceTotal > 0)
        {
            var fallback = _session.Header.DetectedInvoiceTotal;
            if (_session.Header.FreightMode == "Separate freight detected on invoice" && _session.Header.FreightOrInsurance > 0)
            {
                fallback = Math.Max(0, fallback - _session.Header.FreightOrInsurance);
            }
            if (fallback > 0)
            {
                return fallback;
            }
        }

        return _session.RecordedLines.Sum(x => x.InvoiceValue);
    }

    /// <summary>
    /// Display text joins code and name, for example "EE — Estonia". Lookups elsewhere match by
    /// Code alone.
    /// </summary>
    private sealed record OriginCountryOption(string Code, string Name)
    {
        public string DisplayText => $"{Code} — {Name}";
    }
}
