/*
 * Lets the user pick a country from the shared reference list, narrowed by free-text search. It
 * returns the entry's two-letter code through SelectedCode with a true dialog result.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace IntrastatInvoiceAssistant;

public partial class CountryCodeReferenceWindow : Window
{
    private readonly string[] _all = InvoiceDetailsWindow.CountryReference;
    public string SelectedCode { get; private set; } = "";

    public CountryCodeReferenceWindow(string? currentCode = null)
    {
        InitializeComponent();
        CountryList.ItemsSource = _all;
        if (!string.IsNullOrWhiteSpace(currentCode))
        {
            // Entries are matched as the code followed by " —", so "de" becomes the prefix "DE —";
            // when nothing matches, no entry is selected.
            var prefix = currentCode!.Trim().ToUpperInvariant() + " —";
            CountryList.SelectedItem = _all.FirstOrDefault(x => x.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            CountryList.ScrollIntoView(CountryList.SelectedItem);
        }
    }

    private void SearchText_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        var query = SearchText.Text.Trim();
        // Matches anywhere in the entry text, so a search can hit either the code or the country
        // name.
        CountryList.ItemsSource = string.IsNullOrWhiteSpace(query)
            ? _all
            : _all.Where(x => x.Contains(query, StringComparison.OrdinalIgnoreCase)).ToArray();
    }

    private void Use_Click(object sender, RoutedEventArgs e) => AcceptSelection();
    private void CountryList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => AcceptSelection();

    private void AcceptSelection()
    {
        if (CountryList.SelectedItem is not string selected || selected.Length < 2)
        {
            ModernDialog.Show(this, "Select a country first.", "Country code", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Takes the first two characters of the chosen entry, upper-cased; entries shorter than
        // two characters are refused above.
        SelectedCode = selected[..2].ToUpperInvariant();
        DialogResult = true;
    }

    /// <summary>
    /// Setting DialogResult closes the window, and SelectedCode stays empty.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
