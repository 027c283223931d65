using IntrastatInvoiceAssistant.Models;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace IntrastatInvoiceAssistant;

public partial class MainWindow
{
    private void OriginText_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Stores the value to restore if the edit is cancelled with Escape or left incomplete.
        _originCountryBeforeEdit = NormalizeOriginCode(OriginText.Text);
        // On focus an exact code shows the whole list, so another country can be picked instead of
        // only that code.
        RefreshOriginCountryResults(showAllForCode: true);
        OriginCountryPopup.IsOpen = _originCountryResults.Count > 0;

        var exact = OriginCountryOptions.FirstOrDefault(country => country.Code == _originCountryBeforeEdit);
        OriginCountryResultsList.SelectedItem = exact;
        if (exact != null) OriginCountryResultsList.ScrollIntoView(exact);
        OriginText.SelectAll();
    }

    private void OriginText_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Updates the item before the focus check, so programmatic origin changes still reach the
        // candidate.
        CurrentItemField_Changed(sender, e);
        if (_suppressEvents || _updatingOriginCountry || !OriginText.IsKeyboardFocusWithin) return;
        RefreshOriginCountryResults(showAllForCode: false);
        OriginCountryPopup.IsOpen = _originCountryResults.Count > 0;
    }

    private void RefreshOriginCountryResults(bool showAllForCode)
    {
        string query = OriginText.Text.Trim();
        IEnumerable<OriginCountryOption> results;
        // An empty query lists all countries; otherwise matches are ordered exact code, then names
        // starting with the query, then alphabetically.
        if (string.IsNullOrWhiteSpace(query) || (showAllForCode && OriginCountryOptions.Any(country => country.Code.Equals(query, StringComparison.OrdinalIgnoreCase))))
        {
            results = OriginCountryOptions;
        }
        else
        {
            results = OriginCountryOptions
                .Where(country => country.Code.StartsWith(query, StringComparison.OrdinalIgnoreCase) || country.Name.Contains(query, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(country => country.Code.Equals(query, StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(country => country.Name.StartsWith(query, StringComparison.OrdinalIgnoreCase))
                .ThenBy(country => country.Name, StringComparer.OrdinalIgnoreCase);
        }

        _originCountryResults.Clear();
        foreach (var country in results) _originCountryResults.Add(country);
        OriginCountryResultsList.ItemsSource = _originCountryResults;
        // The first entry is preselected so Enter without arrow keys takes the best match.
        OriginCountryResultsList.SelectedIndex = _originCountryResults.Count > 0 ? 0 : -1;
    }

    private void OriginText_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Down || e.Key == Key.Up)
        {
            if (_originCountryResults.Count == 0) return;
            OriginCountryPopup.IsOpen = true;
            int current = OriginCountryResultsList.SelectedIndex;
            // Down stops at the last entry; Up from the first entry, or with no selection, wraps
            // to the last.
            int next = e.Key == Key.Down
                ? Math.Min(_originCountryResults.Count - 1, current < 0 ? 0 : current + 1)
                : (current <= 0 ? _originCountryResults.Count - 1 : current - 1);
            OriginCountryResultsList.SelectedIndex = next;
            OriginCountryResultsList.ScrollIntoView(OriginCountryResultsList.SelectedItem);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter)
        {
            // An exactly typed country wins over the highlighted list entry.
            var exact = FindExactOriginCountry(OriginText.Text) ?? OriginCountryResultsList.SelectedItem as OriginCountryOption;
            if (exact != null) CommitOriginCountry(exact, closePopup: true);
            else ValidateAndCloseOriginCountry();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape)
        {
            RestoreOriginCountryBeforeEdit(selectText: true);
            e.Handled = true;
        }
    }

    private void OriginCountryResultsList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Walks up from the clicked element to its ListBoxItem, since the click may land on text
        // inside it.
        var source = e.OriginalSource as DependencyObject;
        while (source != null && source is not ListBoxItem) source = VisualTreeHelper.GetParent(source);
        if (source is not ListBoxItem item || item.DataContext is not OriginCountryOption country) return;
        CommitOriginCountry(country, closePopup: true);
        e.Handled = true;
    }

    private void OriginText_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Deferred so focus moving into the popup list is seen first; validation runs only if
        // focus really left the origin box.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!OriginText.IsKeyboardFocusWithin)
                ValidateAndCloseOriginCountry();
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void ValidateAndCloseOriginCountry()
    {
        // Skips validation while an origin is being committed, to avoid re-entering it.
        if (_updatingOriginCountry) return;
        var exact = FindExactOriginCountry(OriginText.Text);
        if (exact != null)
        {
            CommitOriginCountry(exact, closePopup: false);
            return;
        }

        // Text that is not an exact country is never kept; the earlier origin is restored and the
        // rejected text shown in the status.
        string rejected = OriginText.Text.Trim();
        RestoreOriginCountryBeforeEdit(selectText: false);
        if (!string.IsNullOrWhiteSpace(rejected))
            StatusText.Text = $"‘{rejected}’ is not a complete country. Choose a country from the Origin list.";
    }
}
