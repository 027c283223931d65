/*
 * Asks how the origin country of invoice items is found and offers three modes: one shared code,
 * manual entry, or reading a column. A single code is only accepted after it is trimmed,
 * upper-cased and checked as two letters. On success the mode text and code are exposed and
 * DialogResult is set to true.
 */
using System.Linq;
using System.Windows;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;

namespace IntrastatInvoiceAssistant;

public partial class OriginSetupWindow : Window
{
    public string SelectedMode { get; private set; } = "Same origin for all items";
    public string SameOrigin { get; private set; } = "";
    public OriginSetupWindow() => InitializeComponent();

    private void Mode_Changed(object sender, RoutedEventArgs e)
    {
        // Radio change events can fire while the XAML is still loading, before the text box field
        // is assigned.
        if (SameOriginText is null) return;
        SameOriginText.IsEnabled = SameRadio.IsChecked == true;
    }

    private void IsoInfo_Click(object sender, RoutedEventArgs e)
    {
        // The reference window opens with the current text; only a non-blank chosen code replaces
        // it.
        var reference = new CountryCodeReferenceWindow(SameOriginText.Text) { Owner = this };
        if (reference.ShowDialog() == true && !string.IsNullOrWhiteSpace(reference.SelectedCode))
            SameOriginText.Text = reference.SelectedCode;
    }

    private void Continue_Click(object sender, RoutedEventArgs e)
    {
        if (SameRadio.IsChecked == true)
        {
            // Example: " it " becomes "IT" and passes; "ITA" or "I1" trigger the warning and the
            // window stays open.
            var code = SameOriginText.Text.Trim().ToUpperInvariant();
            if (code.Length != 2 || !code.All(char.IsLetter))
            {
                ModernDialog.Show(this,
                    "Enter a 2-letter ISO country code, for example IN or IT.",
                    "Origin", image: MessageBoxImage.Warning);
                return;
            }
            SelectedMode = "Same origin for all items";
            SameOrigin = code;
        }
        else if (ManualRadio.IsChecked == true) SelectedMode = "Enter origin manually for each item";
        else SelectedMode = "Read origin from selected invoice column";

        // Setting DialogResult closes the modal window and makes ShowDialog return true.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
