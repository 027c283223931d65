using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using ClosedXML.Excel;
using IntrastatInvoiceAssistant.Models;
using IntrastatInvoiceAssistant.Services;

namespace IntrastatInvoiceAssistant;

public partial class MainWindow
{
    private void ClearCurrentItem()
    {
        // The popup may still be null if this runs before the window's controls exist.
        if (CnSearchPopup is not null) CnSearchPopup.IsOpen = false;
        // Events are suppressed so clearing the boxes does not start CN searches or
        // recalculations. The finally restores handling even if a setter throws.
        _suppressEvents = true;
        try
        {
            DescriptionText.Text = "";
            OriginText.Text = "";
            SelectedCnText.Text = "";
            CnSearchText.Text = "";
            QuantityText.Text = "";
            InvoiceValueText.Text = "";
            AllocatedFreightText.Text = "";
            StatValueText.Text = "";
            NetMassText.Text = "";
            SuggestionCodeText.Text = "—";
            SuggestionSourceText.Text = "Exact user approvals, then catalogue suggestions";
            SuggestionSourceText.Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139));
            SuggestionDescriptionText.Text = "No current item";
            InterpretationText.Text = "";
            PackUnderstandingText.Text = "";
            CurrentItemText.Text = "Current item";
            CurrentItemSourceText.Text = "No invoice item selected";
            ItemCounterText.Text = "0 / 0";
            UseSuggestionButton.IsEnabled = false;
            RecordItemButton.Content = "Approve";
            CancelEditButton.Visibility = Visibility.Collapsed;
            _cnResults.Clear();
        }
        finally { _suppressEvents = false; }
        // Runs after suppression is lifted so the button states reflect the cleared fields.
        UpdateActionButtonStates();
    }

    private void WeightCalculator_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null || _session.CurrentCandidateIndex < 0 || _session.CurrentCandidateIndex >= _session.Candidates.Count)
        {
            ModernDialog.Show(this, "Select an invoice item first.", "Weight calculator",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var item = _session.Candidates[_session.CurrentCandidateIndex];
        _suppressEvents = true;
        try
        {
            // Factor A is prefilled from the item quantity with up to three decimals in invariant
            // culture. A quantity of 0 leaves it blank.
            WeightFactorAText.Text = item.Quantity > 0
                ? item.Quantity.ToString("0.###", CultureInfo.InvariantCulture) : "";
            WeightFactorBText.Text = "";
            WeightCalculationResultText.Text = "Result: — kg";
            UseWeightCalculationButton.IsEnabled = false;
            _weightCalculationResult = 0;
        }
        finally { _suppressEvents = false; }

        WeightCalculatorPopup.IsOpen = true;
        // Focus is deferred to Input priority so the popup has opened before factor B is focused
        // and selected.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            WeightFactorBText.Focus();
            WeightFactorBText.SelectAll();
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void WeightCalculatorInput_Changed(object sender, TextChangedEventArgs e)
    {
        if (_suppressEvents) return;
        var a = ParseDecimal(WeightFactorAText.Text);
        var b = ParseDecimal(WeightFactorBText.Text);
        _weightCalculationResult = a > 0 && b > 0 ? a * b : 0;
        // Both factors must be positive. For example, quantity 12 × 0.25 kg gives 3 kg, while a
        // blank or zero factor leaves the result at 0 and Use disabled.
        WeightCalculationResultText.Text = _weightCalculationResult > 0
            ? $"Result: {_weightCalculationResult:0.###} kg"
            : "Result: — kg";
        UseWeightCalculationButton.IsEnabled = _weightCalculationResult > 0;
    }

    private void ApplyWeightCalculator_Click(object sender, RoutedEventArgs e)
    {
        if (_weightCalculationResult <= 0) return;
        // Written in invariant format (for example "3.5"), the same format used to prefill factor
        // A.
        NetMassText.Text = _weightCalculationResult.ToString("0.###", CultureInfo.InvariantCulture);
        WeightCalculatorPopup.IsOpen = false;
        SyncHeaderFromUi();
        RefreshTotals();
        StatusText.Text = $"Net weight set to {_weightCalculationResult:0.###} kg from the multiply calculator.";
    }

    private void CloseWeightCalculator_Click(object sender, RoutedEventArgs e)
    {
        WeightCalculatorPopup.IsOpen = false;
    }

    private void CnSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressEvents) return;
        if (string.IsNullOrWhiteSpace(CnSearchText.Text))
        {
            // clearQuery is false because the box is already blank. Clearing it again would only
            // raise another change.
            CloseCnSearchResults(clearQuery: false);
            return;
        }
        var query = CnSearchText.Text.Trim();
        var digits = DigitsOnly(query);
        // A query counts as a typed code only if it holds digits and the separators space, hyphen
        // or dot, with exactly 8 digits. For example, "1234 56-78" becomes 12345678. The catalogue
        // search is still queued afterwards.
        if (query.All(c => char.IsDigit(c) || char.IsWhiteSpace(c) || c == '-' || c == '.') && digits.Length == 8)
        {
            // Only the displayed selection changes here. The item's SelectedCnCode is not touched,
            // and RecordItem_Click reads this text box.
            SelectedCnText.Text = digits;
            SuggestionCodeText.Text = digits;
            SuggestionDescriptionText.Text = Cn.HasUserCatalog
                ? "Manual CN/HS code • it must exist in the imported catalogue"
                : "Manual CN/HS code • approving this product will teach the exact name";
            SuggestionSourceText.Text = "Manual user choice";
            SuggestionSourceText.Foreground = new SolidColorBrush(Color.FromRgb(194, 65, 12));
        }
        QueueCnSearch();
    }

    private void CnSearch_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // The search needs the required setup, and that check takes priority over reopening
        // results.
        if (!EnsureRequiredSetup()) return;
        if (string.IsNullOrWhiteSpace(CnSearchText.Text))
        {
            CnSearchPopup.IsOpen = false;
            return;
        }
        QueueCnSearch();
    }

    private void QueueCnSearch()
    {
        var query = CnSearchText.Text.Trim();
        // The version is bumped even for an empty query, so results still in flight for the
        // previous text are discarded.
        var version = ++_cnSearchVersion;
        if (string.IsNullOrWhiteSpace(query))
        {
            CnSearchPopup.IsOpen = false;
            _cnResults.Clear();
            return;
        }

        _cnResults.Clear();
        CnResultsList.Visibility = Visibility.Collapsed;
        CnSearchStatePanel.Visibility = Visibility.Visible;
        CnSearchStateText.Text = "Searching…";
        CnSearchStateHintText.Text = $"Finding CN matches for “{query}”";
        // The tray opens only while the search box holds keyboard focus, so a search queued
        // without focus stays hidden.
        CnSearchPopup.IsOpen = CnSearchText.IsKeyboardFocusWithin;

        // Any newer keystroke supersedes the previous query in the UI; the
        // cancellation token also stops background work for queries that were
        // already dequeued.
        var previous = Interlocked.Exchange(ref _cnSearchCancellation, new CancellationTokenSource());
        previous?.Cancel();
        _ = RefreshCnSearchAsync(query, version, _cnSearchCancellation!.Token);
    }

    private async Task RefreshCnSearchAsync(string query, int version, CancellationToken cancellationToken)
    {
        decimal quantity = 0;
        var origin = "";
        // Quantity and origin are read here on the UI thread, before any await, because the
        // session can move to another item while the search waits.
        if (_session is not null && _session.CurrentCandidateIndex >= 0 && _session.CurrentCandidateIndex < _session.Candidates.Count)
        {
            var item = _session.Candidates[_session.CurrentCandidateIndex];
            quantity = item.Quantity;
            origin = item.CountryOfOrigin;
        }

        // The catalogue is read into a local once, so the background search uses this instance
        // even if Cn is reassigned meanwhile.
        var cn = Cn;
        try
        {
            // Waiting is cancellable, so a query superseded while queued never runs. A cancelled
            // wait returns before the try below, so the gate is released only after it was
            // actually acquired.
            await _cnSearchGate.WaitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        List<CnSearchResult> matches;
        try
        {
            // Re-checked after the gate is acquired, because queued queries can go stale while
            // waiting. The finally below still releases the gate on this early return.
            if (version != _cnSearchVersion || !string.Equals(query, CnSearchText.Text.Trim(), StringComparison.Ordinal))
                return;

            // Grocery interpretation and search both walk the complete reference
            // catalogue; keep that work off the UI thread. A failure in the
            // specialised hint service must not invalidate the CN catalogue.
            matches = await Task.Run<List<CnSearchResult>>(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                var interpretation = GroceryProductInterpreter.Interpret(query, quantity, origin);
                return cn.Search(query, 12, interpretation, cancellationToken);
            }, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch
        {
            // Any non-cancellation failure becomes an empty list, so the tray shows the "no match"
            // state instead of leaving "Searching…" up.
            matches = new List<CnSearchResult>();
        }
        finally
        {
            _cnSearchGate.Release();
        }

        // This runs again after the await because a newer keystroke or CloseCnSearchResults may
        // have bumped the version during the search. Only the newest query may fill the shared
        // result list.
        if (version != _cnSearchVersion || !string.Equals(query, CnSearchText.Text.Trim(), StringComparison.Ordinal))
            return;

        _cnResults.Clear();
        foreach (var match in matches)
            _cnResults.Add(match);
        CnResultsList.SelectedItem = null;

        var hasMatches = _cnResults.Count > 0;
        CnResultsList.Visibility = hasMatches ? Visibility.Visible : Visibility.Collapsed;
        CnSearchStatePanel.Visibility = hasMatches ? Visibility.Collapsed : Visibility.Visible;
        if (!hasMatches)
        {
            CnSearchStateText.Text = query.Length < 2 ? "Keep typing" : "No matching CN code yet";
            CnSearchStateHintText.Text =
                query.Length < 2
                    ? "Enter at least two letters for catalogue matches."
                    : "Continue typing or try another product word.";
        }
        CnSearchPopup.IsOpen = CnSearchText.IsKeyboardFocusWithin;
    }

    private void CloseCnSearchResults(bool clearQuery = true)
    {
        // Invalidate any in-flight catalogue inspection as well, then clear the
        // self-contained panel state so old rows or placeholders cannot leak
        // into the next transparent search tray.
        Interlocked.Exchange(ref _cnSearchCancellation, null)?.Cancel();
        _cnSearchVersion++;
        CnSearchPopup.IsOpen = false;
        _cnResults.Clear();
        CnResultsList.Visibility = Visibility.Collapsed;
        CnSearchStatePanel.Visibility = Visibility.Collapsed;
        if (!clearQuery || string.IsNullOrEmpty(CnSearchText.Text)) return;
        // Clearing the box would otherwise raise TextChanged and queue a new search.
        _suppressEvents = true;
        CnSearchText.Clear();
        _suppressEvents = false;
    }

    private void RefreshCnSearch()
    {
        if (string.IsNullOrWhiteSpace(CnSearchText.Text))
        {
            CnSearchPopup.IsOpen = false;
            _cnResults.Clear();
            return;
        }
        QueueCnSearch();
    }

    private void UseSuggestion_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null || _session.CurrentCandidateIndex >= _session.Candidates.Count) return;
        var item = _session.Candidates[_session.CurrentCandidateIndex];
        if (string.IsNullOrWhiteSpace(item.SuggestedCnCode)) return;

        SelectedCnText.Text = item.SuggestedCnCode;
        item.SelectedCnCode = item.SuggestedCnCode;
        SyncHeaderFromUi();
        StatusText.Text = $"CN {item.SuggestedCnCode} selected. Click Approve to confirm it.";
    }

    private void MoreButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.ContextMenu is not null)
        {
            // Setting PlacementTarget anchors the menu to the button when it is opened by a normal
            // click.
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.IsOpen = true;
        }
    }


    private void CnResults_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Choosing a catalogue row is itself the confirmation. Do not depend on
        // keeping PopupItem focus for Enter; re-entrant selection events are ignored.
        if (_suppressEvents || _navigatingCnResults || CnResultsList.SelectedItem is not CnSearchResult result)
            return;
        CommitCnSearchResult(result);
    }

    private void CommitCnSearchResult(CnSearchResult result)
    {
        SelectedCnText.Text = result.Code;
        if (_session is not null && _session.CurrentCandidateIndex < _session.Candidates.Count)
        {
            var item = _session.Candidates[_session.CurrentCandidateIndex];
            item.SelectedCnCode = result.Code;
            // The chosen row also replaces the stored suggestion, so the suggestion panel and
            // later Use Suggestion show this code.
            item.SuggestedCnCode = result.Code;
            item.SuggestedCnDescription = result.Description;
            item.SuggestedCnSource = result.Source;
            item.SuggestionScore = result.Score;
            SuggestionCodeText.Text = result.Code;
            SuggestionDescriptionText.Text = result.Description;
            SuggestionSourceText.Text = result.Source;
            SuggestionSourceText.Foreground = CnSourceBrush(result.Source);

            // The typed search text must be read before CloseCnSearchResults below clears it.
            var typedDescription = CnSearchText.Text.Trim();
            var currentDescription = string.IsNullOrWhiteSpace(DescriptionText.Text) ? item.Description : DescriptionText.Text.Trim();
            // Text containing a letter that differs from the description, ignoring case, is kept
            // as the user's meaning of the product. A pure code query such as "12345678" never
            // overwrites it.
            if (typedDescription.Any(char.IsLetter) && !string.Equals(typedDescription, currentDescription, StringComparison.OrdinalIgnoreCase))
            {
                item.UserProductMeaning = typedDescription;
                var interpretation = GroceryProductInterpreter.Interpret(typedDescription, item.Quantity, item.CountryOfOrigin);
                if (!string.IsNullOrWhiteSpace(interpretation.UnderstoodAs))
                {
                    item.InterpretedDescription = interpretation.UnderstoodAs;
                    InterpretationText.Text = "Understood as: " + interpretation.UnderstoodAs;
                }
            }
        }

        CloseCnSearchResults();
        SyncHeaderFromUi();
        StatusText.Text = $"CN {result.Code} selected. Click Approve to confirm it.";
    }

    private void RememberCurrentCn(string code)
    {
        if (_session is null || _session.CurrentCandidateIndex >= _session.Candidates.Count) return;
        var item = _session.Candidates[_session.CurrentCandidateIndex];
        // VAT number is the supplier key when present, otherwise the supplier name. It is read
        // from the UI boxes, which RecordItem_Click has just pulled into the header.
        var supplierKey = string.IsNullOrWhiteSpace(VatNumberText.Text) ? SupplierText.Text : VatNumberText.Text;
        item.SelectedCnCode = code;
        var interpretation = GroceryProductInterpreter.Interpret(string.IsNullOrWhiteSpace(item.UserProductMeaning) ? item.Description : item.UserProductMeaning, item.Quantity, item.CountryOfOrigin);
        // The mapping is keyed by the invoice description. The user's meaning only feeds the
        // interpretation.
        Cn.Remember(supplierKey, item.Description, code, interpretation);
        UpdateCnSourceStatus();
        if (!string.IsNullOrWhiteSpace(interpretation.UnderstoodAs))
            item.InterpretedDescription = interpretation.UnderstoodAs;
    }

    private void RecordItem_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureRequiredSetup()) return;
        if (_session is null || _session.CurrentCandidateIndex >= _session.Candidates.Count) return;
        // The header is pulled from the UI first so the transport check and the supplier key below
        // see the current edits.
        PullHeaderFromUi();
        // This compares against an exact string. Any other FreightMode value passes.
        if (_session.Header.FreightMode == "Transport treatment needs review")
        {
            ModernDialog.Show(this, "Transport treatment still needs confirmation. Open Invoice Setup and confirm the transport treatment, then the app can calculate statistical values automatically.", "Transport", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var cnCode = DigitsOnly(SelectedCnText.Text);
        if (cnCode.Length != 8)
        {
            ModernDialog.Show(this, "Choose an 8-digit CN code first. Search by code or product in the CN box on this page.", "CN code", MessageBoxButton.OK, MessageBoxImage.Information);
            CnSearchText.Focus();
            CnSearchText.SelectAll();
            return;
        }

        // Real IEC catalogues contain only genuine CN rows. A manual 8-digit
        // entry is allowed solely when no catalogue is installed; otherwise an
        // arbitrary code cannot enter Intrastat or the learning memory.
        if (!Cn.ContainsCode(cnCode))
        {
            ModernDialog.Show(
                this,
                $"CN {cnCode} is not present in your imported catalogue. Search and select a catalogue result, or remove the catalogue if you intentionally want to approve a manually entered 8-digit code.",
                "CN not available", MessageBoxButton.OK, MessageBoxImage.Information);
            CnSearchText.Text = cnCode;
            CnSearchText.Focus();
            CnSearchText.SelectAll();
            return;
        }
        // Origin is upper-cased before the length test, so "de " is stored as "DE".
        var origin = OriginText.Text.Trim().ToUpperInvariant();
        if (origin.Length != 2)
        {
            ModernDialog.Show(this, "Enter the 2-letter origin country.", "Origin", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var item = _session.Candidates[_session.CurrentCandidateIndex];
        var netMass = ParseDecimal(NetMassText.Text);
        if (netMass <= 0)
        {
            var details = string.IsNullOrWhiteSpace(item.WeightInferenceText)
                ? "Check the invoice reading for this item."
                : item.WeightInferenceText;
            ModernDialog.Show(this, "Net weight is missing.\n\n" + details, "Net weight", MessageBoxButton.OK, MessageBoxImage.Information);
            NetMassText.Focus();
            NetMassText.SelectAll();
            return;
        }

        _session.PendingCandidateIds.RemoveAll(x => x == item.Id);
        item.Description = DescriptionText.Text;
        item.Quantity = Math.Max(0, ParseDecimal(QuantityText.Text));
        item.CountryOfOrigin = origin;
        item.InvoiceValue = Math.Max(0, ParseDecimal(InvoiceValueText.Text));
        item.NetMass = netMass;
        item.SelectedCnCode = cnCode;

        var supplierKey = string.IsNullOrWhiteSpace(_session.Header.SupplierVatNumber) ? _session.Header.SupplierName : _session.Header.SupplierVatNumber;
        var supplierSpecificOnly = false;
        var existingExactCn = Cn.GetExactLockedMapping(supplierKey, item.Description);
        // Only a locked mapping for this supplier and exact description that differs from the new
        // code asks for a remap. On No, the saved code is put back into both item and UI, and
        // nothing is recorded.
        if (existingExactCn is not null && !string.Equals(existingExactCn.Code, cnCode, StringComparison.Ordinal))
        {
            var answer = ModernDialog.Show(
                this,
                $"This product is saved as CN {existingExactCn.Code} because you previously approved it.\n\n" +
                $"Remap it to {cnCode}?\n\n" +
                "Only your explicit Yes can change a confirmed CN mapping.",
                "Remap confirmed CN?",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (answer != MessageBoxResult.Yes)
            {
                item.SelectedCnCode = existingExactCn.Code;
                SelectedCnText.Text = existingExactCn.Code;
                StatusText.Text = "Saved CN " + existingExactCn.Code + " kept unchanged.";
                return;
            }
            var interpretation = GroceryProductInterpreter.Interpret(string.IsNullOrWhiteSpace(item.UserProductMeaning) ? item.Description : item.UserProductMeaning, item.Quantity, item.CountryOfOrigin);
            Cn.Remap(supplierKey, item.Description, cnCode, interpretation);
        }
        else if (existingExactCn is null)
        {
            var conflicts = Cn.GetConflictingExactNameMappings(item.Description, cnCode);
            if (conflicts.Count > 0)
            {
                var existingCns = string.Join(", ", conflicts.Select(x => x.Code).Distinct(StringComparer.Ordinal).OrderBy(x => x));
                if (string.IsNullOrWhiteSpace(supplierKey))
                {
                    var generalAnswer = ModernDialog.Show(
                        this,
                        $"This exact product name is already saved with CN {existingCns}.\n\n" +
                        $"Approve CN {cnCode} for this invoice only without saving another mapping?\n\n" +
                        "The app will not guess between multiple CN codes later.",
                        "Product name has another CN",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);
                    if (generalAnswer != MessageBoxResult.Yes) return;
                    // Without a supplier key, the approval is recorded for this invoice but
                    // RememberCurrentCn is skipped. This avoids a second supplier-less mapping for
                    // the same name.
                    supplierSpecificOnly = true;
                }
                else
                {
                    var supplierAnswer = ModernDialog.Show(
                        this,
                        $"This exact product name is already saved with CN {existingCns} for another supplier.\n\n" +
                        $"Save CN {cnCode} specifically for this supplier?\n\n" +
                        "Future invoices will use the supplier-specific approval and will never choose silently between codes.",
                        "Save supplier-specific CN?",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);
                    if (supplierAnswer != MessageBoxResult.Yes) return;
                }
            }
        }

        // Freight is allocated against the goods total including this item, so the breakdown
        // depends on the other lines' values.
        var totalGoodsValueIncludingCurrent = GetTotalGoodsValueIncludingCurrent();
        var breakdown = StatisticalValueService.CalculateBreakdown(_session.Header, _settings, item.InvoiceValue, totalGoodsValueIncludingCurrent);
        // A positive value typed by the user wins. Zero or blank falls back to the computed
        // breakdown.
        var statisticalValue = ParseDecimal(StatValueText.Text);
        if (statisticalValue <= 0) statisticalValue = breakdown.StatisticalValue;

        var existingLine = _session.RecordedLines.FirstOrDefault(x => x.SourceCandidateId == item.Id);
        var wasUpdate = existingLine is not null;
        if (existingLine is null)
        {
            existingLine = new IntrastatLine { SourceCandidateId = item.Id };
            _session.RecordedLines.Add(existingLine);
        }

        existingLine.Description = item.Description;
        existingLine.CnCode = cnCode;
        existingLine.CountryOfOrigin = origin;
        existingLine.InvoiceValue = item.InvoiceValue;
        existingLine.AllocatedFreight = breakdown.AllocatedFreight;
        // Net mass is rounded first because the statistical value rounding takes the rounded mass
        // as input.
        existingLine.NetMass = StatisticalValueService.RoundNetMassForNso(item.NetMass);
        existingLine.StatisticalValue = StatisticalValueService.RoundStatisticalValueForNso(statisticalValue, existingLine.NetMass);
        // A zero quantity is stored as null, so no quantity is recorded.
        existingLine.Quantity = item.Quantity > 0 ? item.Quantity : null;

        if (!supplierSpecificOnly)
            RememberCurrentCn(cnCode);
        var automaticallyApproved = AutoApprovePreviouslyApprovedItems(item.Description);
        // Manual overrides intentionally remain protected while still taking
        // part in supplier totals.
        if (automaticallyApproved == 0)
            RecalculateRecordedValues(recalculateManualOverrides: false);
        RebindRecorded(selectNewest: true);
        StatusText.Text = automaticallyApproved > 0
            ? $"Item approved • {automaticallyApproved} exact approved duplicate row(s) moved to Ready automatically."
            : wasUpdate ? "Approved item updated." : "Item approved.";
        MoveToNextReviewItem(false);
        SyncHeaderFromUi();
        ShowCurrentCandidate();
    }

    private void DoLaterItem_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureRequiredSetup()) return;
        if (_session is null || _session.CurrentCandidateIndex >= _session.Candidates.Count) return;
        var item = _session.Candidates[_session.CurrentCandidateIndex];

        // Only an exact zero value offers the skip rule. "Review later" falls through to the
        // pending list below.
        if (item.InvoiceValue == 0)
        {
            var choice = ModernDialog.ShowChoice(
                this,
                "This row has a zero invoice value:\n\n" + item.Description + "\n\n" +
                "You can remember it for this supplier. The rule will apply only while the row value is €0; if it later has a positive value, the app will stop and show it for review.",
                "Zero-value row", MessageBoxImage.Question, "Always skip at €0", "Review later", "Cancel");
            if (choice == MessageBoxResult.Cancel) return;
            if (choice == MessageBoxResult.Yes)
            {
                IgnoredLines.Remember(_session.Header, item, alwaysIgnore: true);
                RemoveCurrentCandidateAfterIgnore();
                StatusText.Text = "Zero-value skip rule saved. A future positive-value occurrence will never be hidden.";
                return;
            }
        }
        else if (IgnoredLines.HasZeroValueRule(_session.Header, item))
        {
            var protect = ModernDialog.ShowChoice(
                this,
                $"This row is normally skipped only when its value is €0, but this invoice shows {item.InvoiceValue:N2}:\n\n{item.Description}\n\n" +
                "It has not been ignored automatically.",
                "Previously zero-only row now has value",
                MessageBoxImage.Warning, "Review later", "Keep for approval", "Cancel");
            if (protect != MessageBoxResult.Yes) return;
        }

        // A deferred item loses its recorded line, so it cannot stay in Ready while pending.
        _session.RecordedLines.RemoveAll(x => x.SourceCandidateId == item.Id);
        // The pending list is kept free of duplicates.
        if (!_session.PendingCandidateIds.Contains(item.Id)) _session.PendingCandidateIds.Add(item.Id);
        SyncHeaderFromUi();
        RebindRecorded(false);
        MoveToNextReviewItem(false);
        ShowCurrentCandidate();
        RefreshTotals();
        StatusText.Text = "Saved ‘" + item.Description + "’ for later. Review continues forward; use Skipped or Ctrl+L whenever you want to return.";
    }

    private void RemoveCurrentCandidateAfterIgnore()
    {
        if (_session is null || _session.CurrentCandidateIndex >= _session.Candidates.Count) return;
        var item = _session.Candidates[_session.CurrentCandidateIndex];
        _session.RecordedLines.RemoveAll(x => x.SourceCandidateId == item.Id);
        _session.PendingCandidateIds.RemoveAll(x => x == item.Id);
        _session.Candidates.RemoveAt(_session.CurrentCandidateIndex);
        // After removal the index may equal Count. Only a larger index is pulled back.
        if (_session.CurrentCandidateIndex > _session.Candidates.Count)
            _session.CurrentCandidateIndex = _session.Candidates.Count;
        ShowCurrentCandidate();
        // Removing a line changes the goods totals, so recorded values are recalculated including
        // manual overrides.
        RecalculateRecordedValues(recalculateManualOverrides: true);
        RebindRecorded(selectNewest: false);
        SyncHeaderFromUi();
        RefreshTotals();
    }

    private void IgnoreItem_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureRequiredSetup()) return;
        if (_session is null || _session.CurrentCandidateIndex >= _session.Candidates.Count) return;

        var item = _session.Candidates[_session.CurrentCandidateIndex];
        // Any value, quantity, mass or two-letter origin makes the block look like a product, so
        // ignoring needs an explicit Yes. No opens Fix Marker.
        if (item.InvoiceValue > 0 || item.Quantity > 0 || item.NetMass > 0 || item.CountryOfOrigin.Length == 2)
        {
            var mixedBlock = ModernDialog.Show(
                this,
                "This detected block contains product-like data:\n\n" + item.Description + "\n\n" +
                "If the reader mixed unrelated text with a real product, choose No and draw around the correct product with Fix Marker.\n\n" +
                "Yes = ignore and learn this whole block anyway\nNo = Fix Marker\nCancel = do nothing",
                "Possible mixed product reading",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Warning);
            if (mixedBlock == MessageBoxResult.No)
            {
                BeginMarkerFix();
                return;
            }
            if (mixedBlock != MessageBoxResult.Yes) return;
        }
        else
        {
            var answer = ModernDialog.Show(
                this,
                "Ignore this as a non-product line?\n\n" + item.Description + "\n\nThe reader will remember this pattern for this supplier and avoid stopping here on future invoices.",
                "Ignore non-product line", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (answer != MessageBoxResult.Yes) return;
        }

        // Unlike the zero-value rule, this rule is saved without the alwaysIgnore flag.
        IgnoredLines.Remember(_session.Header, item, false);
        _session.RecordedLines.RemoveAll(x => x.SourceCandidateId == item.Id);
        _session.PendingCandidateIds.RemoveAll(x => x == item.Id);
        _session.Candidates.RemoveAt(_session.CurrentCandidateIndex);
        if (_session.CurrentCandidateIndex > _session.Candidates.Count)
            _session.CurrentCandidateIndex = _session.Candidates.Count;

        ShowCurrentCandidate();
        RecalculateRecordedValues(recalculateManualOverrides: true);
        RebindRecorded(selectNewest: false);
        SyncHeaderFromUi();
        RefreshTotals();
        StatusText.Text = "Ignored and learned as a non-product line. Remove learned rules from More → Learned ignore rules or Settings.";
    }
}
