/*
 * Runs a dialog for checking and editing an invoice's header details for an Intrastat return
 * before they are written back to the shared InvoiceHeader object. The constructor fills the
 * lookup lists, then LoadValues copies the header into the controls, and a matching saved supplier
 * profile is preselected. Picking a saved supplier fills the form from its profile. Save_Click
 * validates the fields, writes them into the header and saves or updates the supplier profile on a
 * background task. Country and delivery-term combos accept either a picked list item or free text,
 * and both resolve to a bare code.
 */
using System.Windows;
using IntrastatInvoiceAssistant.Models;
using IntrastatInvoiceAssistant.Services;

namespace IntrastatInvoiceAssistant;

public partial class InvoiceDetailsWindow : Window
{
    /// <summary>
    /// Fixed delivery-term choices for TermsCombo; the Code values are what GetSelectedDeliveryTerm
    /// returns and what SelectDeliveryTerm matches against after upper-casing.
    /// </summary>
    private static readonly List<DeliveryTermOption> DeliveryTerms = new()
    {
        new("EXW", "Ex Works", "Buyer collects from the seller's place. Usually transport cost is not included."),
        new("FCA", "Free Carrier", "Seller delivers to the named carrier or place; buyer handles the main transport."),
        new("FAS", "Free Alongside Ship", "Seller places goods alongside the vessel at the port of shipment."),
        new("FOB", "Free On Board", "Seller loads goods on the vessel; buyer handles freight from that point."),
        new("CFR", "Cost and Freight", "Seller pays freight to destination port, but risk transfers at shipment."),
        new("CIF", "Cost, Insurance and Freight", "Like CFR, with seller-arranged insurance."),
        new("CPT", "Carriage Paid To", "Seller pays carriage to the destination; risk transfers earlier to the carrier."),
        new("CIP", "Carriage and Insurance Paid To", "Like CPT, with seller-arranged insurance."),
        new("DAP", "Delivered At Place", "Seller delivers to the destination ready for unloading."),
        new("DPU", "Delivered at Place Unloaded", "Seller delivers and unloads at the destination."),
        new("DDP", "Delivered Duty Paid", "Seller delivers at destination and handles import clearance/duties."),
        new("DAT", "Delivered At Terminal", "Older term replaced by DPU, kept here for older invoices.")
    };

    /// <summary>
    /// Edited in place, so the caller sees the changes through its own reference once the dialog
    /// closes.
    /// </summary>
    private readonly InvoiceHeader _header;
    /// <summary>
    /// Source of saved supplier profiles, and the target of the save, learn and delete calls.
    /// </summary>
    private readonly SupplierProfileService _suppliers;
    /// <summary>
    /// Passed to the supplier service with the header when saving and learning the invoice number.
    /// </summary>
    private readonly string _pdfPath;
    /// <summary>
    /// True for the first setup pass, where the confirmation tick is required; false when reopening
    /// an invoice that was already confirmed.
    /// </summary>
    private readonly bool _requiresConfirmation;
    /// <summary>
    /// Set while LoadValues preselects a supplier, so SavedSupplierCombo_SelectionChanged does not
    /// overwrite fields just loaded from the header.
    /// </summary>
    private bool _loadingSupplier;
    /// <summary>
    /// Raised only while SelectDeliveryTerm updates the terms controls.
    /// </summary>
    private bool _updatingTerms;
    /// <summary>
    /// Raised only while SelectCountry updates a country combo and its code box.
    /// </summary>
    private bool _updatingCountries;

    /// <summary>
    /// Read by the caller after the dialog closes; Save_Click sets it from NumberFormatCombo,
    /// falling back to "Auto detect" when nothing is selected.
    /// </summary>
    public string RequestedNumberFormatMode { get; private set; } = "Auto detect";

