/*
 * Runs two parts of the item review screen: a popup that multiplies two numbers into a net weight,
 * and the CN code search box. The calculator keeps its product in _weightCalculationResult, and
 * the apply handler copies that value into the net mass field before it resyncs the header and
 * totals. CN search does no scoring on the input event. Each query bumps _cnSearchVersion, swaps
 * in a new cancellation source and starts RefreshCnSearchAsync without awaiting it, passing the
 * version and token. CloseCnSearchResults cancels the pending search, bumps the version and can
 * clear the box with events suppressed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using IntrastatInvoiceAssistant.Models;
using IntrastatInvoiceAssistant.Services;

namespace IntrastatInvoiceAssistant
{
    public partial class MainWindow
    {
        private void WeightCalculatorInput_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_suppressEvents) return;

            decimal left = ParseDecimal(WeightFactorAText.Text);
            decimal right = ParseDecimal(WeightFactorBText.Text);
            // Both factors must be positive. For example, 12 and 0.5 give 6, while an empty, zero
            // or negative field gives 0, which shows the dash and disables the apply button.
            _weightCalculationResult = left > 0m && right > 0m ? left * right : 0m;

            WeightCalculationResultText.Text = _weightCalculationResult > 0m
                ? $"Result: {_weightCalculationResult:0.###} kg"
                : "Result: — kg";

            UseWeightCalculationButton.IsEnabled = _weightCalculationResult > 0m;
        }

        private void ApplyWeightCalculator_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Nothing is applied while the last calculation is zero or was never made.
            if (_weightCalculationResult <= 0m) return;

            // The invariant culture writes a '.' decimal separator with up to three decimals, so
            // 6.25 stays "6.25" on any machine culture.
            NetMassText.Text = _weightCalculationResult.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            WeightCalculatorPopup.IsOpen = false;
            SyncHeaderFromUi();
            RefreshTotals();
            StatusText.Text = $"Net weight set to {_weightCalculationResult:0.###} kg from the multiply calculator.";
        }

        private void CloseWeightCalculator_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            WeightCalculatorPopup.IsOpen = false;
        }

        private void CnSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_suppressEvents) return;

            if (string.IsNullOrWhiteSpace(CnSearchText.Text))
            {
                CloseCnSearchResults(false);
                return;
            }

            string raw = CnSearchText.Text.Trim();
            string digits = DigitsOnly(raw);
            // Input such as "0406 10-20" or "0406.10.20" counts as a typed code. It may contain
            // only digits, spaces, dashes and dots, and exactly eight digits must remain.
            bool numericCode = raw.All(c => char.IsDigit(c) || char.IsWhiteSpace(c) || c == '-' || c == '.') && digits.Length == 8;

            // A typed code becomes the selection in the UI at once, but the search below still
            // runs so catalogue matches appear too. The candidate itself is not changed here.
            if (numericCode)
            {
                SelectedCnText.Text = digits;
                SuggestionCodeText.Text = digits;
                SuggestionDescriptionText.Text = Cn.HasUserCatalog
                    ? "Manual CN/HS code • it must exist in the imported catalogue"
                    : "Manual CN/HS code • approving this product will teach the exact name";
                SuggestionSourceText.Text = "Manual user choice";
                SuggestionSourceText.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(194, 65, 12));
            }

            QueueCnSearch();
        }

        private void CnSearch_GotKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            // Focusing the box does nothing until EnsureRequiredSetup reports that setup is
            // complete.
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
            string query = CnSearchText.Text.Trim();
            // The version is bumped before the empty check, so even a blank query leaves any
            // earlier search with an outdated version.
            int version = ++_cnSearchVersion;

            if (string.IsNullOrWhiteSpace(query))
            {
                CnSearchPopup.IsOpen = false;
                _cnResults.Clear();
                return;
            }

            // Do not run catalogue/learning/history scoring on the WPF input event path.
            _cnResults.Clear();
            CnResultsList.Visibility = System.Windows.Visibility.Collapsed;
            CnSearchStatePanel.Visibility = System.Windows.Visibility.Visible;
            CnSearchStateText.Text = "Searching…";
            CnSearchStateHintText.Text = $"Finding CN matches for “{query}”";
            // The popup opens only while the search box holds keyboard focus, so a search queued
            // from another path does not pop up results.
            CnSearchPopup.IsOpen = CnSearchText.IsKeyboardFocusWithin;

            // Exchanging the source and then cancelling the old one leaves the newest search as
            // the only holder of an uncancelled token from this field.
            var previous = System.Threading.Interlocked.Exchange(ref _cnSearchCancellation, new System.Threading.CancellationTokenSource());
            previous?.Cancel();
            _ = RefreshCnSearchAsync(query, version, _cnSearchCancellation!.Token);
        }

        private void CloseCnSearchResults(bool clearQuery = true)
        {
            var previous = System.Threading.Interlocked.Exchange(ref _cnSearchCancellation, null);
            previous?.Cancel();
            _cnSearchVersion++;
            CnSearchPopup.IsOpen = false;
            _cnResults.Clear();
            CnResultsList.Visibility = System.Windows.Visibility.Collapsed;
            CnSearchStatePanel.Visibility = System.Windows.Visibility.Collapsed;

            // With clearQuery false, or when the box is already empty, only the results are
            // closed.
            if (!clearQuery || string.IsNullOrEmpty(CnSearchText.Text)) return;

            // Suppression stops CnSearch_TextChanged from treating this programmatic clear as user
            // input.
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

        private void UseSuggestion_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Without a session, or with the index past the last candidate, nothing is under
            // review.
            if (_session == null || _session.CurrentCandidateIndex >= _session.Candidates.Count) return;
            InvoiceItemCandidate current = _session.Candidates[_session.CurrentCandidateIndex];
            if (string.IsNullOrWhiteSpace(current.SuggestedCnCode)) return;

            SelectedCnText.Text = current.SuggestedCnCode;
            // Only the selection changes here, and recording waits for the user to approve.
            current.SelectedCnCode = current.SuggestedCnCode;
            SyncHeaderFromUi();
            StatusText.Text = $"CN {current.SuggestedCnCode} selected. Click Approve to confirm it.";
        }
    }
}
