/*
 * Lists saved CN mappings from the catalog service and lets the user search them, correct a
 * mapping's product meaning, remap it to another 8-digit CN code, or delete it. Each change runs
 * its service call on a worker thread behind a busy overlay. It then reloads the full list from
 * the service and re-applies the current search text. _allItems holds the last loaded list and
 * _items the filtered view bound to the grid, so searching never calls the service.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using IntrastatInvoiceAssistant.Models;
using IntrastatInvoiceAssistant.Services;

namespace IntrastatInvoiceAssistant;

public partial class CnMappingsWindow : Window
{
    private readonly CnCatalogService _cn;
    /// <summary>
    /// Filtered subset bound to the grid; ApplyFilter refills this same collection rather than
    /// replacing the ItemsSource.
    /// </summary>
    private readonly ObservableCollection<LearnedCnMapping> _items = [];
    /// <summary>
    /// Complete result of the last reload and the source for every filter pass.
    /// </summary>
    private readonly List<LearnedCnMapping> _allItems = [];
    /// <summary>
    /// Loaded can fire more than once for a window, so this flag limits the initial load to the
    /// first time.
    /// </summary>
    private bool _loaded;

    public CnMappingsWindow(CnCatalogService cn)
    {
        InitializeComponent();
        _cn = cn;
        MappingsGrid.ItemsSource = _items;
        RetentionInfoText.Text = "  •  " + CnMappingRetentionOptions.Describe(_cn.MappingRetentionDays);
    }

    /// <summary>
    /// Exceptions are caught here because this async void handler has no caller to pass them to.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (_loaded) return;
        _loaded = true;
        try
        {
            await ReloadAsync("Loading saved CN mappings…");
        }
        catch (Exception ex)
        {
            ModernDialog.Show(this, ex.Message, "CN mappings", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ShowBusy(string status)
    {
        BusyStatusText.Text = status;
        BusyOverlay.Visibility = Visibility.Visible;
    }

    private void HideBusy() => BusyOverlay.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Fetches the mappings off the UI thread, replaces _allItems, re-filters with the current
    /// search text and updates the total count. The overlay is hidden even if the fetch throws, and
    /// the exception then goes to the caller.
    /// </summary>
    private async Task ReloadAsync(string status = "Refreshing saved CN mappings…")
    {
        ShowBusy(status);
        // Yields at background priority so the overlay can render before the fetch starts.
        await Dispatcher.Yield(DispatcherPriority.Background);
        try
        {
            // ToList runs inside Task.Run so enumerating the result also happens on the worker
            // thread.
            var items = await Task.Run(() => _cn.GetLearnedMappings().ToList());
            _allItems.Clear();
            _allItems.AddRange(items);
            ApplyFilter();
            // For example, 1 gives "1 saved mapping" and 1234 gives "1,234 saved mappings", with
            // the group separator taken from the current culture.
            MappingCountText.Text = $"{_allItems.Count:N0} saved mapping{(_allItems.Count == 1 ? "" : "s")}";
        }
        finally
        {
            HideBusy();
        }
    }

    /// <summary>
    /// Rebuilds _items from _allItems with a case-insensitive substring match on the trimmed search
    /// text; a blank query shows every item.
    /// </summary>
    private void ApplyFilter()
    {
        // The null checks let this run before the named controls are assigned.
        var query = MappingSearchText?.Text?.Trim() ?? "";
        IEnumerable<LearnedCnMapping> filtered = _allItems;
        if (!string.IsNullOrWhiteSpace(query))
        {
            filtered = filtered.Where(x => MappingContains(x, query));
        }

        _items.Clear();
        foreach (var item in filtered) _items.Add(item);
        if (FilteredCountText is not null)
        {
            var total = _allItems.Count;
            // For example, 3 matches out of 40 reads "3 of 40 shown"; with no query only the shown
            // count appears.
            FilteredCountText.Text = string.IsNullOrWhiteSpace(query)
                ? $"{_items.Count:N0} shown"
                : $"{_items.Count:N0} of {total:N0} shown";
        }
    }

    /// <summary>
    /// A mapping matches when any of these seven text fields contains the query.
    /// </summary>
    private static bool MappingContains(LearnedCnMapping mapping, string query)
    {
        return Contains(mapping.SourceLabel, query)
            || Contains(mapping.SupplierLabel, query)
            || Contains(mapping.OriginalItemText, query)
            || Contains(mapping.ItemKey, query)
            || Contains(mapping.InterpretedAs, query)
            || Contains(mapping.Code, query)
            || Contains(mapping.Description, query);
    }

    /// <summary>
    /// Null or blank fields never match.
    /// </summary>
    private static bool Contains(string value, string query)
        => !string.IsNullOrWhiteSpace(value) && value.Contains(query, StringComparison.OrdinalIgnoreCase);

    private void MappingSearch_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

    private void ClearSearch_Click(object sender, RoutedEventArgs e)
    {
        MappingSearchText.Clear();
        MappingSearchText.Focus();
    }

    /// <summary>
    /// The action panel is enabled only while a mapping is selected, and the meaning box is
    /// prefilled with the selected mapping's current interpretation for editing.
    /// </summary>
    private void MappingsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (MappingsGrid.SelectedItem is not LearnedCnMapping mapping)
        {
            MeaningText.Clear();
            MappingActionsPanel.IsEnabled = false;
            return;
        }

        MappingActionsPanel.IsEnabled = true;
        MeaningText.Text = string.IsNullOrWhiteSpace(mapping.InterpretedAs)
            ? ""
            : mapping.InterpretedAs;
    }

    /// <summary>
    /// Changes only the interpreted meaning; the confirmation then reports the CN code as
    /// unchanged.
    /// </summary>
    private async void CorrectMeaning_Click(object sender, RoutedEventArgs e)
    {
        if (MappingsGrid.SelectedItem is not LearnedCnMapping mapping)
        {
            ModernDialog.Show(this, "Select a mapping first.", "CN mappings", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var meaning = MeaningText.Text.Trim();
        if (string.IsNullOrWhiteSpace(meaning))
        {
            ModernDialog.Show(this,
                "Enter the correct product meaning, for example Ginger.",
                "Product meaning",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        try
        {
            // Read before the service call and the reload, so the message shows the code as it was
            // when the user acted.
            var savedCode = mapping.Code;
            ShowBusy("Saving the corrected product meaning…");
            await Dispatcher.Yield(DispatcherPriority.Background);
            await Task.Run(() => _cn.CorrectMappingMeaning(mapping, meaning));
            await ReloadAsync("Refreshing saved CN mappings…");

            // The reload replaces the list, so the corrected row is found by supplier key, item
            // key and CN year rather than by reference. If the current search hides it, the
            // selection is left alone.
            var corrected = _items.FirstOrDefault(x =>
                x.SupplierKey == mapping.SupplierKey &&
                x.ItemKey == mapping.ItemKey &&
                x.CnYear == mapping.CnYear);
            if (corrected is not null)
            {
                MappingsGrid.SelectedItem = corrected;
                MappingsGrid.ScrollIntoView(corrected);
            }

            ModernDialog.Show(this,
                "Product meaning corrected.\n\n" +
                $"CN {savedCode} remains unchanged.",
                "Meaning updated",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            ModernDialog.Show(this, ex.Message, "Product meaning", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // ReloadAsync hides the overlay on its own path, but this also covers a service call
            // that throws before the reload runs.
            HideBusy();
        }
    }

    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        if (MappingsGrid.SelectedItem is not LearnedCnMapping mapping)
        {
            ModernDialog.Show(this, "Select a mapping first.", "CN mappings", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Non-digits are stripped, so "0703 10 00" or "0703.10.00" both become 07031000, and
        // exactly eight digits must remain.
        var newCode = new string(NewCnText.Text.Where(char.IsDigit).ToArray());
        if (newCode.Length != 8)
        {
            ModernDialog.Show(this, "Enter an 8-digit CN code.", "CN mappings", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Remapping to the same code is refused before any confirmation prompt.
        if (newCode == mapping.Code)
        {
            ModernDialog.Show(this, "That CN is already saved for this item.", "CN mappings", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Only an explicit Yes proceeds; any other result cancels the remap.
        if (ModernDialog.Show(this,
                $"This mapping is currently confirmed as CN {mapping.Code}.\n\nRemap it to {newCode}?\n\nOnly this explicit action is allowed to change a confirmed CN.",
                "Remap confirmed CN?",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            ShowBusy("Remapping the selected product…");
            await Dispatcher.Yield(DispatcherPriority.Background);
            await Task.Run(() => _cn.UpdateMapping(mapping, newCode));
            await ReloadAsync("Refreshing saved CN mappings…");
            // Cleared only after a successful remap, so a failed attempt keeps the typed code for
            // another try.
            NewCnText.Clear();
        }
        catch (Exception ex)
        {
            ModernDialog.Show(this, ex.Message, "CN mappings", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            HideBusy();
        }
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (MappingsGrid.SelectedItem is not LearnedCnMapping mapping)
        {
            ModernDialog.Show(this, "Select a confirmed mapping first.", "Delete mapping", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Falls back to the item key when no original text was stored, so the prompt always names
        // the product somehow.
        var productName = string.IsNullOrWhiteSpace(mapping.OriginalItemText)
            ? mapping.ItemKey
            : mapping.OriginalItemText;
        var cnDescription = string.IsNullOrWhiteSpace(mapping.Description)
            ? "No CN description stored"
            : mapping.Description;
        var confirmation =
            $"Delete this confirmed product mapping?\n\n" +
            $"PRODUCT NAME\n{productName}\n\n" +
            $"CN / HS CODE\n{mapping.Code}\n\n" +
            $"CN DESCRIPTION\n{cnDescription}\n\n" +
            $"Warning: this removes the product's automatic approval memory. " +
            $"The same product will require manual approval again on a future invoice.";

        // Only an explicit Yes deletes; any other result leaves the mapping in place.
        if (ModernDialog.Show(this,
                confirmation,
                "Delete confirmed mapping?",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            ShowBusy("Removing the selected saved mapping…");
            await Dispatcher.Yield(DispatcherPriority.Background);
            // The deleted row disappears only through this reload, not by removing it from _items
            // directly.
            await Task.Run(() => _cn.DeleteMapping(mapping));
            await ReloadAsync("Refreshing saved CN mappings…");
        }
        catch (Exception ex)
        {
            ModernDialog.Show(this, ex.Message, "Delete mapping", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            HideBusy();
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
