/*
 * Edits the learned ignore rules through a grid bound to an in-memory copy. The constructor loads
 * the rules from AppStorage once, and each delete changes only that collection. Save then writes
 * the whole remaining list back and refreshes the count, so storage ends up holding exactly what
 * the grid shows.
 */
using System.Collections.ObjectModel;
using System.Windows;
using IntrastatInvoiceAssistant.Models;
using IntrastatInvoiceAssistant.Services;

namespace IntrastatInvoiceAssistant;

/// <summary>
/// Lists the learned ignore rules and deletes the selected ones or all of them; what is left is
/// saved back as the whole rule set.
/// </summary>
public partial class IgnoreRulesWindow : Window
{
    private readonly AppStorage _storage;
    private readonly ObservableCollection<IgnoredLineRule> _rules;

    public IgnoreRulesWindow(AppStorage storage)
    {
        InitializeComponent();
        _storage = storage;
        _rules = new ObservableCollection<IgnoredLineRule>(storage.LoadIgnoredLineRules());
        RulesGrid.ItemsSource = _rules;
        UpdateCount();
    }

    private void DeleteSelected_Click(object sender, RoutedEventArgs e)
    {
        // The selection is copied into a list first, so the loop does not walk SelectedItems while
        // the removals change it.
        var selected = RulesGrid.SelectedItems.OfType<IgnoredLineRule>().ToList();
        if (selected.Count == 0) return;
        foreach (var rule in selected) _rules.Remove(rule);
        Save();
    }

    private void DeleteAll_Click(object sender, RoutedEventArgs e)
    {
        if (_rules.Count == 0) return;
        if (ModernDialog.Show(this, "Delete all learned ignore rules?", "Learned ignore rules", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        _rules.Clear();
        Save();
    }

    private void Save()
    {
        _storage.SaveIgnoredLineRules(_rules.ToList());
        UpdateCount();
    }

    /// <summary>
    /// N0 adds group separators, and the plural "s" is dropped only for exactly one rule, so an
    /// empty set reads "0 learned ignore rules".
    /// </summary>
    private void UpdateCount() =>
        RuleCountText.Text = $"{_rules.Count:N0} learned ignore rule{(_rules.Count == 1 ? "" : "s")}";

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
