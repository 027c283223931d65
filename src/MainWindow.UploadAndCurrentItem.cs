/*
 * Loads one supplier PDF invoice into a working session, decides whether the automatic read or a
 * saved supplier layout supplies the product rows, then prepares the product review and shows one
 * candidate row at a time. UploadInvoice_Click copies and analyses the PDF, tries supplier and
 * learned-pattern matching, removes ignored lines, stores the result in _session and fills the UI,
 * then runs the required setup and PrepareProductReviewAsync. PrepareProductReviewAsync fills CN
 * suggestions on a worker thread, auto-approves, and moves to the first review item.
 * ShowCurrentCandidate renders the row at CurrentCandidateIndex, or a completion summary once the
 * index is past the end. The methods share _session, _reviewPrepared, the two confirmation flags
 * and _suppressEvents, which is set while controls are filled from code.
 */
using IntrastatInvoiceAssistant.Services;
using Microsoft.Win32;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using IntrastatInvoiceAssistant.Models;

namespace IntrastatInvoiceAssistant;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns how many items were auto-approved. It returns 0 without doing anything when there is
    /// no session, setup is unconfirmed, or the review was already prepared, so CN matching runs
    /// once per session. If a step throws, _reviewPrepared stays false and a later call repeats the
    /// work.
    /// </summary>
    private async Task<int> PrepareProductReviewAsync()
    {
        if (_session == null || !RequiredSetupConfirmed) return 0;
        if (_reviewPrepared) return 0;

        await ShowBusyAndRenderAsync("Preparing product review…", "Your confirmed invoice and declaration details are ready.");
        try
        {
            // While _cn is null, the first read of Cn.CatalogCount happens inside Task.Run, so any
            // work that access does stays off the UI thread. The yield before it lets the new busy
            // message paint first.
            if (_cn == null)
            {
                UpdateBusy("Preparing CN catalogue…", "Loading the CN file you imported in Settings.");
                await Dispatcher.Yield(DispatcherPriority.Render);
                await Task.Run(() => Cn.CatalogCount);
            }

            // The detail wording depends on whether the catalogue has any entries. With an empty
            // catalogue, only exact names approved earlier can be handled automatically.
            UpdateBusy("Matching products to CN codes…", Cn.CatalogCount > 0
                ? "Checking exact user-approved names and preparing catalogue suggestions for manual review."
                : "No catalogue is loaded • only exact names you previously approved can be automatic.");
            await Dispatcher.Yield(DispatcherPriority.Render);
            // The progress object is created here on the UI thread before matching starts.
            // ApplyCnSuggestions then runs on a worker and changes the session's candidate objects
            // in place.
            IProgress<CnMatchProgress> cnProgress = CreateCnMatchProgress(_session);
            await Task.Run(() => ApplyCnSuggestions(_session, cnProgress));
            // The busy overlay is hidden before PromptOriginIfNeeded runs, then shown again for
            // the auto-approval step.
            HideBusy();
            PromptOriginIfNeeded();

            await ShowBusyAndRenderAsync("Preparing review items…", "Auto-approving only full product names you previously approved—never fuzzy or partial matches.");
            int autoApproved = AutoApprovePreviouslyApprovedItems();

            // Positions CurrentCandidateIndex from the start of the list so that
            // ShowCurrentCandidate renders the first row that still needs review.
            MoveToNextReviewItem(fromBeginning: true);
            RebindRecorded();
            ShowCurrentCandidate();
            RefreshTotals();
            // Set only after every step above has finished without an exception.
            _reviewPrepared = true;
            UpdateWorkflowState();
            return autoApproved;
        }
        finally
        {
            // Hides the overlay even when a step throws. The exception still reaches the caller.
            HideBusy();
        }
    }

    /// <summary>
    /// Resumes a paused import. If either required step is not confirmed, only the status text
    /// changes.
    /// </summary>
    private async void CompleteSetup_Click(object sender, RoutedEventArgs e)
    {
        if (_session == null) return;
        if (!await RunRequiredSetupAsync())
        {
            StatusText.Text = "Setup paused • confirm both required steps to continue.";
            return;
        }

        // Returns 0 both when nothing was auto-approved and when the review was already prepared,
        // so both cases show the plain ready message.
        int autoApproved = await PrepareProductReviewAsync();
        StatusText.Text = autoApproved > 0
            ? $"Setup confirmed • {autoApproved} previously approved products were applied automatically."
            : "Setup confirmed • product review is ready.";
    }

    /// <summary>
    /// Full import pipeline: pick a file, confirm replacement, copy, analyse, match supplier and
    /// layout, clean rows, load the UI, run setup, then prepare the review.
    /// </summary>
    private async void UploadInvoice_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Select one supplier invoice",
            Filter = "PDF invoice (*.pdf)|*.pdf"
        };
        // Continues only when the dialog returns true. Cancel or close gives false or null.
        if (dialog.ShowDialog(this) != true) return;

        // Declining the replacement keeps the current invoice untouched. Discarding happens only
        // after the user answers Yes.
        if (_session != null)
        {
            if (ModernDialog.Show(
                this,
                "Open this new invoice and discard the unfinished invoice currently on screen?\n\nPermanent supplier layouts, dictionary learning and saved CN mappings will not be deleted.",
                "Replace current invoice",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            DiscardActiveInvoice();
        }

        try
        {
            StatusText.Text = "Analyzing invoice…";
            await ShowBusyAndRenderAsync("Opening invoice…", "Preparing the PDF. The app is working — nothing is frozen.");
            UpdateBusy("Copying invoice…", "Creating a temporary working copy for this session.");
            // Every later step reads copiedPdf, the working copy in session storage, and never the
            // file the user picked.
            string copiedPdf = await Task.Run(() => _storage.CopyPdfIntoCurrentSession(dialog.FileName));
            UpdateBusy("Analyzing PDF…", "Reading pages, text, invoice values and product rows.");
            await Dispatcher.Yield(DispatcherPriority.Render);
            // Progress<string> is constructed on the UI thread, so its callback runs there and can
            // call UpdateBusy while analysis runs on a worker.
            var analysisProgress = new Progress<string>(message =>
                UpdateBusy(message, "Reading the invoice structure and values accurately."));
            InvoiceSession session = await Task.Run(() => _analyzer.Analyze(copiedPdf, _settings, null, analysisProgress));
            SupplierInvoicePattern? reusedPattern = null;
            bool usedRememberedLayout = false;
            // The automatic read is protected when it scores at least 90, has at least one row,
            // and at least 90% of rows (rounded up) are read with confidence 88 or more. With 7
            // rows, Ceiling(6.3) is 7, so every row must qualify; with 20 rows, 18 must.
            double automaticReadQuality = InvoiceReadQuality.Score(session.Candidates, session.Header);
            bool protectAutomaticRead = automaticReadQuality >= 90 &&
                                        session.Candidates.Count > 0 &&
                                        session.Candidates.Count(x => x.DetectionConfidence >= 88) >= Math.Ceiling(session.Candidates.Count * 0.90);

            // Buyer settings go into the header before supplier matching and the final UI load
            // read it.
            ApplyBuyerSettings(session.Header);

            UpdateBusy("Learning invoice layout…", "Comparing detected columns with layouts you previously approved.");
            await Dispatcher.Yield(DispatcherPriority.Render);
            // detectedLayout can be null. Both later pattern lookups receive it as it is.
            InvoiceLayoutProfile? detectedLayout = await Task.Run(() => _layoutReader.TryBuildProfileFromTableHeaders(copiedPdf));

            UpdateBusy("Detecting supplier…", "Checking saved supplier identity, fingerprints and proven invoice layouts.");
            await Dispatcher.Yield(DispatcherPriority.Render);
            // The header lookup runs first. The slower lookup on the PDF runs only when the header
            // finds no supplier.
            SupplierProfile? matchedSupplier = Suppliers.FindByHeader(session.Header);
            matchedSupplier ??= await Task.Run(() => Suppliers.FindBestMatch(copiedPdf, session.Header));

            // Learned patterns are searched only when no supplier was identified by header or PDF.
            if (matchedSupplier == null)
            {
                UpdateBusy("Checking learned invoice patterns…", "Trying previously approved layouts against this invoice; only a strong, unambiguous read will be reused.");
                await Dispatcher.Yield(DispatcherPriority.Render);

                var patternMatch = await Task.Run(() => Suppliers.FindPatternByReadQuality(
                    copiedPdf,
                    detectedLayout,
                    session.Candidates,
                    session.Header,
                    _layoutReader));

                if (patternMatch != null)
                {
                    matchedSupplier = patternMatch.Supplier;
                    reusedPattern = patternMatch.Pattern;

                    // The pattern is marked as used whenever it identifies the supplier, even if
                    // its rows are not adopted below.
                    Suppliers.MarkInvoicePatternUsed(reusedPattern);

                    // The remembered rows replace the automatic ones only when they score more
                    // than 2.0 points higher and the automatic read is not protected. For example,
                    // automatic 80 against remembered 82.5 is adopted, while 80 against 82 is not.
                    double rememberedQuality = InvoiceReadQuality.Score(patternMatch.Items, session.Header);

                    // A saved learned pattern can recover difficult multi-line product names, but it is never
                    // allowed to reduce the quality of the normal automatic read.
                    if (!protectAutomaticRead && rememberedQuality > automaticReadQuality + 2.0)
                    {
                        session.LayoutProfile = patternMatch.Layout;
                        session.Candidates = patternMatch.Items;
                        automaticReadQuality = rememberedQuality;
                        usedRememberedLayout = true;
                        UpdateBusy("Learned invoice pattern accepted", $"{session.Candidates.Count} product rows read more accurately using a previously approved layout.");
                    }
                    else
                    {
                        // Shows the kept automatic score rounded to a whole percent.
                        UpdateBusy("Supplier pattern recognized", $"Supplier identified from saved layout • keeping the stronger automatic {automaticReadQuality:0}% product read.");
                    }

                    await Dispatcher.Yield(DispatcherPriority.Render);
                }
            }

            // The supplier may come from the header, the PDF match or the learned-pattern match.
            // Each path gets the learned invoice number and the supplier details.
            if (matchedSupplier != null)
            {
                // The current invoice number is passed in so that ReadLearnedInvoiceNumber has the
                // automatic value to work from.
                session.Header.InvoiceNumber = Suppliers.ReadLearnedInvoiceNumber(
                    matchedSupplier,
                    copiedPdf,
                    session.Header.InvoiceNumber);

                Suppliers.Apply(matchedSupplier, session.Header);

                // This runs only when no learned pattern has been weighed yet and the automatic
                // read is not protected. A strong automatic read is never overwritten by a saved
                // supplier pattern.
                if (reusedPattern == null && !protectAutomaticRead)
                {
                    UpdateBusy("Checking saved invoice layout…", "Looking for column positions you previously approved for this supplier.");
                    await Dispatcher.Yield(DispatcherPriority.Render);
                    reusedPattern = Suppliers.FindBestInvoicePattern(matchedSupplier, detectedLayout);

                    if (reusedPattern != null)
                    {
                        // The saved pattern supplies the column layout. The number format comes
                        // from this invoice's header, and when headers were detected, the first
                        // item's page and top position come from this invoice.
                        InvoiceLayoutProfile remembered = CloneInvoiceLayout(reusedPattern.Layout);
                        remembered.NumberFormatMode = session.Header.NumberFormatMode;
                        if (detectedLayout != null)
                        {
                            remembered.FirstItemPage = detectedLayout.FirstItemPage;
                            remembered.FirstItemTop = detectedLayout.FirstItemTop;
                        }

                        UpdateBusy("Saved invoice layout found", "Reading item name, origin, quantity, weight and value using your approved supplier pattern.");
                        await Dispatcher.Yield(DispatcherPriority.Render);
                        var rememberedItems = await Task.Run(() => _layoutReader.Read(copiedPdf, remembered));

                        // The remembered rows are adopted only when RememberedLayoutIsSafe accepts
                        // them against the automatic candidates. Otherwise reusedPattern is
                        // cleared, usedRememberedLayout stays false, and the automatic rows
                        // remain.
                        if (InvoiceReadQuality.RememberedLayoutIsSafe(rememberedItems, session.Candidates, session.Header))
                        {
                            session.LayoutProfile = remembered;
                            session.Candidates = rememberedItems;
                            usedRememberedLayout = true;
                            // In this branch the pattern is marked used only after its rows are
                            // accepted.
                            Suppliers.MarkInvoicePatternUsed(reusedPattern);
                            UpdateBusy("Saved invoice layout accepted", $"{rememberedItems.Count} product rows read using the supplier pattern.");
                            await Dispatcher.Yield(DispatcherPriority.Render);
                        }
                        else
                        {
                            reusedPattern = null;
                            UpdateBusy("Saved layout did not match this invoice", "Automatic invoice reading will be used instead.");
                            await Dispatcher.Yield(DispatcherPriority.Render);
                        }
                    }
                }
            }
            // Stores the picked file's name, because analysis ran on the working copy.
            session.OriginalPdfName = Path.GetFileName(dialog.FileName);
            UpdateBusy("Cleaning invoice rows…", "Loading learned ignore rules and removing headers, totals, notes and other non-product lines.");
            // IgnoredLines.Apply removes non-product rows and returns how many it removed. The
            // status line reports that count.
            int autoIgnored = await Task.Run(() => IgnoredLines.Apply(session));
            // The new session becomes active only after reading has succeeded. Both confirmations
            // and the review flag are reset, so this invoice needs its own setup and review.
            _session = session;
            _invoiceDetailsConfirmed = false;
            _declarationDetailsConfirmed = false;
            _reviewPrepared = false;

            UpdateBusy("Preparing invoice preview…", "Opening the PDF so you can verify the detected details.");
            await Dispatcher.Yield(DispatcherPriority.Render);
            LoadSessionIntoUi();
            UpdateWorkflowState();
            HideBusy();

            // When setup is not confirmed, the import stops here. CompleteSetup_Click later
            // continues through PrepareProductReviewAsync.
            if (!await RunRequiredSetupAsync())
            {
                StatusText.Text = "Invoice loaded • required setup is not confirmed yet.";
                UpdateWorkflowState();
                return;
            }
            int autoApproved = await PrepareProductReviewAsync();

            // needCheck counts rows read with confidence above 0 and below 80, so rows with
            // confidence 0 are not included. For example, confidences 0, 45 and 92 give one row to
            // check.
            StatusText.Text = _session.Candidates.Count == 0
                ? "Invoice loaded, but no product rows were confidently detected."
                : $"Read {_session.Candidates.Count} products" +
                  (_session.Candidates.Count(x => x.DetectionConfidence > 0 && x.DetectionConfidence < 80) is var needCheck && needCheck > 0 ? $" • {needCheck} need reading check" : "") +
                  $" • {autoApproved} previously approved automatically" +
                  (matchedSupplier != null
                    ? " • supplier: " + matchedSupplier.Name
                    : "") +
                  (usedRememberedLayout
                    ? " • saved invoice layout reused"
                    : "") +
                  (autoIgnored > 0 ? $" • {autoIgnored} non-product rows ignored" : "") +
                  ".";
            UpdateWorkflowState();
        }
        catch (Exception ex)
        {
            // Any failure in the pipeline shows its message in a dialog. A failure after the
            // session was assigned leaves that session loaded.
            ModernDialog.Show(this, ex.Message, "Invoice analysis", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            HideBusy();
        }
    }

    /// <summary>
    /// Copies the session header into the controls and resets page, zoom and marker views.
    /// _suppressEvents stays true throughout, so change handlers can ignore these assignments, and
    /// it is reset in finally.
    /// </summary>
    private void LoadSessionIntoUi()
    {
        if (_session == null) return;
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
            CurrencyText.Text = h.Currency;
            TermsText.Text = h.TermsOfDelivery;
            PeriodText.Text = h.Period;
            ConsignmentText.Text = h.CountryOfConsignment;
            NatureText.Text = h.NatureOfTransaction;
            TransportText.Text = h.ModeOfTransport;
            // Invariant culture always writes a decimal point, and "0.##" allows at most two
            // decimals: 12.5 becomes "12.5" and 3 becomes "3".
            FreightText.Text = h.FreightOrInsurance.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            FreightModeCombo.SelectedItem = h.FreightMode;
            // When the header's freight mode selects nothing in the combo, the review option is
            // selected instead.
            if (FreightModeCombo.SelectedItem == null) FreightModeCombo.SelectedItem = "Transport treatment needs review";
            FreightDetectionText.Text = h.FreightDetectionText;
            GrossWeightText.Text = h.GrossWeight.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            CalibrationStatusText.Text = DescribeLayout(_session.LayoutProfile);
            // Page index, current page and zoom are reset before rendering, so leftover values
            // from an earlier invoice are not applied to this PDF.
            _recordedPageIndex = 0;
            RebindRecorded();
            _preview.Open(_session.PdfPath);
            _currentPdfPage = 1;
            _previewZoom = 1;
            RenderAllPages();
            ShowCurrentCandidate();
            UpdateFreightModeState();
            RefreshTotals();
        }
        finally { _suppressEvents = false; }
    }

    /// <summary>
    /// Convenience overload that applies suggestions to the active session without progress
    /// reporting.
    /// </summary>
    private void ApplyCnSuggestions()
    {
        if (_session == null) return;
        ApplyCnSuggestions(_session, progress: null);
    }

    /// <summary>
    /// Called on a worker thread from PrepareProductReviewAsync. It writes only to the session's
    /// candidate objects and reports progress for each item.
    /// </summary>
    private void ApplyCnSuggestions(InvoiceSession session, IProgress<CnMatchProgress>? progress = null)
    {
        // The supplier key is the VAT number, or the supplier name when the VAT number is blank.
        // ShowCurrentCandidate builds the same key for locked mappings.
        string supplierKey = string.IsNullOrWhiteSpace(session.Header.SupplierVatNumber)
            ? session.Header.SupplierName
            : session.Header.SupplierVatNumber;

        for (int i = 0; i < session.Candidates.Count; i++)
        {
            var item = session.Candidates[i];
            // Builds the label used in progress messages: a blank description at index 2 becomes
            // "Item 3", and text longer than 40 characters is cut to 40 plus an ellipsis.
            string itemName = string.IsNullOrWhiteSpace(item.Description) ? $"Item {i + 1}" : item.Description.Trim();
            if (itemName.Length > 40) itemName = itemName[..40] + "…";

            // The first two reports pass i, the number of items finished before this one. The
            // final report passes i + 1, so the count reaches the total after the last item.
            progress?.Report(new CnMatchProgress(
                i,
                session.Candidates.Count,
                $"CN matching • item {i + 1} of {session.Candidates.Count}",
                $"Reading product: {itemName}"));

            var groceryInterpretation = GroceryProductInterpreter.Interpret(item.Description, item.Quantity, item.CountryOfOrigin);
            item.InterpretedDescription = groceryInterpretation.UnderstoodAs;
            item.PackUnderstanding = groceryInterpretation.PackSummary;
            item.WeightInferenceText = groceryInterpretation.WeightExplanation;
            // The estimated mass fills in only when the read mass is zero or negative.
            // NetMassCalculatedFromPack records that the value was calculated rather than read.
            if (item.NetMass <= 0 && groceryInterpretation.EstimatedNetMassKg > 0)
            {
                item.NetMass = groceryInterpretation.EstimatedNetMassKg;
                item.NetMassCalculatedFromPack = true;
            }

            progress?.Report(new CnMatchProgress(
                i,
                session.Candidates.Count,
                $"Checking CN • item {i + 1} of {session.Candidates.Count}",
                $"Product wording ready: {itemName} • checking your exact approvals and CN catalogue."));

            var suggestion = Cn.Suggest(supplierKey, item.Description, groceryInterpretation);
            if (suggestion != null)
            {
                item.SuggestedCnCode = suggestion.Code;
                item.SuggestedCnDescription = suggestion.Description;
                item.SuggestedCnSource = suggestion.Source;
                item.SuggestionScore = suggestion.Score;

                // A non-blank interpretation from the suggestion replaces the grocery
                // interpreter's wording.
                if (!string.IsNullOrWhiteSpace(suggestion.InterpretedAs))
                    item.InterpretedDescription = suggestion.InterpretedAs;

                // A null description becomes empty, and text longer than 70 characters is
                // shortened for the progress message.
                string catalogueText = suggestion.Description ?? "";
                if (catalogueText.Length > 70) catalogueText = catalogueText[..70] + "…";

                progress?.Report(new CnMatchProgress(
                    i + 1,
                    session.Candidates.Count,
                    $"CN ready • item {i + 1} of {session.Candidates.Count} • {suggestion.Code}",
                    string.IsNullOrWhiteSpace(catalogueText)
                        ? $"Matched {itemName}"
                        : $"{itemName} → {catalogueText}"));
            }
            else
            {
                progress?.Report(new CnMatchProgress(
                    i + 1,
                    session.Candidates.Count,
                    $"CN check complete • item {i + 1} of {session.Candidates.Count}",
                    $"No automatic CN suggestion for: {itemName} • this item will remain for review."));
            }
        }
    }

    /// <summary>
    /// Renders the candidate at CurrentCandidateIndex, or the end-of-pass summary when the index is
    /// past the last row.
    /// </summary>
    private void ShowCurrentCandidate()
    {
        // Popups belong to the previously shown row, so they are closed before another row or the
        // summary is displayed.
        if (WeightCalculatorPopup != null) WeightCalculatorPopup.IsOpen = false;
        if (CnSearchPopup != null) CnSearchPopup.IsOpen = false;
        // A marker fix belongs to the row it started on, so it ends when a row is shown.
        if (_markerFixMode) EndMarkerFix("Marker correction cancelled.");
        if (_session == null || _session.Candidates.Count == 0)
        {
            ClearCurrentItem();
            ShowMarker(null, 0);
            return;
        }

        // A negative index is moved to 0. An index at or beyond the count means the forward pass
        // has finished.
        if (_session.CurrentCandidateIndex < 0) _session.CurrentCandidateIndex = 0;
        if (_session.CurrentCandidateIndex >= _session.Candidates.Count)
        {
            ClearCurrentItem();
            ShowMarker(null, 0);
            // A row counts as ready when a recorded line refers to its Id. Deferred ids are
            // de-duplicated and counted only while still unrecorded.
            var readyIds = _session.RecordedLines.Select(x => x.SourceCandidateId).ToHashSet();
            int remainingUnchecked = _session.Candidates.Count(x => !readyIds.Contains(x.Id));
            int deferredRemaining = _session.PendingCandidateIds.Distinct().Count(id => !readyIds.Contains(id));
            CurrentItemText.Text = remainingUnchecked > 0 ? "Forward review pass complete" : "Product review complete";
            CurrentItemSourceText.Text = remainingUnchecked > 0
                ? $"{remainingUnchecked} row(s) are still not approved. Use Last skipped or export the approved rows now."
                : "All detected product rows are approved. Check the result below and export when ready.";
            ProgressText.Text = $"{_session.Candidates.Count} read • {_session.RecordedLines.Count} ready" +
                                (deferredRemaining > 0 ? $" • {deferredRemaining} later" : "");
            StatusText.Text = remainingUnchecked > 0
                ? "Review pass finished without moving backwards. Export will list every unapproved row and still allow a partial file."
                : "All products are approved and ready for export.";
            // Header fields are read back from the UI before totals are recalculated for the
            // summary.
            SyncHeaderFromUi();
            RefreshTotals();
            UpdateActionButtonStates();
            return;
        }

        var item = _session.Candidates[_session.CurrentCandidateIndex];
        _suppressEvents = true;
        try
        {
            // A recorded line for this row takes precedence over the candidate's read values. In
            // that case the button says Update and Cancel is shown.
            var existing = _session.RecordedLines.FirstOrDefault(x => x.SourceCandidateId == item.Id);

            DescriptionText.Text = existing?.Description ?? item.Description;
            // Origin comes from the recorded line, then the candidate, then the layout's shared
            // origin when every item has the same origin, and otherwise is left empty.
            OriginText.Text = existing?.CountryOfOrigin ?? (!string.IsNullOrWhiteSpace(item.CountryOfOrigin) ? item.CountryOfOrigin :
                (_session.LayoutProfile.OriginMode == "Same origin for all items" ? _session.LayoutProfile.SameOrigin : ""));
            QuantityText.Text = item.Quantity > 0
                ? item.Quantity.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
                : "";
            InvoiceValueText.Text = (existing?.InvoiceValue ?? item.InvoiceValue).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            NetMassText.Text = (existing?.NetMass ?? item.NetMass).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            // CN comes from the recorded line, then the code the user selected, then the suggested
            // code.
            SelectedCnText.Text = existing?.CnCode ?? (!string.IsNullOrWhiteSpace(item.SelectedCnCode) ? item.SelectedCnCode : item.SuggestedCnCode);
            CnSearchText.Text = "";

            if (existing != null)
            {
                AllocatedFreightText.Text = existing.AllocatedFreight.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
                StatValueText.Text = existing.StatisticalValue.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
                RecordItemButton.Content = "Update";
                CancelEditButton.Visibility = Visibility.Visible;
            }
            else
            {
                RecordItemButton.Content = "Approve";
                CancelEditButton.Visibility = Visibility.Collapsed;
            }

            SuggestionCodeText.Text = string.IsNullOrWhiteSpace(item.SuggestedCnCode) ? "No suggestion" : item.SuggestedCnCode;
            SuggestionSourceText.Text = string.IsNullOrWhiteSpace(item.SuggestedCnSource) ? "No exact user-approved name • manual approval required" : item.SuggestedCnSource;
            SuggestionSourceText.Foreground = CnSourceBrush(item.SuggestedCnSource);
            SuggestionDescriptionText.Text = string.IsNullOrWhiteSpace(item.SuggestedCnDescription) ? "Search for the correct CN" : item.SuggestedCnDescription;
            UseSuggestionButton.IsEnabled = !string.IsNullOrWhiteSpace(item.SuggestedCnCode);

            // Explain how a generic grocery description was understood.
            InterpretationText.Text = string.IsNullOrWhiteSpace(item.InterpretedDescription) ? "" : "Understood as: " + item.InterpretedDescription;
            var understandingParts = new List<string>();
            if (!string.IsNullOrWhiteSpace(item.PackUnderstanding)) understandingParts.Add("Pack: " + item.PackUnderstanding);
            if (!string.IsNullOrWhiteSpace(item.WeightInferenceText)) understandingParts.Add(item.WeightInferenceText);
            PackUnderstandingText.Text = string.Join("  •  ", understandingParts);

            string supplierKey = string.IsNullOrWhiteSpace(_session.Header.SupplierVatNumber)
                ? _session.Header.SupplierName
                : _session.Header.SupplierVatNumber;
            // The badge shows a saved CN only for an exact locked mapping of this supplier key and
            // description.
            var lockedMapping = Cn.GetExactLockedMapping(supplierKey, item.Description);
            LockedCnBadge.Text = lockedMapping == null ? "" : "Saved CN " + lockedMapping.Code;

            CurrentItemText.Text = item.Description;
            string deferredMarker = _session.PendingCandidateIds.Contains(item.Id) ? " • DO LATER" : "";
            string qtyPart = item.Quantity > 0 ? $" • qty {item.Quantity:0.###}" : " • qty ?";
            string readPart = item.DetectionConfidence > 0 ? $" • read {item.DetectionConfidence:0}%" : "";
            CurrentItemSourceText.Text = $"Invoice line {item.SourceOrder}{qtyPart} • value {item.InvoiceValue:N2} • net {item.NetMass:N2} kg{readPart}{deferredMarker}";
            ItemCounterText.Text = $"Row {item.SourceOrder}  •  {_session.CurrentCandidateIndex + 1} / {_session.Candidates.Count}";

            int doneCount = _session.RecordedLines.Count;
            int deferredCount = _session.PendingCandidateIds.Distinct().Count();
            // For example, 10 read, 4 ready and 3 later leaves 3 to review. Math.Max keeps the
            // result at 0 when deferred ids overlap recorded rows and the subtraction would go
            // negative.
            int remainingCount = Math.Max(0, _session.Candidates.Count - doneCount - deferredCount);
            ProgressText.Text = $"{_session.Candidates.Count} read • {doneCount} ready • {remainingCount} review" + (deferredCount > 0 ? $" • {deferredCount} later" : "");
        }
        finally { _suppressEvents = false; }
        // Runs after _suppressEvents is reset. The argument is true when no recorded line exists
        // yet for this row.
        UpdateCurrentTransportBreakdown(_session.RecordedLines.All(x => x.SourceCandidateId != item.Id));
        RefreshCnSearch();
        ShowMarker(item.Marker, item.SourceOrder);
        UpdateActionButtonStates();
    }

    /// <summary>
    /// Opens the weight calculator for the current row only. Without a valid current row, it shows
    /// a notice instead.
    /// </summary>
    private void WeightCalculator_Click(object sender, RoutedEventArgs e)
    {
        if (_session == null || _session.CurrentCandidateIndex < 0 || _session.CurrentCandidateIndex >= _session.Candidates.Count)
        {
            ModernDialog.Show(this, "Select an invoice item first.", "Weight calculator", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var item = _session.Candidates[_session.CurrentCandidateIndex];
        _suppressEvents = true;
        try
        {
            // Factor A is prefilled with the row's quantity, or left empty when the quantity is
            // zero or less.
            WeightFactorAText.Text = item.Quantity > 0
                ? item.Quantity.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
                : "";
            WeightFactorBText.Text = "";
            WeightCalculationResultText.Text = "Result: — kg";
            UseWeightCalculationButton.IsEnabled = false;
            // The result is reset and the Use button disabled, so an earlier row's calculation
            // cannot be applied to this row.
            _weightCalculationResult = 0;
        }
        finally { _suppressEvents = false; }

        WeightCalculatorPopup.IsOpen = true;
        // Focus is queued at Input priority so it runs after the popup opens, which leaves factor
        // B selected and ready for typing.
        Dispatcher.BeginInvoke(() =>
        {
            WeightFactorBText.Focus();
            WeightFactorBText.SelectAll();
        }, DispatcherPriority.Input);
    }
}
