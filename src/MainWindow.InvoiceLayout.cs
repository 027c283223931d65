/*
 * Applies a user-mapped column layout to the open invoice PDF: it re-reads the product rows,
 * reruns CN suggestions and auto-approval, then stores the layout against the supplier when a
 * supplier record can be saved. It also handles setting the country of origin, either prompted
 * after a layout is applied or opened directly. It reacts to freight and invoice value edits by
 * recomputing the transport breakdown and totals. The layout and origin methods work on the shared
 * _session and return early when it is null.
 */
using IntrastatInvoiceAssistant.Models;
using IntrastatInvoiceAssistant.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace IntrastatInvoiceAssistant;

public partial class MainWindow
{

    /// <summary>
    /// Checks run in order: the description column must be mapped first, then values need a line
    /// total or both quantity and unit price. For example, a line total with no quantity passes,
    /// but a quantity alone is rejected.
    /// </summary>
    private async void ApplyLayout_Click(object sender, RoutedEventArgs e)
    {
        if (_session == null) return;
        var profile = _session.LayoutProfile;
        if (!profile.HasDescription)
        {
            ModernDialog.Show(this, "First click ‘Set item name’, then click the description in the first real product row on the invoice.", "Invoice layout", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (!profile.HasLineValue && (!profile.HasQuantity || !profile.HasUnitPrice))
        {
            ModernDialog.Show(this, "Set either the line total column, or both quantity and unit price, so invoice values can be calculated.", "Invoice layout", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            await ShowBusyAndRenderAsync("Re-reading invoice using the selected layout…", "");
            // Reading runs on a worker thread while the busy overlay is shown.
            var candidates = await Task.Run(() => _layoutReader.Read(_session.PdfPath, profile));
            if (candidates.Count == 0)
            {
                ModernDialog.Show(this, "No item rows matched those column positions. Adjust the mappings and try again.", "Invoice layout", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Reader setup is queued at Background priority, so it opens after this handler
                // has returned and the finally block has hidden the busy overlay.
                Dispatcher.BeginInvoke(new Action(OpenReaderSetup), System.Windows.Threading.DispatcherPriority.Background);
                return;
            }
            // The new candidates replace the old ones, so recorded, skipped and pending state
            // keyed by the old candidate ids is cleared before ignore rules run and the index
            // returns to the first row.
            _session.Candidates = candidates;
            _session.RecordedLines.Clear();
            _session.SkippedCandidateIds.Clear();
            _session.PendingCandidateIds.Clear();
            IgnoredLines.Apply(_session);
            _session.CurrentCandidateIndex = 0;
            UpdateBusy("Preparing CN matching…", $"{_session.Candidates.Count} product rows will be checked one by one.");
            // Yielding at Render priority lets the new busy text paint before the long CN matching
            // starts.
            await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Render);
            var cnProgress = CreateCnMatchProgress(_session);
            await Task.Run(() => ApplyCnSuggestions(_session, cnProgress));
            // The origin prompt comes before auto-approval, and the approved count is reported in
            // the status text below.
            LoadSessionIntoUi();
            PromptOriginIfNeeded();
            int approved = AutoApprovePreviouslyApprovedItems();
            MoveToNextReviewItem(true);
            RebindRecorded(false);
            ShowCurrentCandidate();
            UpdateBusy("Saving supplier invoice pattern…", "Remembering these approved column positions for future invoices from this supplier.");
            await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Render);
            // A null result means no supplier record was saved, so the layout applies only to this
            // invoice and the message asks for a supplier name or VAT.
            var rememberedSupplier = Suppliers.SaveOrUpdate(_session.Header, _session.PdfPath);
            bool remembered = false;
            if (rememberedSupplier != null)
            {
                InvoiceLayoutProfile? signature = null;
                // The header-based signature is optional: any failure leaves it null, and the
                // pattern is still saved with the mapped profile.
                try { signature = await Task.Run(() => _layoutReader.TryBuildProfileFromTableHeaders(_session.PdfPath)); } catch { }
                Suppliers.SaveInvoicePattern(rememberedSupplier, profile, signature);
                remembered = true;
            }
            StatusText.Text = $"Mapping accepted and applied. {_session.Candidates.Count} product rows read • {approved} auto-approved" + (remembered ? " • supplier layout remembered." : ".");
            ModernDialog.Show(this,
                remembered
                    ? $"Mapping accepted and remembered for this supplier.\n\n{_session.Candidates.Count} product rows were read using your selected columns. Future matching invoices will reuse this layout automatically."
                    : $"Mapping accepted for this invoice.\n\n{_session.Candidates.Count} product rows were read. Add or confirm the supplier name/VAT to remember this layout for future invoices.",
                "Invoice mapping applied",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Any failure while reading, matching or saving is shown as an error. The finally
            // block hides the busy overlay on every path, early returns included.
            ModernDialog.Show(this, ex.Message, "Invoice layout", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { HideBusy(); }
    }

    private void OriginSetup_Click(object sender, RoutedEventArgs e)
    {
        ShowOriginSetup();
    }

    /// <summary>
    /// Prompts only when at least one row lacks a two-character origin and the mode is exactly
    /// "Read origin from invoice". For example, origins "DE" and "" lead to the prompt in that
    /// mode.
    /// </summary>
    private void PromptOriginIfNeeded()
    {
        if (_session == null || _session.Candidates.Count == 0) return;
        bool everyRowHasIsoOrigin = _session.Candidates.All(x => x.CountryOfOrigin.Length == 2);
        if (everyRowHasIsoOrigin) return;

        if (_session.LayoutProfile.OriginMode != "Read origin from invoice") return;
        ShowOriginSetup();
    }

    /// <summary>
    /// A cancelled dialog leaves the profile unchanged. Otherwise the chosen mode string decides
    /// the action: same origin overwrites every candidate, manual mode clears every origin, and
    /// column mode arms calibration with the "Origin" role. Any other mode only stores the setting.
    /// Auto-approval and navigation then rerun because origins may have changed.
    /// </summary>
    private void ShowOriginSetup()
    {
        if (_session == null) return;
        var dialog = new OriginSetupWindow { Owner = this };
        if (dialog.ShowDialog() != true) return;

        _session.LayoutProfile.OriginMode = dialog.SelectedMode;
        _session.LayoutProfile.SameOrigin = dialog.SameOrigin;

        if (dialog.SelectedMode == "Same origin for all items")
        {
            foreach (var item in _session.Candidates) item.CountryOfOrigin = dialog.SameOrigin;
            StatusText.Text = $"Origin {dialog.SameOrigin} will be used automatically for every item in this invoice.";
        }
        else if (dialog.SelectedMode == "Enter origin manually for each item")
        {
            foreach (var item in _session.Candidates) item.CountryOfOrigin = "";
            StatusText.Text = "Origin will be entered manually for each item.";
        }
        else if (dialog.SelectedMode == "Read origin from selected invoice column")
        {
            _calibrationRole = "Origin";
            PreviewSurface.Cursor = Cursors.Arrow;
            CalibrationStatusText.Text = "Click the origin/ISO code in the first real product row, then press ‘Read items using this layout’.";
            StatusText.Text = CalibrationStatusText.Text;
        }

        int approved = AutoApprovePreviouslyApprovedItems();
        MoveToNextReviewItem(true);
        RebindRecorded(false);
        ShowCurrentCandidate();
        RefreshTotals();
        // The count is appended only when something was approved.
        if (approved > 0) StatusText.Text += $" {approved} familiar items were approved automatically.";
    }

    /// <summary>
    /// Builds a new profile with the listed settings copied. Any property not listed keeps the new
    /// profile's default.
    /// </summary>
    private static InvoiceLayoutProfile CloneInvoiceLayout(InvoiceLayoutProfile p)
    {
        return new InvoiceLayoutProfile
        {
            IsEnabled = p.IsEnabled,
            FirstItemPage = p.FirstItemPage,
            FirstItemTop = p.FirstItemTop,
            DescriptionX = p.DescriptionX,
            OriginX = p.OriginX,
            QuantityX = p.QuantityX,
            NetMassX = p.NetMassX,
            UnitPriceX = p.UnitPriceX,
            LineValueX = p.LineValueX,
            OriginMode = p.OriginMode,
            SameOrigin = p.SameOrigin,
            NumberFormatMode = p.NumberFormatMode
        };
    }

    private void FreightMode_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Skipped while _suppressEvents is set. Otherwise the freight state is updated, then the
        // current breakdown and all recorded values are recalculated.
        if (_suppressEvents) return;
        UpdateFreightModeState();
        UpdateCurrentTransportBreakdown(true);
        RecalculateRecordedValues(true);
    }

    private void Freight_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressEvents) return;
        UpdateCurrentTransportBreakdown(true);
        RecalculateRecordedValues(true);
    }

    private void InvoiceValue_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Unlike the freight handlers, a value edit refreshes the totals but does not recalculate
        // the recorded values.
        if (_suppressEvents) return;
        UpdateCurrentTransportBreakdown(true);
        RefreshTotals();
    }
}
