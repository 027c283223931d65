/*
 * Moves the PDF marker through the extracted candidate rows, reopens recorded or skipped rows for
 * editing, and runs a slider for tuning one recorded line's statistical value. The navigation
 * handlers change _session.CurrentCandidateIndex and then call ShowCurrentCandidate, which loads
 * that row. Selecting a recorded grid row calls ConfigureStatisticalAdjustment, which sets the
 * slider range from the invoice target plus the configured rounding allowance. Moving the slider
 * redraws the preview, and Apply checks the same limits again before it writes the value.
 * _configuringStatisticalSlider is shared between these steps and stops preview updates while the
 * slider range is being set.
 */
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
        // Any marker correction in progress is cancelled before the index changes, so it never
        // applies to a different row.
        if (_markerFixMode)
        {
            EndMarkerFix("Marker correction cancelled.");
        }

        if (_session == null || _session.Candidates.Count == 0)
        {
            return;
        }

        // An index past the end, for example after the last row was recorded, jumps straight to
        // the last candidate. Otherwise the index steps back one and stops at 0.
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

        // A negative index, meaning no row is shown yet, opens the first row. Otherwise the index
        // steps forward one and stops at the last row.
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

        // A skipped row is a pending id that has no recorded line and still exists among the
        // candidates. LastOrDefault takes the latest such id in pending order.
        var recordedIds = _session.RecordedLines.Select(x => x.SourceCandidateId).ToHashSet();
        var lastSkippedId = _session.PendingCandidateIds
            .LastOrDefault(id => !recordedIds.Contains(id) && _session.Candidates.Any(x => x.Id == id));
        // Guid.Empty means no skipped row was found. The button states are refreshed so the button
        // can reflect that.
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
        // The selected line's own value is left out here, so the slider maximum is the room left
        // for this line alone. Example: target 1000, allowance 2, other lines summing to 700 gives
        // a maximum of floor(1002 - 700) = 302.
        var currentTotal = _session.RecordedLines
            .Where(x => x.SourceCandidateId != line.SourceCandidateId)
            .Sum(x => x.StatisticalValue);
        var allowedMaximum = approvedTarget + maximumIncrease;
        // The lower bound is the invoice value rounded half away from zero, and it never goes
        // below 0.
        var sliderMinimum = Math.Max(0m, Math.Round(line.InvoiceValue, 0, MidpointRounding.AwayFromZero));
        var sliderMaximum = Math.Max(sliderMinimum, Math.Floor(allowedMaximum - currentTotal));
        var netMass = StatisticalValueService.RoundNetMassForNso(line.NetMass);
        // Apply rejects a statistical value equal to the rounded net mass, so the minimum moves up
        // by one when the two coincide. Other slider positions can still land on the net mass.
        if (sliderMinimum == netMass)
        {
            sliderMinimum++;
        }

        // When the other lines already use up the allowance, the maximum is raised to the minimum
        // so the range never inverts.
        if (sliderMaximum < sliderMinimum)
        {
            sliderMaximum = sliderMinimum;
        }

        // Setting Minimum, Maximum and Value raises ValueChanged. The flag makes those events skip
        // the preview, which then runs once at the end.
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

        // The slider holds a double, so it is rounded to a whole number the same way Apply rounds
        // it.
        var proposedValue = (decimal)Math.Round(StatisticalValueSlider.Value, 0, MidpointRounding.AwayFromZero);
        var currentTotal = _session.RecordedLines.Sum(x => x.StatisticalValue);
        var proposedTotal = currentTotal - line.StatisticalValue + proposedValue;
        var approvedTarget = GetApprovedStatisticalTarget();
        var variance = proposedTotal - approvedTarget;
        var totalImpact = proposedTotal - currentTotal;
        // Only overshoot above the target is tested, so any total below the target counts as
        // within the limit. A negative setting is treated as 0.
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
        // The target is the ceiling of the invoice values plus allocated freight over all recorded
        // lines. Example: 999.20 gives 1000. It is 0 with no session.
        return Math.Ceiling(_session?.RecordedLines.Sum(x => x.InvoiceValue + x.AllocatedFreight) ?? 0m);
    }

    private void ApplyStatisticalAdjustment_Click(object sender, RoutedEventArgs e)
    {
        if (_session == null || RecordedGrid.SelectedItem is not IntrastatLine line)
        {
            return;
        }

        // Both rules are checked again here because the slider range alone does not guarantee
        // them: the raised maximum or an unadjusted slider can break either one.
        var proposedValue = (decimal)Math.Round(StatisticalValueSlider.Value, 0, MidpointRounding.AwayFromZero);
        if (proposedValue == StatisticalValueService.RoundNetMassForNso(line.NetMass))
        {
            ModernDialog.Show(this, "Statistical value cannot equal net mass. Choose another whole value.",
                "Statistical value", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var proposedTotal = _session.RecordedLines.Sum(x => x.StatisticalValue) - line.StatisticalValue + proposedValue;
        if (proposedTotal - GetApprovedStatisticalTarget() > Math.Max(0m, _settings.MaxStatisticalRoundingDifference))
        {
            ModernDialog.Show(this, "This would exceed your allowed final rounding difference. Choose a lower whole value.",
                "Statistical value", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        line.StatisticalValue = proposedValue;
        // The line is marked as manually adjusted so that Reset can clear the mark later.
        line.StatisticalValueManuallyAdjusted = true;
        RefreshTotals();
        // The grid re-reads its rows so the edited value and the totals show.
        RecordedGrid.Items.Refresh();
        // The slider range depends on the recorded totals, so it is rebuilt after the change.
        ConfigureStatisticalAdjustment();
        StatusText.Text = $"Row {line.LineNo} statistical value adjusted safely. The invoice rounding limit is still respected.";
    }

    private void ResetStatisticalAdjustment_Click(object sender, RoutedEventArgs e)
    {
        if (RecordedGrid.SelectedItem is not IntrastatLine line)
        {
            return;
        }

        // The mark is cleared before the recalculation runs, so the reset takes effect in that
        // pass.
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

        // A recorded line points back to its source candidate by id. If that candidate no longer
        // exists, the edit stops with a warning.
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

    private void ReaderSetup_Click(object sender, RoutedEventArgs e)
    {
        // The reader setup opens only after EnsureRequiredSetup reports success.
        if (!EnsureRequiredSetup())
        {
            return;
        }

        OpenReaderSetup();
    }
}
