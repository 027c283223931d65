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
        /// <summary>
        /// Recomputes the multiply calculator on every keystroke; a factor that is blank,
        /// unparsable or not positive gives 0, which the rest of the calculator treats as no
        /// result. For example, 12 and 0.25 give 3 kg.
        /// </summary>
        private void WeightCalculatorInput_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_suppressEvents) return;

            decimal left = ParseDecimal(WeightFactorAText.Text);
            decimal right = ParseDecimal(WeightFactorBText.Text);
            // Both factors must be positive, so one negative factor cannot yield a negative or
            // zero weight that looks valid.
            _weightCalculationResult = left > 0m && right > 0m ? left * right : 0m;

            WeightCalculationResultText.Text = _weightCalculationResult > 0m
                ? $"Result: {_weightCalculationResult:0.###} kg"
                : "Result: — kg";

            UseWeightCalculationButton.IsEnabled = _weightCalculationResult > 0m;
        }

        private void ApplyWeightCalculator_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Guards against a stale click when the button was enabled before a factor became
            // invalid.
            if (_weightCalculationResult <= 0m) return;

            // Invariant culture keeps the dot as the decimal separator whatever the user's locale.
            NetMassText.Text = _weightCalculationResult.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            WeightCalculatorPopup.IsOpen = false;
            // The header is synced before totals are refreshed, so the totals read the new net
            // weight.
            SyncHeaderFromUi();
            RefreshTotals();
            StatusText.Text = $"Net weight set to {_weightCalculationResult:0.###} kg from the multiply calculator.";
        }

        private void CloseWeightCalculator_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            WeightCalculatorPopup.IsOpen = false;
        }

        /// <summary>
        /// Typing a full 8-digit code takes it as a manual choice straight away, and a search still
        /// runs so catalogue matches can appear next to it.
        /// </summary>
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
            // Digits with spaces, dashes or dots count as a code only when exactly eight digits
            // remain, so "0406 10 50" qualifies and "0406" does not.
            bool numericCode = raw.All(c => char.IsDigit(c) || char.IsWhiteSpace(c) || c == '-' || c == '.') && digits.Length == 8;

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
            if (!EnsureRequiredSetup()) return;

            if (string.IsNullOrWhiteSpace(CnSearchText.Text))
            {
                CnSearchPopup.IsOpen = false;
                return;
            }

            QueueCnSearch();
        }


        /// <summary>
        /// Each call raises the search version and replaces the cancellation source, so only the
        /// newest query can update the result list.
        /// </summary>
        private void QueueCnSearch()
        {
            string query = CnSearchText.Text.Trim();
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
            // The popup opens only while the search box has focus, so a late search does not pop
            // up over another control.
            CnSearchPopup.IsOpen = CnSearchText.IsKeyboardFocusWithin;

            // The swap hands the new source out first and then cancels the old one, so an older
            // search still running sees its own token cancelled.
            var previous = System.Threading.Interlocked.Exchange(ref _cnSearchCancellation, new System.Threading.CancellationTokenSource());
            previous?.Cancel();
            _ = RefreshCnSearchAsync(query, version, _cnSearchCancellation!.Token);
        }

        /// <summary>
        /// Candidate values are read on the UI thread before any await, because the scoring runs on
        /// a pool thread that must not touch the session or the controls.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshCnSearchAsync(string query, int version, System.Threading.CancellationToken cancellationToken)
        {
            decimal quantity = 0;
            string origin = "";

            if (_session != null && _session.CurrentCandidateIndex >= 0 && _session.CurrentCandidateIndex < _session.Candidates.Count)
            {
                InvoiceItemCandidate current = _session.Candidates[_session.CurrentCandidateIndex];
                quantity = current.Quantity;
                origin = current.CountryOfOrigin;
            }

            var cnService = Cn;
            try
            {
                // The gate lets only one scoring pass run at a time; a search cancelled while
                // waiting returns without holding the gate.
                await _cnSearchGate.WaitAsync(cancellationToken);
            }
            catch (System.OperationCanceledException)
            {
                return;
            }

            List<CnSearchResult> results;
            try
            {
                // Rechecked after the wait, because a newer keystroke may have superseded this
                // query while it was queued.
                if (version != _cnSearchVersion || !string.Equals(query, CnSearchText.Text.Trim(), StringComparison.Ordinal))
                    return;

                results = await System.Threading.Tasks.Task.Run(() =>
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var interpretation = GroceryProductInterpreter.Interpret(query, quantity, origin);
                    return cnService.Search(query, 12, interpretation, cancellationToken);
                }, cancellationToken);
            }
            catch (System.OperationCanceledException)
            {
                return;
            }
            catch
            {
                // Any other failure in scoring shows as "no match" rather than an error, and the
                // gate is still released in the finally block.
                results = new List<CnSearchResult>();
            }
            finally
            {
                _cnSearchGate.Release();
            }

            // Checked again after the await, because the user may have typed while scoring ran and
            // stale results must not replace newer ones.
            if (version != _cnSearchVersion || !string.Equals(query, CnSearchText.Text.Trim(), StringComparison.Ordinal)) return;

            _cnResults.Clear();
            foreach (CnSearchResult result in results)
                _cnResults.Add(result);

            CnResultsList.SelectedItem = null;
            bool hasResults = _cnResults.Count > 0;
            CnResultsList.Visibility = hasResults ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            CnSearchStatePanel.Visibility = hasResults ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            if (!hasResults)
            {
                // A one-character query gives a different hint, since the catalogue wants at least
                // two letters.
                CnSearchStateText.Text = query.Length < 2 ? "Keep typing" : "No matching CN code yet";
                CnSearchStateHintText.Text = query.Length < 2
                    ? "Enter at least two letters for catalogue matches."
                    : "Continue typing or try another product word.";
            }
            CnSearchPopup.IsOpen = CnSearchText.IsKeyboardFocusWithin;
        }

        /// <summary>
        /// Cancels the search in flight and bumps the version, so a search that is already past its
        /// token check still drops its results.
        /// </summary>
        private void CloseCnSearchResults(bool clearQuery = true)
        {
            var previous = System.Threading.Interlocked.Exchange(ref _cnSearchCancellation, null);
            previous?.Cancel();
            _cnSearchVersion++;
            CnSearchPopup.IsOpen = false;
            _cnResults.Clear();
            CnResultsList.Visibility = System.Windows.Visibility.Collapsed;
            CnSearchStatePanel.Visibility = System.Windows.Visibility.Collapsed;

            if (!clearQuery || string.IsNullOrEmpty(CnSearchText.Text)) return;

            // Events are suppressed while clearing, so CnSearch_TextChanged does not react to a
            // change made by the program.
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
            // An index at or past the end means the review has gone beyond the last candidate, so
            // there is no current item.
            if (_session == null || _session.CurrentCandidateIndex >= _session.Candidates.Count) return;
            InvoiceItemCandidate current = _session.Candidates[_session.CurrentCandidateIndex];
            if (string.IsNullOrWhiteSpace(current.SuggestedCnCode)) return;

            SelectedCnText.Text = current.SuggestedCnCode;
            current.SelectedCnCode = current.SuggestedCnCode;
            SyncHeaderFromUi();
            StatusText.Text = $"CN {current.SuggestedCnCode} selected. Click Approve to confirm it.";
        }

        private void MoreButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.Button button || button.ContextMenu == null) return;
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.IsOpen = true;
        }

        private void CnResults_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Keyboard moves through the result list set _navigatingCnResults, so arrowing through
            // results does not commit each one.
            if (_suppressEvents || _navigatingCnResults) return;
            if (CnResultsList.SelectedItem is not CnSearchResult result) return;
            CommitCnSearchResult(result);
        }

        private void CommitCnSearchResult(CnSearchResult result)
        {
            SelectedCnText.Text = result.Code;
            if (_session != null && _session.CurrentCandidateIndex < _session.Candidates.Count)
            {
                var current = _session.Candidates[_session.CurrentCandidateIndex];
                current.SelectedCnCode = result.Code;
                current.SuggestedCnCode = result.Code;
                current.SuggestedCnDescription = result.Description;
                current.SuggestedCnSource = result.Source;
                current.SuggestionScore = result.Score;
                SuggestionCodeText.Text = result.Code;
                SuggestionDescriptionText.Text = result.Description;
                SuggestionSourceText.Text = result.Source;
                SuggestionSourceText.Foreground = CnSourceBrush(result.Source);

                // When the search text was words and not the item's own description, it is kept as
                // the user's meaning of the product and reinterpreted from it.
                string explicitMeaning = CnSearchText.Text.Trim();
                string currentMeaning = string.IsNullOrWhiteSpace(DescriptionText.Text) ? current.Description : DescriptionText.Text.Trim();
                if (explicitMeaning.Any(char.IsLetter) && !string.Equals(explicitMeaning, currentMeaning, StringComparison.OrdinalIgnoreCase))
                {
                    current.UserProductMeaning = explicitMeaning;
                    var interpretation = GroceryProductInterpreter.Interpret(explicitMeaning, current.Quantity, current.CountryOfOrigin);
                    if (!string.IsNullOrWhiteSpace(interpretation.UnderstoodAs))
                    {
                        current.InterpretedDescription = interpretation.UnderstoodAs;
                        InterpretationText.Text = $"Understood as: {interpretation.UnderstoodAs}";
                    }
                }
            }

            CloseCnSearchResults(true);
            SyncHeaderFromUi();
            StatusText.Text = $"CN {result.Code} selected. Click Approve to confirm it.";
        }

        /// <summary>
        /// Learns under the VAT number when one is present, otherwise under the supplier name, and
        /// interprets the user's meaning ahead of the raw description.
        /// </summary>
        private void RememberCurrentCn(string code)
        {
            if (_session == null || _session.CurrentCandidateIndex >= _session.Candidates.Count) return;
            var current = _session.Candidates[_session.CurrentCandidateIndex];
            string supplier = string.IsNullOrWhiteSpace(VatNumberText.Text) ? SupplierText.Text : VatNumberText.Text;
            current.SelectedCnCode = code;
            var interpretation = GroceryProductInterpreter.Interpret(string.IsNullOrWhiteSpace(current.UserProductMeaning) ? current.Description : current.UserProductMeaning, current.Quantity, current.CountryOfOrigin);
            Cn.Remember(supplier, current.Description, code, interpretation);
            UpdateCnSourceStatus();
            if (!string.IsNullOrWhiteSpace(interpretation.UnderstoodAs)) current.InterpretedDescription = interpretation.UnderstoodAs;
        }
    }
}
