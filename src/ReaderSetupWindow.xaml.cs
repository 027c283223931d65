/*
 * Compares the column positions stored in a chosen invoice layout profile with those found by
 * automatic detection, for six fields, and shows sample text for each. Samples are looked up in
 * the optional dictionaries by the field's role label. Each button sets Action, and Field also
 * sets SelectedRole, then closes the dialog with true so the caller can decide what to do next.
 * Close returns false and leaves Action empty.
 */
using TextBox = System.Windows.Controls.TextBox;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using IntrastatInvoiceAssistant.Models;
using IntrastatInvoiceAssistant.Services;
using PdfPigType = UglyToad.PdfPig.PdfDocument;
using UglyToad.PdfPig.Content;

namespace IntrastatInvoiceAssistant;

public partial class ReaderSetupWindow : Window
{
    /// <summary>
    /// Empty unless a button set it; after a true result it holds "Field", "Origin", "Reset" or
    /// "Apply".
    /// </summary>
    public string Action { get; private set; } = "";
    public string SelectedRole { get; private set; } = "";

    public ReaderSetupWindow(
        string status,
        InvoiceLayoutProfile selected,
        InvoiceLayoutProfile detected,
        IReadOnlyDictionary<string, string>? selectedSamples = null,
        IReadOnlyDictionary<string, string>? detectedSamples = null)
    {
        InitializeComponent();
        // A blank status falls back to a message saying automatic detection is active.
        StatusText.Text = string.IsNullOrWhiteSpace(status) ? "Automatic layout detection is active." : status;
        Populate(selected, detected, selectedSamples, detectedSamples);
    }

    private void Populate(
        InvoiceLayoutProfile selected,
        InvoiceLayoutProfile detected,
        IReadOnlyDictionary<string, string>? selectedSamples,
        IReadOnlyDictionary<string, string>? detectedSamples)
    {
        // Dictionary keys are the role labels, such as "Item description"; a missing dictionary or
        // key gives an empty sample.
        DescriptionSelectedText.Text = FormatSelected(selected.DescriptionX, Sample(selectedSamples, "Item description"));
        OriginSelectedText.Text = FormatOriginSelected(selected, Sample(selectedSamples, "Origin"));
        QuantitySelectedText.Text = FormatSelected(selected.QuantityX, Sample(selectedSamples, "Quantity"));
        NetMassSelectedText.Text = FormatSelected(selected.NetMassX, Sample(selectedSamples, "Net weight"));
        UnitPriceSelectedText.Text = FormatSelected(selected.UnitPriceX, Sample(selectedSamples, "Unit price"));
        LineValueSelectedText.Text = FormatSelected(selected.LineValueX, Sample(selectedSamples, "Line total / invoice value"));

        // detected may be null, in which case -1 is passed and each field shows "Not detected";
        // selected is used without a null check.
        DescriptionDetectedText.Text = FormatDetected(detected?.DescriptionX ?? -1, Sample(detectedSamples, "Item description"));
        OriginDetectedText.Text = FormatDetected(detected?.OriginX ?? -1, Sample(detectedSamples, "Origin"));
        QuantityDetectedText.Text = FormatDetected(detected?.QuantityX ?? -1, Sample(detectedSamples, "Quantity"));
        NetMassDetectedText.Text = FormatDetected(detected?.NetMassX ?? -1, Sample(detectedSamples, "Net weight"));
        UnitPriceDetectedText.Text = FormatDetected(detected?.UnitPriceX ?? -1, Sample(detectedSamples, "Unit price"));
        LineValueDetectedText.Text = FormatDetected(detected?.LineValueX ?? -1, Sample(detectedSamples, "Line total / invoice value"));
    }

    private static string Sample(IReadOnlyDictionary<string, string>? samples, string role)
    {
        return samples is not null && samples.TryGetValue(role, out var sample) ? sample : "";
    }

    private static string FormatSelected(double x, string sample)
    {
        if (x < 0) return "Not set";
        // P0 formats a fraction as a whole percentage, so 0.42 reads as about "Column 42 %", with
        // spacing set by the current culture.
        var position = $"Column {x:P0}";
        return string.IsNullOrWhiteSpace(sample) ? $"✓ {position}" : $"✓ {sample}   ({position})";
    }

    private static string FormatDetected(double x, string sample)
    {
        if (x < 0) return "Not detected";
        var position = $"Column {x:P0}";
        return string.IsNullOrWhiteSpace(sample) ? position : $"{sample}   ({position})";
    }

    private static string FormatOriginSelected(InvoiceLayoutProfile selected, string sample)
    {
        // These mode strings are the same texts OriginSetupWindow stores in SelectedMode. Only the
        // column-reading mode falls through to showing the origin column position.
        if (selected.OriginMode == "Same origin for all items")
            return string.IsNullOrWhiteSpace(selected.SameOrigin)
                ? "Same origin for all items"
                : $"✓ Same for all: {selected.SameOrigin}";

        if (selected.OriginMode == "Enter origin manually for each item")
            return "Manual per item";

        return FormatSelected(selected.OriginX, sample);
    }

    private void Field_Click(object sender, RoutedEventArgs e)
    {
        // The button's CommandParameter carries the role name; without one the click is ignored
        // and the window stays open.
        SelectedRole = (sender as Button)?.CommandParameter?.ToString() ?? "";
        if (string.IsNullOrWhiteSpace(SelectedRole)) return;
        Action = "Field";
        DialogResult = true;
    }

    private void Origin_Click(object sender, RoutedEventArgs e)
    {
        Action = "Origin";
        DialogResult = true;
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        Action = "Reset";
        DialogResult = true;
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        Action = "Apply";
        DialogResult = true;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
