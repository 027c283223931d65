/*
 * Approves or ignores the invoice item that is under review. RecordItem_Click checks transport
 * treatment, CN code, catalogue presence, origin and net weight in that order, and stops with a
 * dialog at the first failure. It then writes the form values onto the candidate, settles
 * conflicts with learned exact product-name mappings, computes the statistical value, and creates
 * or updates the IntrastatLine tied to the candidate's Id. IgnoreItem_Click asks the user to
 * confirm, records the pattern in IgnoredLines, and removes the candidate together with its
 * recorded row and pending entry. Both handlers finish by rebinding the recorded rows, syncing the
 * header and showing the current candidate.
 */
using System;
using System.Linq;
using System.Text.Json;
using IntrastatInvoiceAssistant.Models;
using IntrastatInvoiceAssistant.Services;

namespace IntrastatInvoiceAssistant
{
    public partial class MainWindow
    {
        private void RecordItem_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!EnsureRequiredSetup()) return;
            if (_session == null || _session.CurrentCandidateIndex >= _session.Candidates.Count) return;

            PullHeaderFromUi();
            // Only this exact FreightMode string blocks approval; any other mode passes.
            if (_session.Header.FreightMode == "Transport treatment needs review")
            {
                ModernDialog.Show(this, "Transport treatment still needs confirmation. Open Invoice Setup and confirm the transport treatment, then the app can calculate statistical values automatically.",
                    "Transport", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            string cn = DigitsOnly(SelectedCnText.Text);
            if (cn.Length != 8)
            {
                ModernDialog.Show(this, "Choose an 8-digit CN code first. Search by code or product in the CN box on this page.",
                    "CN code", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                CnSearchText.Focus();
                CnSearchText.SelectAll();
                return;
            }
            // Cn.ContainsCode decides whether a code can be approved. The dialog text shows that
            // removing the catalogue is the way to approve typed codes.
            if (!Cn.ContainsCode(cn))
            {
                ModernDialog.Show(this,
                    $"CN {cn} is not present in your imported catalogue. Search and select a catalogue result, or remove the catalogue if you intentionally want to approve a manually entered 8-digit code.",
                    "CN not available", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                // Setting the text fires CnSearch_TextChanged, which treats the eight digits as a
                // typed code and queues a search so catalogue alternatives appear.
                CnSearchText.Text = cn;
                CnSearchText.Focus();
                CnSearchText.SelectAll();
                return;
            }
            // The origin is uppercased, so "de" becomes "DE". Only its length of two characters is
            // checked.
            string origin = OriginText.Text.Trim().ToUpperInvariant();
            if (origin.Length != 2)
            {
                ModernDialog.Show(this, "Enter the 2-letter origin country.", "Origin", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            var item = _session.Candidates[_session.CurrentCandidateIndex];
            decimal netMass = ParseDecimal(NetMassText.Text);
            if (netMass <= 0m)
            {
                // The item's WeightInferenceText is shown when it has one; otherwise a generic
                // hint is shown.
                string reason = string.IsNullOrWhiteSpace(item.WeightInferenceText)
                    ? "Check the invoice reading for this item."
                    : item.WeightInferenceText;
                ModernDialog.Show(this, $"Net weight is missing.\n\n{reason}",
                    "Net weight", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                NetMassText.Focus();
                NetMassText.SelectAll();
                return;
            }

            // Past this point the item's values are overwritten even if a later dialog cancels,
            // though the recorded row and the pending list are not.
            item.Description = DescriptionText.Text;
            // A negative or unparseable quantity or invoice value is stored as 0.
            item.Quantity = Math.Max(0m, ParseDecimal(QuantityText.Text));
            item.CountryOfOrigin = origin;
            item.InvoiceValue = Math.Max(0m, ParseDecimal(InvoiceValueText.Text));
            item.NetMass = netMass;
            item.SelectedCnCode = cn;

            // Exact learned product names are local CN-review exceptions, not one global
            // description-to-CN rule. Preserve them by default and require explicit,
            // current-invoice confirmation before replacing them.
            string approvalSupplierIdentity = string.IsNullOrWhiteSpace(_session.Header.SupplierVatNumber)
                ? _session.Header.SupplierName
                : _session.Header.SupplierVatNumber;
            bool approveInvoiceOnly = false;
            var exactMapping = Cn.GetExactLockedMapping(approvalSupplierIdentity, item.Description);
            // A locked mapping for this supplier and exact name with the same code needs no
            // dialog. A different code is changed only after an explicit Yes.
            if (exactMapping != null && !string.Equals(exactMapping.Code, cn, StringComparison.Ordinal))
            {
                var remapAnswer = ModernDialog.Show(this,
                    $"This product is saved as CN {exactMapping.Code} because you previously approved it.\n\n" +
                    $"Remap it to {cn}?\n\n" +
                    "Only your explicit Yes can change a confirmed CN mapping.",
                    "Remap confirmed CN?",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning);
                if (remapAnswer != System.Windows.MessageBoxResult.Yes)
                {
                    // Declining restores the saved code on the item and in the UI and ends the
                    // approval without recording anything.
                    item.SelectedCnCode = exactMapping.Code;
                    SelectedCnText.Text = exactMapping.Code;
                    StatusText.Text = $"Saved CN {exactMapping.Code} kept unchanged.";
                    return;
                }

                // The product is reinterpreted from the user's own product meaning when one is
                // set, otherwise from the description, and the result goes into the remap with the
                // new code.
                var remappedLearning = GroceryProductInterpreter.Interpret(
                    string.IsNullOrWhiteSpace(item.UserProductMeaning) ? item.Description : item.UserProductMeaning,
                    item.Quantity,
                    item.CountryOfOrigin);
                Cn.Remap(approvalSupplierIdentity, item.Description, cn, remappedLearning);
            }
            else if (exactMapping == null)
            {
                // Reached only when this supplier has no locked mapping for the name. Any mappings
                // returned for the same exact name are listed by code, each code once, in ordinal
                // order.
                var conflictingMappings = Cn.GetConflictingExactNameMappings(item.Description, cn);
                if (conflictingMappings.Count > 0)
                {
                    string existingCodes = string.Join(", ",
                        conflictingMappings.Select(x => x.Code).Distinct(StringComparer.Ordinal).OrderBy(x => x));
                    bool noIdentity = string.IsNullOrWhiteSpace(approvalSupplierIdentity);
                    string message = noIdentity
                        ? $"This exact product name is already saved with CN {existingCodes}.\n\n" +
                          $"Approve CN {cn} for this invoice only without saving another mapping?\n\n" +
                          "The app will not guess between multiple CN codes later."
                        : $"This exact product name is already saved with CN {existingCodes} for another supplier.\n\n" +
                          $"Save CN {cn} specifically for this supplier?\n\n" +
                          "Future invoices will use the supplier-specific approval and will never choose silently between codes.";
                    var answer = ModernDialog.Show(this, message,
                        noIdentity ? "Product name has another CN" : "Save supplier-specific CN?",
                        System.Windows.MessageBoxButton.YesNo,
                        System.Windows.MessageBoxImage.Warning);

                    // Declining ends the approval, so the item stays pending and nothing is
                    // recorded.
                    if (answer != System.Windows.MessageBoxResult.Yes)
                        return;
                    // With no supplier identity, Yes approves for this invoice only, and
                    // RememberCurrentCn is skipped below. With an identity, Yes leaves the flag
                    // false so the code is remembered.
                    approveInvoiceOnly = noIdentity;
                }
            }

            // The item leaves the pending list before its values are calculated and recorded.
            _session.PendingCandidateIds.RemoveAll(x => x == item.Id);
            // The total includes the current item, so the freight that CalculateBreakdown
            // allocates to the item is based on a total containing its own value.
            decimal totalGoodsValueIncludingCurrent = GetTotalGoodsValueIncludingCurrent();
            var breakdown = StatisticalValueService.CalculateBreakdown(
                _session.Header, _settings, item.InvoiceValue, totalGoodsValueIncludingCurrent);
            decimal statValue = ParseDecimal(StatValueText.Text);
            // A positive statistical value typed by the user takes priority; zero, negative or
            // unparseable input falls back to the calculated value.
            if (statValue <= 0m) statValue = breakdown.StatisticalValue;

            // Build or update the recorded row.
            var existing = _session.RecordedLines.FirstOrDefault(x => x.SourceCandidateId == item.Id);
            bool isUpdatingRecorded = existing != null;
            if (existing == null)
            {
                existing = new IntrastatLine { SourceCandidateId = item.Id };
                _session.RecordedLines.Add(existing);
            }

            existing.Description = item.Description;
            existing.CnCode = cn;
            existing.CountryOfOrigin = origin;
            existing.InvoiceValue = item.InvoiceValue;
            existing.AllocatedFreight = breakdown.AllocatedFreight;
            existing.NetMass = StatisticalValueService.RoundNetMassForNso(item.NetMass);
            // Net mass is rounded first because the statistical value rounding receives the
            // already rounded mass.
            existing.StatisticalValue = StatisticalValueService.RoundStatisticalValueForNso(statValue, existing.NetMass);
            // A zero quantity is stored as null rather than 0.
            existing.Quantity = item.Quantity > 0m ? item.Quantity : null;

            if (!approveInvoiceOnly)
                RememberCurrentCn(cn);
            // When exact duplicates were approved automatically, the recalculation with false is
            // not run here.
            int duplicateAutoApproved = AutoApprovePreviouslyApprovedItems(item.Description);
            if (duplicateAutoApproved == 0)
                RecalculateRecordedValues(false);
            RebindRecorded(true);
            StatusText.Text = duplicateAutoApproved > 0
                ? $"Item approved • {duplicateAutoApproved} exact approved duplicate row(s) moved to Ready automatically."
                : isUpdatingRecorded
                    ? "Approved item updated."
                    : "Item approved.";

            // The review moves on before the header sync and redisplay, so ShowCurrentCandidate
            // shows the next item.
            MoveToNextReviewItem(false);
            SyncHeaderFromUi();
            ShowCurrentCandidate();
        }

        private void IgnoreItem_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!EnsureRequiredSetup()) return;
            if (_session == null || _session.CurrentCandidateIndex >= _session.Candidates.Count) return;
            var item = _session.Candidates[_session.CurrentCandidateIndex];

            // Any positive value, quantity or weight, or a two-character origin, marks the block
            // as possibly holding a real product.
            bool looksLikeMixedProduct = item.InvoiceValue > 0m || item.Quantity > 0m || item.NetMass > 0m ||
                                         item.CountryOfOrigin.Length == 2;
            if (looksLikeMixedProduct)
            {
                // Legacy sessions or unusual PDF reads can contain product data in a row that was
                // assigned the non-product marker. Let the user fix the marker or ignore
                // the block intentionally (for example, CMR/DPS header text wrapped into a row).
                var answer = ModernDialog.Show(this,
                    "This detected block contains product-like data:\n\n" + item.Description +
                    "\n\nIf the reader mixed unrelated text with a real product, choose No and draw around the correct product with Fix Marker.\n\n" +
                    "Yes = ignore and learn this whole block anyway\nNo = Fix Marker\nCancel = do nothing",
                    "Possible mixed product reading",
                    System.Windows.MessageBoxButton.YesNoCancel,
                    System.Windows.MessageBoxImage.Warning);
                // No opens the marker fix; Cancel or closing the dialog leaves everything
                // unchanged.
                if (answer == System.Windows.MessageBoxResult.No) { BeginMarkerFix(); return; }
                if (answer != System.Windows.MessageBoxResult.Yes) return;
            }
            else
            {
                var ignoreAnswer = ModernDialog.Show(this,
                    "Ignore this as a non-product line?\n\n" + item.Description +
                    "\n\nThe reader will remember this pattern for this supplier and avoid stopping here on future invoices.",
                    "Ignore non-product line",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Question);
                if (ignoreAnswer != System.Windows.MessageBoxResult.Yes) return;
            }

            // The pattern is learned before removal, while the item and header are still
            // available.
            IgnoredLines.Remember(_session.Header, item);
            _session.RecordedLines.RemoveAll(x => x.SourceCandidateId == item.Id);
            _session.PendingCandidateIds.RemoveAll(x => x == item.Id);
            // Removing at the current index makes the following candidate current. An index equal
            // to the count means nothing is left under review, which the guards above treat as no
            // item.
            _session.Candidates.RemoveAt(_session.CurrentCandidateIndex);
            if (_session.CurrentCandidateIndex > _session.Candidates.Count) _session.CurrentCandidateIndex = _session.Candidates.Count;
            ShowCurrentCandidate();
            // The values are recalculated with true because a recorded row may have just been
            // removed.
            RecalculateRecordedValues(true);
            RebindRecorded(false);
            SyncHeaderFromUi();
            RefreshTotals();
            StatusText.Text = "Ignored and learned as a non-product line. Remove learned rules from More → Learned ignore rules or Settings.";
        }
    }
}