    public InvoiceDetailsWindow(
        InvoiceHeader header,
        SupplierProfileService suppliers,
        string pdfPath,
        bool requireConfirmation = true)
    {
        _header = header;
        _suppliers = suppliers;
        _pdfPath = pdfPath;
        _requiresConfirmation = requireConfirmation;
        // Must run before any control is touched; the item sources are then set before LoadValues
        // so its selections can resolve to list items.
        InitializeComponent();
        ConfigureDisplayMode();
        SavedSupplierCombo.ItemsSource = _suppliers.GetAll();
        NumberFormatCombo.ItemsSource = NumberFormatModes.All;
        FreightModeCombo.ItemsSource = new[]
        {
            "Transport treatment needs review",
            "Separate freight detected on invoice",
            "Freight already included in item prices",
            "Freight entered manually"
        };
        TermsCombo.ItemsSource = DeliveryTerms;
        SupplierCountryCombo.ItemsSource = CountryOptions;
        ConsignmentCountryCombo.ItemsSource = CountryOptions;
        LoadValues();
    }

    /// <summary>
    /// Switches labels and panels between first-time setup and later editing.
    /// </summary>
    private void ConfigureDisplayMode()
    {
        if (_requiresConfirmation)
        {
            SetupBadgeLabelText.Text = "INITIAL SETUP";
            SetupBadgeValueText.Text = "Step 1 of 2";
            SetupStepsPanel.Visibility = Visibility.Visible;
            ConfirmationPanel.Visibility = Visibility.Visible;
            SaveButton.Content = "Continue to trader details";
            SaveButton.Tag = "\uE72A";
        }
        else
        {
            SetupBadgeLabelText.Text = "INVOICE";
            SetupBadgeValueText.Text = "Confirmed details";
            HeaderSubtitleText.Text = "Review or update the saved details for this open invoice.";
            SetupStepsPanel.Visibility = Visibility.Collapsed;
            ConfirmationPanel.Visibility = Visibility.Collapsed;
            // Pre-ticked because the panel is hidden, so the user cannot tick it in this mode.
            ConfirmationCheckBox.IsChecked = true;
            SaveButton.Content = "Save changes";
            SaveButton.Tag = "\uE74E";
        }
    }

    /// <summary>
    /// Number format is always reset to "Auto detect" here and is not read from the header.
    /// </summary>
    private void LoadValues()
    {
        // Every field assignment below runs with the flag raised, and it is lowered only after the
        // supplier combo is set.
        _loadingSupplier = true;
        SupplierNameText.Text = _header.SupplierName;
        SelectSupplierCountry(_header.SupplierVatCountry);
        SupplierVatNumberText.Text = _header.SupplierVatNumber;
        NumberFormatCombo.SelectedItem = "Auto detect";
        RequestedNumberFormatMode = "Auto detect";
        InvoiceNumberText.Text = _header.InvoiceNumber;
        InvoiceDatePicker.SelectedDate = _header.InvoiceDate;
        PeriodText.Text = _header.Period;
        SelectConsignmentCountry(_header.CountryOfConsignment);
        CurrencyText.Text = _header.Currency;
        SelectDeliveryTerm(_header.TermsOfDelivery);
        NatureText.Text = _header.NatureOfTransaction;
        ModeOfTransportText.Text = _header.ModeOfTransport;
        // If the stored freight mode is not one of the four fixed strings, the combo ends up with
        // no selection, and the next line falls back to the review state.
        FreightModeCombo.SelectedItem = _header.FreightMode;
        if (FreightModeCombo.SelectedItem is null)
            FreightModeCombo.SelectedItem = "Transport treatment needs review";
        // Invariant formatting with at most two decimals, so 12.50 shows as "12.5" and 12.00 shows
        // as "12".
        FreightText.Text = _header.FreightOrInsurance.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        FreightDetectionInfoText.Text = string.IsNullOrWhiteSpace(_header.FreightDetectionText)
            ? "No automatic transport details available."
            : _header.FreightDetectionText;
        // Up to three decimals, so 1.2346 shows as "1.235".
        GrossWeightText.Text = _header.GrossWeight.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        // The first profile, in GetAll order, whose VAT number or name matches, ignoring case. A
        // name match earlier in the list wins over a VAT match later on. Blank header values never
        // match.
        var existing = _suppliers.GetAll().FirstOrDefault(x =>
            (!string.IsNullOrWhiteSpace(_header.SupplierVatNumber) && string.Equals(x.VatNumber, _header.SupplierVatNumber, StringComparison.OrdinalIgnoreCase)) ||
            (!string.IsNullOrWhiteSpace(_header.SupplierName) && string.Equals(x.Name, _header.SupplierName, StringComparison.OrdinalIgnoreCase)));
        SavedSupplierCombo.SelectedItem = existing;
        _loadingSupplier = false;
    }

