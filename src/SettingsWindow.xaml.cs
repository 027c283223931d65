/*
 * A modal dialog that copies an AppSettings instance into its controls, lets the user import or
 * remove a user CN catalogue, and on save writes the controls back into that same instance before
 * persisting it through AppStorage. Catalogue status is read from storage meta keys, not from the
 * settings object. Import, removal and saving run on Task.Run behind a busy overlay, with
 * dispatcher yields so the overlay paints before the work starts. CnCatalogChanged tells the
 * caller whether catalogue data or the CN year changed, even if the dialog is later cancelled. A
 * successful save sets DialogResult to true, which closes the window.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IntrastatInvoiceAssistant.Models;
using IntrastatInvoiceAssistant.Services;

namespace IntrastatInvoiceAssistant;

public partial class SettingsWindow : Window
{
    private readonly AppStorage _storage;
    /// <summary>
    /// The caller's settings object, changed in place by Save_Click, so the caller sees the new
    /// values without receiving a copy.
    /// </summary>
    private readonly AppSettings _settings;

    /// <summary>
    /// Set to true by a completed import, a completed removal or a changed CN year, and never set
    /// back to false within the window.
    /// </summary>
    public bool CnCatalogChanged { get; private set; }

    /// <summary>
    /// Days 0 is the "Never" choice. LoadValues selects with First, so
    /// CnMappingRetentionOptions.Normalize must return one of these four Days values, or opening
    /// the window throws.
    /// </summary>
    private static readonly MappingRetentionOption[] MappingRetentionChoices =
    {
        new(30, "30 days"),
        new(60, "60 days"),
        new(90, "90 days"),
        new(0, "Never")
    };
    public SettingsWindow(AppSettings settings, AppStorage storage)
    {
        // Must run before LoadValues, because the named controls it fills are created here.
        InitializeComponent();
        _settings = settings;
        _storage = storage;
        LoadValues();
    }

    private void ShowBusy(string status)
    {
        BusyStatusText.Text = status;
        BusyOverlay.Visibility = Visibility.Visible;
    }

    private void HideBusy()
    {
        BusyOverlay.Visibility = Visibility.Collapsed;
    }

    private async Task ShowBusyAndRenderAsync(string status)
    {
        ShowBusy(status);
        // Yielding at Render priority lets WPF draw the overlay and its text before the caller
        // continues with blocking or queued work.
        await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Render);
    }

    private void LoadValues()
    {
        BuyerNameText.Text = _settings.BuyerName;
        BuyerVatCountryText.Text = _settings.BuyerVatCountry;
        TraderVatText.Text = _settings.TraderVatNumber;
        SignatoryText.Text = _settings.Signatory;
        EmailText.Text = _settings.Email;
        IdCardText.Text = _settings.IdCardNumber;
        TelephoneText.Text = _settings.Telephone;
        LocalityCombo.ItemsSource = MaltaLocalities.All;
        // MatchSavedValue can leave the combo with no selection, and Save_Click then refuses to
        // save until a locality is picked.
        LocalityCombo.SelectedItem = MaltaLocalities.MatchSavedValue(_settings.Locality);
        NatureText.Text = _settings.DefaultNatureOfTransaction;
        TransportText.Text = _settings.DefaultModeOfTransport;
        CurrencyText.Text = _settings.DefaultCurrency;
        TermsText.Text = _settings.DefaultTermsOfDelivery;
        ConsignmentText.Text = _settings.DefaultCountryOfConsignment;
        CnYearText.Text = _settings.CnYear.ToString(CultureInfo.InvariantCulture);
        MappingRetentionCombo.ItemsSource = MappingRetentionChoices;
        var retentionDays = CnMappingRetentionOptions.Normalize(_settings.CnMappingRetentionDays);
        MappingRetentionCombo.SelectedItem = MappingRetentionChoices.First(x => x.Days == retentionDays);
        StatisticalMethodCombo.ItemsSource = StatisticalValueMethods.All;
        // A stored method that is not in the list falls back to the recommended method rather than
        // leaving the combo empty.
        StatisticalMethodCombo.SelectedItem = StatisticalValueMethods.All.Contains(_settings.StatisticalValueMethod)
            ? _settings.StatisticalValueMethod
            : "NSO guided border value (recommended)";
        // A negative stored percent shows as 0. The "0.###" format drops trailing zeros and rounds
        // to three places, so 10 shows "10", 12.5 shows "12.5" and 1.23456 shows "1.235".
        StatisticalPercentText.Text = Math.Max(0, _settings.StatisticalValueUpliftPercent)
            .ToString("0.###", CultureInfo.InvariantCulture);
        UpdateStatisticalMethodUi();
        LoadCnCatalogStatus();
    }

    private void LoadCnCatalogStatus()
    {
        // The catalogue counts as active only when the meta value is exactly "1".
        var active = string.Equals(_storage.GetMeta("user_cn_catalog_active"), "1", StringComparison.Ordinal);
        var fileName = _storage.GetMeta("user_cn_catalog_filename");
        // An unparsable or missing count leaves count at 0, which the check below treats as no
        // catalogue loaded.
        int.TryParse(_storage.GetMeta("user_cn_catalog_count"), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var count);

        if (!active || count <= 0)
        {
            CnCatalogStatusText.Text = "No CN catalogue loaded";
            CnCatalogStatusText.Foreground = new SolidColorBrush(Color.FromRgb(180, 83, 9));
            CnCatalogDetailText.Text = "Only your exact user-approved product names are reusable. You can type an 8-digit CN/HS code manually, or import a catalogue for searchable descriptions.";
            return;
        }

        // N0 uses the current culture with no decimals, so 9500 shows as "9,500" under an English
        // culture.
        CnCatalogStatusText.Text = $"{count:N0} CN codes ready";
        CnCatalogStatusText.Foreground = new SolidColorBrush(Color.FromRgb(21, 128, 61));

        var importedUtc = _storage.GetMeta("user_cn_catalog_imported_utc");
        var dateText = "";
        // RoundtripKind keeps a stored UTC kind, so ToLocalTime converts to local time. A missing
        // or unparsable timestamp simply omits the date part.
        if (DateTime.TryParse(importedUtc, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var imported))
            dateText = $" • imported {imported.ToLocalTime():dd MMM yyyy HH:mm}";

        CnCatalogDetailText.Text =
            $"File: {(string.IsNullOrWhiteSpace(fileName) ? "user catalogue" : fileName)}{dateText}. " +
            "This supplies catalogue search results; your exact saved approvals remain separate.";
    }

    /// <summary>
    /// Every step after the file choice is inside try/catch, so a failed import shows a warning
    /// instead of escaping this async void handler.
    /// </summary>
    private async void ImportCnCatalog_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Import CN catalogue",
            Filter =
            "CN catalogue (*.xlsx;*.csv;*.tsv;*.txt;*.json)|*.xlsx;*.csv;*.tsv;*.txt;*.json|" +
            "Excel (*.xlsx)|*.xlsx|CSV / text (*.csv;*.tsv;*.txt)|*.csv;*.tsv;*.txt|JSON (*.json)|*.json|All files (*.*)|*.*"
        };

        if (dialog.ShowDialog(this) != true)
            return;

        try
        {
            await ShowBusyAndRenderAsync("Reading your CN catalogue…");
            BusyStatusText.Text = "Finding 8-digit CN codes and descriptions…";
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Render);
            // The service is built and the file is read on a worker thread. Only the returned code
            // count comes back to the UI thread.
            var count = await Task.Run(() =>
            {
                var service = new CnCatalogService(_storage, _settings);
                return service.ImportUserCnFile(dialog.FileName);
            });

            // Set before the status refresh so the caller reloads the catalogue even if showing
            // the summary below fails.
            CnCatalogChanged = true;
            LoadCnCatalogStatus();
            BusyStatusText.Text = $"CN catalogue ready • {count:N0} codes";
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Render);

            // Fewer than 1000 codes counts as a partial catalogue, so 850 codes gets the
            // partial-file wording and 12,000 gets the normal wording.
            var sizeWarning = count < 1000
                ? "\n\nThis looks like a partial catalogue. Catalogue searching will be limited to this file; your exact saved approvals remain available separately."
                : "\n\nThis file now supplies the catalogue search results. Your exact saved approvals remain separate.";
            ModernDialog.Show(this, $"Imported {count:N0} CN codes from:\n{Path.GetFileName(dialog.FileName)}{sizeWarning}",
                "CN catalogue imported", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            ModernDialog.Show(this, ex.Message, "CN catalogue", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Runs on success, on error and after the summary dialog closes, so the overlay never
            // stays up.
            HideBusy();
        }
    }

    private async void RemoveCnCatalog_Click(object sender, RoutedEventArgs e)
    {
        // Checked before asking, so the confirmation only appears when an imported catalogue is
        // marked active.
        var active = string.Equals(_storage.GetMeta("user_cn_catalog_active"), "1", StringComparison.Ordinal);
        if (!active)
        {
            ModernDialog.Show(this, "There is no imported CN catalogue to remove.", "CN catalogue",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The default button is No, so pressing Enter does not remove the catalogue.
        var result = ModernDialog.Show(this,
            "Remove the currently imported CN catalogue?\n\nYour exact user-approved product mappings will remain. New codes can still be entered manually as 8 digits.",
            "Remove CN catalogue?", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);

        if (result != MessageBoxResult.Yes) return;
        try
        {
            await ShowBusyAndRenderAsync("Removing the imported CN catalogue…");
            await Task.Run(() =>
            {
                var service = new CnCatalogService(_storage, _settings);
                service.RemoveUserCnCatalog();
            });
            CnCatalogChanged = true;
            LoadCnCatalogStatus();
        }
        catch (Exception ex)
        {
            ModernDialog.Show(this, ex.Message, "CN catalogue", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            HideBusy();
        }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // This check runs before any field is copied, so returning here leaves _settings
        // unchanged.
        if (LocalityCombo.SelectedItem is not string selectedLocality)
        {
            ModernDialog.Show(this, "Choose a Malta or Gozo locality from the list.", "Locality required",
                MessageBoxButton.OK, MessageBoxImage.Information);
            LocalityCombo.Focus();
            return;
        }

        _settings.BuyerName = BuyerNameText.Text.Trim();
        // Country, currency and terms codes are stored upper-case, so " mt " becomes "MT".
        _settings.BuyerVatCountry = BuyerVatCountryText.Text.Trim().ToUpperInvariant();
        _settings.TraderVatNumber = TraderVatText.Text.Trim();
        _settings.Signatory = SignatoryText.Text.Trim();
        _settings.Email = EmailText.Text.Trim();
        _settings.IdCardNumber = IdCardText.Text.Trim();
        _settings.Telephone = TelephoneText.Text.Trim();
        _settings.Locality = selectedLocality;
        _settings.DefaultNatureOfTransaction = NatureText.Text.Trim();
        _settings.DefaultModeOfTransport = TransportText.Text.Trim();
        _settings.DefaultCurrency = CurrencyText.Text.Trim().ToUpperInvariant();
        _settings.DefaultTermsOfDelivery = TermsText.Text.Trim().ToUpperInvariant();
        _settings.DefaultCountryOfConsignment = ConsignmentText.Text.Trim().ToUpperInvariant();
        // A four-digit year replaces the CN year; anything else keeps the year it had. A changed
        // year reloads the catalogue, as an import does.
        if (CnYearText.Text.Trim() is { Length: 4 } yearText && int.TryParse(yearText, NumberStyles.None, CultureInfo.InvariantCulture, out var cnYear) && cnYear != _settings.CnYear)
        {
            _settings.CnYear = cnYear;
            CnCatalogChanged = true;
        }
        // With no retention selection, the service's default number of days is stored.
        _settings.CnMappingRetentionDays =
            (MappingRetentionCombo.SelectedItem as MappingRetentionOption)?.Days
            ?? CnMappingRetentionOptions.DefaultDays;
        _settings.StatisticalValueMethod = StatisticalMethodCombo.SelectedItem?.ToString()
            ?? "NSO guided border value (recommended)";
        // Stored exactly as previewed, so a negative entry is saved as 0.
        _settings.StatisticalValueUpliftPercent = ParseNonNegativeDecimal(StatisticalPercentText.Text);

        try
        {
            await ShowBusyAndRenderAsync("Checking settings values…");
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Render);
            BusyStatusText.Text = "Saving buyer details…";
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Render);
            BusyStatusText.Text = "Saving Intrastat defaults…";

            // DialogResult is set only after SaveSettings returns. A save failure is shown and
            // leaves the window open, with _settings already changed in memory.
            await Task.Run(() => _storage.SaveSettings(_settings));

            BusyStatusText.Text = "Settings saved";
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Render);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            ModernDialog.Show(this, ex.Message, "Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            HideBusy();
        }
    }

    private void StatPercent_Changed(object sender, TextChangedEventArgs e) => UpdateStatisticalMethodUi();

    private void StatMethod_Changed(object sender, SelectionChangedEventArgs e) => UpdateStatisticalMethodUi();

    private void UpdateStatisticalMethodUi()
    {
        // The change handlers can fire while InitializeComponent is still building the window,
        // before all three controls are assigned, so the method does nothing until they exist.
        if (StatisticalMethodCombo == null || StatisticalPercentText == null || StatisticalFormulaText == null)
            return;

        var method = StatisticalMethodCombo.SelectedItem?.ToString() ?? "NSO guided border value (recommended)";
        // The percent box is editable only for the custom uplift method. Its text is still parsed
        // into the preview for every method.
        StatisticalPercentText.IsEnabled = method == "Custom percentage uplift";
        // A throwaway settings object lets the explanation reflect unsaved choices without
        // touching _settings.
        var preview = new AppSettings
        {
            StatisticalValueMethod = method,
            StatisticalValueUpliftPercent = ParseNonNegativeDecimal(StatisticalPercentText.Text)
        };
        StatisticalFormulaText.Text = StatisticalValueService.GetMethodExplanation(preview);
    }

    private static decimal ParseNonNegativeDecimal(string raw)
        => Math.Max(0m, InvoiceNumberParser.ParseUserEntry(raw));

    /// <summary>
    /// The combo's display item pairs the stored number of days with its label; Days 0 stands for
    /// "Never".
    /// </summary>
    private sealed record MappingRetentionOption(int Days, string Display);
}
