/*
 * Handles review of one invoice candidate at a time: resetting the item panel, searching the CN
 * catalogue in the background, applying a chosen catalogue row, remembering an approved code, and
 * deferring or dropping a row. The methods share `_session`, whose `Candidates` list and
 * `CurrentCandidateIndex` identify the current item, so each method checks the index against
 * `Candidates.Count` before reading it. Searches are serialised through `_cnSearchGate` and
 * discarded when `_cnSearchVersion` or the search text has moved on. After the candidate list
 * changes, the methods refresh the header, recorded lines, current item and totals so the screen
 * stays consistent with the session.
 */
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
    /// <summary>
    /// Resets every current-item field to its empty state and clears the result list.
    /// `_suppressEvents` is raised first so the selection handler ignores the events these resets
    /// fire.
    /// </summary>
    private void ClearCurrentItem()
    {
        if (CnSearchPopup is not null) CnSearchPopup.IsOpen = false;
        // The finally clears the flag even if a reset throws; otherwise later selection events
        // would be ignored.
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
        // Runs after the flag is cleared, so button states reflect the emptied panel.
        UpdateActionButtonStates();
    }

    /// <summary>
    /// `version` is the search generation the caller started. A result is shown only if it is still
    /// the latest generation and the search box still holds `query`.
    /// </summary>
    private async Task RefreshCnSearchAsync(string query, int version, CancellationToken cancellationToken)
    {
        // The current candidate's quantity and origin feed the interpreter. With no valid current
        // candidate they stay 0 and empty.
        decimal quantity = 0;
        var origin = "";
        if (_session is not null && _session.CurrentCandidateIndex >= 0 && _session.CurrentCandidateIndex < _session.Candidates.Count)
        {
            var item = _session.Candidates[_session.CurrentCandidateIndex];
            quantity = item.Quantity;
            origin = item.CountryOfOrigin;
        }

        // Captured on the UI thread so the background work uses this catalogue instance.
        var cn = Cn;
        try
        {
            // If cancelled while waiting, the gate was never acquired, so returning here must not
            // release it.
            await _cnSearchGate.WaitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        List<CnSearchResult> matches;
        try
        {
            // A stale request returns inside the try, so the finally still releases the gate.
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
            // Any other failure falls back to an empty list, which shows the "no match" state
            // instead of throwing.
            matches = new List<CnSearchResult>();
        }
        finally
        {
            _cnSearchGate.Release();
        }

        // Checked again after the await, because the user may have typed more while the search
        // ran.
        if (version != _cnSearchVersion || !string.Equals(query, CnSearchText.Text.Trim(), StringComparison.Ordinal))
            return;

        _cnResults.Clear();
        foreach (var match in matches)
            _cnResults.Add(match);
        // Clearing the selection fires SelectionChanged with no item, which the handler ignores,
        // so refilled rows are not committed by accident.
        CnResultsList.SelectedItem = null;

        var hasMatches = _cnResults.Count > 0;
        CnResultsList.Visibility = hasMatches ? Visibility.Visible : Visibility.Collapsed;
        CnSearchStatePanel.Visibility = hasMatches ? Visibility.Collapsed : Visibility.Visible;
        if (!hasMatches)
        {
            // For example, a query of "a" (length 1) gives "Keep typing", while "ab" with no
            // results gives "No matching CN code yet".
            CnSearchStateText.Text = query.Length < 2 ? "Keep typing" : "No matching CN code yet";
            CnSearchStateHintText.Text =
                query.Length < 2
                    ? "Enter at least two letters for catalogue matches."
                    : "Continue typing or try another product word.";
        }
        // The popup stays closed if focus left the search box during the search.
        CnSearchPopup.IsOpen = CnSearchText.IsKeyboardFocusWithin;
    }

    private void MoreButton_Click(object sender, RoutedEventArgs e)
    {
        // The menu is anchored to the clicked button before it opens, so it appears next to that
        // button.
        if (sender is Button button && button.ContextMenu is not null)
        {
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

    /// <summary>
    /// Writes the chosen code into both the selected and suggested fields of the current candidate,
    /// so the suggestion panel then shows this catalogue row.
    /// </summary>
    private void CommitCnSearchResult(CnSearchResult result)
    {
        SelectedCnText.Text = result.Code;
        if (_session is not null && _session.CurrentCandidateIndex < _session.Candidates.Count)
        {
            var item = _session.Candidates[_session.CurrentCandidateIndex];
            item.SelectedCnCode = result.Code;
            item.SuggestedCnCode = result.Code;
            item.SuggestedCnDescription = result.Description;
            item.SuggestedCnSource = result.Source;
            item.SuggestionScore = result.Score;
            SuggestionCodeText.Text = result.Code;
            SuggestionDescriptionText.Text = result.Description;
            SuggestionSourceText.Text = result.Source;
            SuggestionSourceText.Foreground = CnSourceBrush(result.Source);

            // Search text that contains a letter and differs, ignoring case, from the current
            // description is kept as the user's meaning. For example, typing "milk" for a row
            // described "PRD 12X1L" stores "milk".
            var typedDescription = CnSearchText.Text.Trim();
            var currentDescription = string.IsNullOrWhiteSpace(DescriptionText.Text) ? item.Description : DescriptionText.Text.Trim();
            if (typedDescription.Any(char.IsLetter) && !string.Equals(typedDescription, currentDescription, StringComparison.OrdinalIgnoreCase))
            {
                item.UserProductMeaning = typedDescription;
                var interpretation = GroceryProductInterpreter.Interpret(typedDescription, item.Quantity, item.CountryOfOrigin);
                // An earlier interpretation is overwritten only when the interpreter produced
                // text.
                if (!string.IsNullOrWhiteSpace(interpretation.UnderstoodAs))
                {
                    item.InterpretedDescription = interpretation.UnderstoodAs;
                    InterpretationText.Text = "Understood as: " + interpretation.UnderstoodAs;
                }
            }
        }

        CloseCnSearchResults();
        SyncHeaderFromUi();
        // Choosing a row does not approve the line; approval stays a separate step.
        StatusText.Text = $"CN {result.Code} selected. Click Approve to confirm it.";
    }

    private void RememberCurrentCn(string code)
    {
        if (_session is null || _session.CurrentCandidateIndex >= _session.Candidates.Count) return;
        var item = _session.Candidates[_session.CurrentCandidateIndex];
        // The VAT number is the supplier key when present; otherwise the supplier name is used.
        var supplierKey = string.IsNullOrWhiteSpace(VatNumberText.Text) ? SupplierText.Text : VatNumberText.Text;
        item.SelectedCnCode = code;
        // The user's meaning takes precedence over the invoice description for interpretation, but
        // the invoice description is still what gets remembered.
        var interpretation = GroceryProductInterpreter.Interpret(string.IsNullOrWhiteSpace(item.UserProductMeaning) ? item.Description : item.UserProductMeaning, item.Quantity, item.CountryOfOrigin);
        Cn.Remember(supplierKey, item.Description, code, interpretation);
        UpdateCnSourceStatus();
        if (!string.IsNullOrWhiteSpace(interpretation.UnderstoodAs))
            item.InterpretedDescription = interpretation.UnderstoodAs;
    }

    private void DoLaterItem_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureRequiredSetup()) return;
        if (_session is null || _session.CurrentCandidateIndex >= _session.Candidates.Count) return;
        var item = _session.Candidates[_session.CurrentCandidateIndex];

        // For a zero-value row, the Yes answer saves an ignore rule and removes the row. No falls
        // through to defer it, and Cancel does nothing.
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

        // Dropping recorded lines for this candidate keeps it from being both recorded and
        // pending. The Contains check stops duplicate pending ids.
        _session.RecordedLines.RemoveAll(x => x.SourceCandidateId == item.Id);
        if (!_session.PendingCandidateIds.Contains(item.Id)) _session.PendingCandidateIds.Add(item.Id);
        SyncHeaderFromUi();
        RebindRecorded(false);
        // The index moves forward before the panel is redrawn, so the next item is the one shown.
        MoveToNextReviewItem(false);
        ShowCurrentCandidate();
        RefreshTotals();
        StatusText.Text = "Saved ‘" + item.Description + "’ for later. Review continues forward; use Skipped or Ctrl+L whenever you want to return.";
    }

    /// <summary>
    /// Removes the current candidate together with its recorded lines and pending id, so nothing
    /// still refers to it.
    /// </summary>
    private void RemoveCurrentCandidateAfterIgnore()
    {
        if (_session is null || _session.CurrentCandidateIndex >= _session.Candidates.Count) return;
        var item = _session.Candidates[_session.CurrentCandidateIndex];
        _session.RecordedLines.RemoveAll(x => x.SourceCandidateId == item.Id);
        _session.PendingCandidateIds.RemoveAll(x => x == item.Id);
        _session.Candidates.RemoveAt(_session.CurrentCandidateIndex);
        // The index may end up equal to `Count`, meaning no current candidate; the bounds checks
        // elsewhere treat that as empty.
        if (_session.CurrentCandidateIndex > _session.Candidates.Count)
            _session.CurrentCandidateIndex = _session.Candidates.Count;
        ShowCurrentCandidate();
        // Removing a line changes the goods totals, so recorded values are recalculated.
        RecalculateRecordedValues(true);
        RebindRecorded(false);
        SyncHeaderFromUi();
        RefreshTotals();
    }
}