    /// <summary>
    /// Async void event handler that validates the form, commits to _header, then saves off the UI
    /// thread; exceptions from the save are caught and shown.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Both countries resolve through GetSelectedCountry, so typed text such as "germany"
        // becomes "DE" before the length check below.
        var supplierCountry = GetSelectedCountry(SupplierCountryCombo, SupplierVatCountryText);
        var consignmentCountry = GetSelectedCountry(ConsignmentCountryCombo, ConsignmentText);
        var currency = CurrencyText.Text.Trim().ToUpperInvariant();
        var terms = GetSelectedDeliveryTerm();
        // A null selection maps to the review string, which the last validation check rejects.
        var freightMode = FreightModeCombo.SelectedItem?.ToString() ?? "Transport treatment needs review";

        var missing = new List<string>();
        if (string.IsNullOrWhiteSpace(SupplierNameText.Text)) missing.Add("Supplier name");
        if (supplierCountry.Length != 2) missing.Add("Supplier VAT country (2-letter code)");
        if (string.IsNullOrWhiteSpace(SupplierVatNumberText.Text)) missing.Add("Supplier VAT number");
        if (string.IsNullOrWhiteSpace(InvoiceNumberText.Text)) missing.Add("Invoice number");
        if (InvoiceDatePicker.SelectedDate is null) missing.Add("Invoice date");
        // Only the digit count is checked, so any separator passes as long as exactly six digits
        // remain; a month written without its leading zero gives five digits and fails.
        if (new string(PeriodText.Text.Where(char.IsDigit).ToArray()).Length != 6) missing.Add("Reporting period (MM/YYYY)");
        if (consignmentCountry.Length != 2) missing.Add("Country of consignment (2-letter code)");
        if (currency.Length != 3) missing.Add("Invoice currency (3-letter code)");
        if (terms.Length != 3) missing.Add("Delivery terms, for example DAP or EXW");
        if (string.IsNullOrWhiteSpace(NatureText.Text)) missing.Add("Nature of transaction");
        if (string.IsNullOrWhiteSpace(ModeOfTransportText.Text)) missing.Add("Mode of transport");
        // The review placeholder counts as missing, so the user has to pick an explicit freight
        // treatment.
        if (freightMode == "Transport treatment needs review") missing.Add("Transport / freight treatment");

