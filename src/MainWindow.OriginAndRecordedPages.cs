/*
 * Manages the origin-country field, the CN code box, header field edits and the paged list of
 * recorded lines in the main window. Committing a country writes its code to the text box and to
 * the session's current candidate, then resyncs the header. Restoring puts back the code saved at
 * the last commit. The recorded list is rebuilt from the session, renumbered by candidate source
 * order, sorted, and shown nine lines per page. _updatingOriginCountry is set around programmatic
 * origin edits, and _suppressEvents makes the CN and header handlers return early.
 */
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
        // The flag is cleared in finally, so it does not stay set if a step throws.
        _updatingOriginCountry = true;
        try
        {
            OriginText.Text = country.Code;
            OriginText.CaretIndex = OriginText.Text.Length;
            // Remembers the committed code so RestoreOriginCountryBeforeEdit can return to it
            // later.
            _originCountryBeforeEdit = country.Code;
            OriginCountryPopup.IsOpen = false;
            // The candidate is only updated when a session exists and the index is in range;
            // otherwise only the UI and header change.
            if (_session != null && _session.CurrentCandidateIndex >= 0 && _session.CurrentCandidateIndex < _session.Candidates.Count)
                _session.Candidates[_session.CurrentCandidateIndex].CountryOfOrigin = country.Code;
            SyncHeaderFromUi();
            StatusText.Text = $"Origin set to {country.Name} ({country.Code}).";
        }
        finally
        {
            _updatingOriginCountry = false;
        }

        // Focus moves only after the flag is cleared.
        if (returnFocus)
        {
            OriginText.Focus();
            OriginText.SelectAll();
        }
    }

    private void RestoreOriginCountryBeforeEdit(bool returnFocus = true)
    {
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

    /// <summary>
    /// Matches on code or name, ignoring case and surrounding spaces, so " de " matches a code
    /// "DE"; the first match wins, and no match gives null.
    /// </summary>
    private static OriginCountryOption? FindExactOriginCountry(string? text)
    {
        var value = (text ?? "").Trim();
        return OriginCountryOptions.FirstOrDefault(country =>
            country.Code.Equals(value, StringComparison.OrdinalIgnoreCase) ||
            country.Name.Equals(value, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Empty or unknown text gives "" instead of null.
    /// </summary>
    private static string NormalizeOriginCode(string? text)
        => FindExactOriginCountry(text)?.Code ?? "";

    private void SelectedCn_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressEvents) return;
        var digits = DigitsOnly(SelectedCnText.Text);
        // The result is cut to its first eight characters, so a ten-digit string keeps only its
        // first eight digits.
        if (digits.Length > 8) digits = digits[..8];
        // Writes back only when the text differs, and sets _suppressEvents so this handler ignores
        // its own change.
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

    private void RebindRecorded(bool showLastPage = false)
    {
        _recorded.Clear();
        if (_session != null)
        {
            // ToDictionary throws if two candidates share an Id.
            var sourceOrderByCandidateId = _session.Candidates.ToDictionary(x => x.Id, x => x.SourceOrder);
            foreach (var line in _session.RecordedLines)
            {
                // A line keeps its LineNo when its candidate is missing or has a source order of 0
                // or less.
                if (sourceOrderByCandidateId.TryGetValue(line.SourceCandidateId, out var sourceOrder) && sourceOrder > 0)
                    line.LineNo = sourceOrder;
            }
            // Lines with LineNo 0 or less sort last, and ties are ordered by description.
            _session.RecordedLines = _session.RecordedLines
                .OrderBy(x => x.LineNo <= 0 ? int.MaxValue : x.LineNo)
                .ThenBy(x => x.Description)
                .ToList();

            foreach (var line in _session.RecordedLines)
                _recorded.Add(line);
        }

        RenderReadyHighlights();

        // For example, 19 lines give ceiling(2.11) = 3 pages, and 0 lines still give 1 page.
        var pageCount = Math.Max(1, (int)Math.Ceiling(_recorded.Count / 9.0));
        if (showLastPage)
            _recordedPageIndex = pageCount - 1;
        // Clamping keeps the index valid after the list shrinks.
        _recordedPageIndex = Math.Clamp(_recordedPageIndex, 0, pageCount - 1);
        RefreshRecordedPage();
        RefreshTotals();
    }

    private void SetRecordedPageText(string text)
    {
        // If no element with that name is found, the label is left unchanged.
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
        // Selects the page's last row, or clears the selection when the page is empty.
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
        // Uses the same page count as RefreshRecordedPage, so Next stops at the last page.
        var pageCount = Math.Max(1, (int)Math.Ceiling(_recorded.Count / 9.0));
        if (_recordedPageIndex >= pageCount - 1) return;
        _recordedPageIndex++;
        RefreshRecordedPage();
    }
}