        if (missing.Count > 0)
        {
            ModernDialog.Show(this,
                "Complete or confirm these invoice details before continuing:\n\n• " + string.Join("\n• ", missing),
                "Invoice details need confirmation",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Checked only after field validation passes; in edit mode the box is pre-ticked and
        // hidden.
        if (_requiresConfirmation && ConfirmationCheckBox.IsChecked != true)
        {
            ModernDialog.Show(this, "Tick the confirmation box after checking the detected invoice details.", "Confirm invoice details", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The header is written before the save begins, so if the save throws, the edited values
        // stay in _header even though the dialog stays open.
        _header.SupplierName = SupplierNameText.Text.Trim();
        _header.SupplierVatCountry = supplierCountry;
        _header.SupplierVatNumber = SupplierVatNumberText.Text.Trim();
        RequestedNumberFormatMode = NumberFormatCombo.SelectedItem?.ToString() ?? "Auto detect";
        _header.InvoiceNumber = InvoiceNumberText.Text.Trim();
        _header.InvoiceDate = InvoiceDatePicker.SelectedDate;
        _header.Period = PeriodText.Text.Trim();
        _header.CountryOfConsignment = consignmentCountry;
        _header.Currency = currency;
        _header.TermsOfDelivery = terms;
        _header.NatureOfTransaction = NatureText.Text.Trim();
        _header.ModeOfTransport = ModeOfTransportText.Text.Trim();
        _header.FreightMode = freightMode;
        _header.FreightOrInsurance = ParseDecimal(FreightText.Text);
        _header.GrossWeight = ParseDecimal(GrossWeightText.Text);

        // Keeps the header's current number format so the finally block can restore it. The
        // requested mode is applied only for the save call, and the caller gets it through
        // RequestedNumberFormatMode.
        var effectiveFormat = _header.NumberFormatMode;
        try
        {
            BusyStatusText.Text = "Saving invoice details and supplier knowledge…";
            BusyOverlay.Visibility = Visibility.Visible;
            // Yields at render priority so the busy overlay is painted before the background work
            // starts.
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Render);
            _header.NumberFormatMode = RequestedNumberFormatMode;
            // The supplier save runs on a thread-pool thread. The closure reads _header and
            // _pdfPath but no controls.
            await Task.Run(() =>
            {
                var profile = _suppliers.SaveOrUpdate(_header, _pdfPath);
                // The invoice number is learned only when SaveOrUpdate returns a profile.
                if (profile is not null)
                    _suppliers.LearnInvoiceNumber(profile, _pdfPath, _header.InvoiceNumber);
            });
            // Setting DialogResult closes a window shown with ShowDialog and returns true to the
            // caller.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            ModernDialog.Show(this, ex.Message, "Save invoice details", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Runs on success and on failure, so the header always leaves with its original number
            // format.
            _header.NumberFormatMode = effectiveFormat;
            BusyOverlay.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Copies a chosen profile into the form. Name, country and VAT number are always replaced,
    /// even with blanks. The optional fields change only when the profile holds a non-blank value,
    /// otherwise the current entry stays. The early return also covers a null selection, such as
    /// the one DeleteSupplier_Click makes.
    /// </summary>
    private void SavedSupplierCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_loadingSupplier || SavedSupplierCombo.SelectedItem is not SupplierProfile supplier)
            return;
        SupplierNameText.Text = supplier.Name;
        SelectSupplierCountry(supplier.VatCountry);
        SupplierVatNumberText.Text = supplier.VatNumber;
        NumberFormatCombo.SelectedItem = "Auto detect";
        if (!string.IsNullOrWhiteSpace(supplier.Currency)) CurrencyText.Text = supplier.Currency;
        if (!string.IsNullOrWhiteSpace(supplier.TermsOfDelivery)) SelectDeliveryTerm(supplier.TermsOfDelivery);
        if (!string.IsNullOrWhiteSpace(supplier.CountryOfConsignment)) SelectConsignmentCountry(supplier.CountryOfConsignment);
        if (!string.IsNullOrWhiteSpace(supplier.NatureOfTransaction)) NatureText.Text = supplier.NatureOfTransaction;
        if (!string.IsNullOrWhiteSpace(supplier.ModeOfTransport)) ModeOfTransportText.Text = supplier.ModeOfTransport;
    }

    /// <summary>
    /// Keeps the hidden or auxiliary code box in step with a picked country; typed text that
    /// matches no item leaves the box unchanged.
    /// </summary>
    private void SupplierCountryCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (SupplierCountryCombo.SelectedItem is CountryOption country)
            SupplierVatCountryText.Text = country.Code;
    }

    private void ConsignmentCountryCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (ConsignmentCountryCombo.SelectedItem is CountryOption country)
            ConsignmentText.Text = country.Code;
    }

    private void SelectSupplierCountry(string code)
    {
        SelectCountry(SupplierCountryCombo, SupplierVatCountryText, code);
    }

    private void SelectConsignmentCountry(string code)
    {
        SelectCountry(ConsignmentCountryCombo, ConsignmentText, code);
    }

    /// <summary>
    /// Selects the list item whose code equals the upper-cased input. When there is none, the combo
    /// shows the raw code: " xk " gives text "XK" with no selection, and the code box gets "XK".
    /// </summary>
    private void SelectCountry(System.Windows.Controls.ComboBox comboBox, System.Windows.Controls.TextBox codeBox, string code)
    {
        var normalized = (code ?? "").Trim().ToUpperInvariant();
        var match = CountryOptions.FirstOrDefault(x => x.Code == normalized);
        _updatingCountries = true;
        try
        {
            // Reassigning ItemsSource before setting SelectedItem makes sure the match is looked
            // up in the current list.
            comboBox.ItemsSource = CountryOptions;
            comboBox.SelectedItem = match;
            comboBox.Text = match?.Display ?? normalized;
            codeBox.Text = match?.Code ?? normalized;
        }
        finally
        {
            _updatingCountries = false;
        }
    }

    /// <summary>
    /// Resolves a country code in order: the selected item, then an exact code, name or "CODE -
    /// Name" match on the typed text, then the first two typed letters, and last the code box when
    /// fewer than two characters were typed. For example, "Deutschland" matches nothing and gives
    /// "DE", while "D" falls back to the code box.
    /// </summary>
    private static string GetSelectedCountry(System.Windows.Controls.ComboBox comboBox, System.Windows.Controls.TextBox codeBox)
    {
        if (comboBox.SelectedItem is CountryOption selected)
            return selected.Code;

        var text = (comboBox.Text ?? "").Trim().ToUpperInvariant();
        var match = CountryOptions.FirstOrDefault(x =>
            x.Code == text ||
            string.Equals(x.Name, text, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(x.Display, text, StringComparison.OrdinalIgnoreCase));
        if (match is not null)
            return match.Code;
        return text.Length >= 2 ? text[..2] : codeBox.Text.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Typed text that matches no item clears the description, but TermsText keeps its previous
    /// code.
    /// </summary>
    private void TermsCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (TermsCombo.SelectedItem is DeliveryTermOption option)
        {
            TermsText.Text = option.Code;
            TermsDescriptionText.Text = option.Description;
        }
        else
        {
            TermsDescriptionText.Text = "";
        }
    }

    /// <summary>
    /// Same pattern as SelectCountry. An unknown code such as "XYZ" shows as plain text with no
    /// description.
    /// </summary>
    private void SelectDeliveryTerm(string code)
    {
        var normalized = (code ?? "").Trim().ToUpperInvariant();
        var match = DeliveryTerms.FirstOrDefault(x => x.Code == normalized);
        _updatingTerms = true;
        try
        {
            TermsCombo.ItemsSource = DeliveryTerms;
            TermsCombo.SelectedItem = match;
            TermsCombo.Text = match?.Display ?? normalized;
            TermsText.Text = match?.Code ?? normalized;
            TermsDescriptionText.Text = match?.Description ?? "";
        }
        finally
        {
            _updatingTerms = false;
        }
    }

    /// <summary>
    /// Mirrors GetSelectedCountry with three-letter codes. "dap - delivered at place" matches the
    /// Display text and gives "DAP". Unmatched text of three or more characters is cut to its first
    /// three letters, and shorter text falls back to TermsText.
    /// </summary>
    private string GetSelectedDeliveryTerm()
    {
        if (TermsCombo.SelectedItem is DeliveryTermOption selected)
            return selected.Code;

        var text = (TermsCombo.Text ?? "").Trim().ToUpperInvariant();
        var match = DeliveryTerms.FirstOrDefault(x =>
            x.Code == text ||
            string.Equals(x.Name, text, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(x.Display, text, StringComparison.OrdinalIgnoreCase));
        if (match is not null)
            return match.Code;
        return text.Length >= 3 ? text[..3] : TermsText.Text.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Asks for confirmation first, and mentions linked CN mappings when the service reports any.
    /// After deleting, it reloads the list and clears the selection; the form fields are left as
    /// they are.
    /// </summary>
    private void DeleteSupplier_Click(object sender, RoutedEventArgs e)
    {
        if (SavedSupplierCombo.SelectedItem is not SupplierProfile supplier)
        {
            ModernDialog.Show(this, "Select a saved supplier first.", "Delete supplier", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var locked = _suppliers.GetLockedMappingCount(supplier);
        var message = $"Delete saved supplier '{supplier.Name}'?" +
                      (locked > 0 ? $"\n\n{locked} saved CN mapping(s) are linked to this supplier. They will be kept so confirmed CN history is not lost." : "");
        var answer = ModernDialog.Show(this, message, "Delete supplier", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (answer != MessageBoxResult.Yes)
            return;
        _suppliers.Delete(supplier);
        SavedSupplierCombo.ItemsSource = _suppliers.GetAll();
        SavedSupplierCombo.SelectedItem = null;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    /// <summary>
    /// Used for the freight and gross weight boxes; the parsing rules are the ones
    /// InvoiceNumberParser.ParseUserEntry applies.
    /// </summary>
    private static decimal ParseDecimal(string value)
    {
        return InvoiceNumberParser.ParseUserEntry(value);
    }

    private sealed record DeliveryTermOption(string Code, string Name, string Description)
    {
        /// <summary>
        /// "CODE - Name" text shown in the combo, and one of the three forms
        /// GetSelectedDeliveryTerm accepts for typed input.
        /// </summary>
        public string Display => Code + " - " + Name;
    }

    private sealed record CountryOption(string Code, string Name)
    {
        /// <summary>
        /// Same display and matching role for countries as DeliveryTermOption.Display.
        /// </summary>
        public string Display => Code + " - " + Name;
    }

    /// <summary>
    /// Entries are a code and a name separated by an em dash, which CountryOptions splits on. This
    /// array has to stay declared above CountryOptions, because static fields initialize in textual
    /// order and would otherwise read null.
    /// </summary>
    internal static readonly string[] CountryReference = new[]
    {
        "AD — Andorra","AE — United Arab Emirates","AF — Afghanistan","AG — Antigua and Barbuda",
        "AI — Anguilla","AL — Albania","AM — Armenia","AO — Angola","AQ — Antarctica",
        "AR — Argentina","AS — American Samoa","AT — Austria","AU — Australia","AW — Aruba",
        "AX — Åland Islands","AZ — Azerbaijan","BA — Bosnia and Herzegovina","BB — Barbados","BD — Bangladesh",
        "BE — Belgium","BF — Burkina Faso","BG — Bulgaria","BH — Bahrain","BI — Burundi",
        "BJ — Benin","BL — Saint Barthélemy","BM — Bermuda","BN — Brunei Darussalam","BO — Bolivia, Plurinational State of",
        "BQ — Bonaire, Sint Eustatius and Saba","BR — Brazil","BS — Bahamas","BT — Bhutan","BV — Bouvet Island",
        "BW — Botswana","BY — Belarus","BZ — Belize","CA — Canada","CC — Cocos (Keeling) Islands",
        "CD — Congo, The Democratic Republic of the","CF — Central African Republic","CG — Congo","CH — Switzerland","CI — Côte d'Ivoire",
        "CK — Cook Islands","CL — Chile","CM — Cameroon","CN — China","CO — Colombia",
        "CR — Costa Rica","CU — Cuba","CV — Cabo Verde","CW — Curaçao","CX — Christmas Island",
        "CY — Cyprus","CZ — Czechia","DE — Germany","DJ — Djibouti","DK — Denmark",
        "DM — Dominica","DO — Dominican Republic","DZ — Algeria","EC — Ecuador","EE — Estonia",
        "EG — Egypt","EH — Western Sahara","ER — Eritrea","ES — Spain","ET — Ethiopia",
        "FI — Finland","FJ — Fiji","FK — Falkland Islands (Malvinas)","FM — Micronesia, Federated States of","FO — Faroe Islands",
        "FR — France","GA — Gabon","GB — United Kingdom","GD — Grenada","GE — Georgia",
        "GF — French Guiana","GG — Guernsey","GH — Ghana","GI — Gibraltar","GL — Greenland",
        "GM — Gambia","GN — Guinea","GP — Guadeloupe","GQ — Equatorial Guinea","GR — Greece",
        "GS — South Georgia and the South Sandwich Islands","GT — Guatemala","GU — Guam","GW — Guinea-Bissau","GY — Guyana",
        "HK — Hong Kong","HM — Heard Island and McDonald Islands","HN — Honduras","HR — Croatia","HT — Haiti",
        "HU — Hungary","ID — Indonesia","IE — Ireland","IL — Israel","IM — Isle of Man",
        "IN — India","IO — British Indian Ocean Territory","IQ — Iraq","IR — Iran, Islamic Republic of","IS — Iceland",
        "IT — Italy","JE — Jersey","JM — Jamaica","JO — Jordan","JP — Japan",
        "KE — Kenya","KG — Kyrgyzstan","KH — Cambodia","KI — Kiribati","KM — Comoros",
        "KN — Saint Kitts and Nevis","KP — Korea, Democratic People's Republic of","KR — Korea, Republic of","KW — Kuwait","KY — Cayman Islands",
        "KZ — Kazakhstan","LA — Lao People's Democratic Republic","LB — Lebanon","LC — Saint Lucia","LI — Liechtenstein",
        "LK — Sri Lanka","LR — Liberia","LS — Lesotho","LT — Lithuania","LU — Luxembourg",
        "LV — Latvia","LY — Libya","MA — Morocco","MC — Monaco","MD — Moldova, Republic of",
        "ME — Montenegro","MF — Saint Martin (French part)","MG — Madagascar","MH — Marshall Islands","MK — North Macedonia",
        "ML — Mali","MM — Myanmar","MN — Mongolia","MO — Macao","MP — Northern Mariana Islands",
        "MQ — Martinique","MR — Mauritania","MS — Montserrat","MT — Malta","MU — Mauritius",
        "MV — Maldives","MW — Malawi","MX — Mexico","MY — Malaysia","MZ — Mozambique",
        "NA — Namibia","NC — New Caledonia","NE — Niger","NF — Norfolk Island","NG — Nigeria",
        "NI — Nicaragua","NL — Netherlands","NO — Norway","NP — Nepal","NR — Nauru",
        "NU — Niue","NZ — New Zealand","OM — Oman","PA — Panama","PE — Peru",
        "PF — French Polynesia","PG — Papua New Guinea","PH — Philippines","PK — Pakistan","PL — Poland",
        "PM — Saint Pierre and Miquelon","PN — Pitcairn","PR — Puerto Rico","PS — Palestine, State of","PT — Portugal",
        "PW — Palau","PY — Paraguay","QA — Qatar","RE — Réunion","RO — Romania",
        "RS — Serbia","RU — Russian Federation","RW — Rwanda","SA — Saudi Arabia","SB — Solomon Islands",
        "SC — Seychelles","SD — Sudan","SE — Sweden","SG — Singapore","SH — Saint Helena, Ascension and Tristan da Cunha",
        "SI — Slovenia","SJ — Svalbard and Jan Mayen","SK — Slovakia","SL — Sierra Leone","SM — San Marino",
        "SN — Senegal","SO — Somalia","SR — Suriname","SS — South Sudan","ST — Sao Tome and Principe",
        "SV — El Salvador","SX — Sint Maarten (Dutch part)","SY — Syrian Arab Republic","SZ — Eswatini","TC — Turks and Caicos Islands",
        "TD — Chad","TF — French Southern Territories","TG — Togo","TH — Thailand","TJ — Tajikistan",
        "TK — Tokelau","TL — Timor-Leste","TM — Turkmenistan","TN — Tunisia","TO — Tonga",
        "TR — Türkiye","TT — Trinidad and Tobago","TV — Tuvalu","TW — Taiwan, Province of China","TZ — Tanzania, United Republic of",
        "UA — Ukraine","UG — Uganda","UM — United States Minor Outlying Islands","US — United States","UY — Uruguay",
        "UZ — Uzbekistan","VA — Holy See (Vatican City State)","VC — Saint Vincent and the Grenadines","VE — Venezuela, Bolivarian Republic of","VG — Virgin Islands, British",
        "VI — Virgin Islands, U.S.","VN — Viet Nam","VU — Vanuatu","WF — Wallis and Futuna","WS — Samoa",
        "YE — Yemen","YT — Mayotte","ZA — South Africa","ZM — Zambia","ZW — Zimbabwe"
    };

    /// <summary>
    /// Parses CountryReference into records sorted by name with ordinal, case-insensitive
    /// comparison. Because of that, "Åland Islands" sorts after every name that starts with a plain
    /// ASCII letter.
    /// </summary>
    private static readonly List<CountryOption> CountryOptions = CountryReference
        .Select(x =>
        {
            // Splits on the em dash at most once, so a name that itself contains an em dash stays
            // whole; an entry with no dash uses its code as the name.
            var parts = x.Split('—', 2);
            var code = parts[0].Trim().ToUpperInvariant();
            var name = parts.Length > 1 ? parts[1].Trim() : code;
            return new CountryOption(code, name);
        })
        .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
        .ToList();
}
