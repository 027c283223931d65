/*
 * Shows a styled modal message box that stands in for the standard WPF one and returns the same
 * MessageBoxResult values. The window constructor turns a MessageBoxButton choice into up to three
 * visible buttons plus a result for closing. It also fills in their captions, colours the icon and
 * picks the button that Enter activates. Each button click, the close button and Escape all go
 * through Complete, which stores the result and closes the window. The static ModernDialog helpers
 * build the window, centre it, show it modally and read SelectedResult back, reporting Cancel when
 * nothing was stored.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Application = System.Windows.Application;
using TextBox = System.Windows.Controls.TextBox;

namespace IntrastatInvoiceAssistant;

public partial class ModernDialogWindow : Window
{
    /// <summary>
    /// Result returned by each button slot; None marks a slot that is hidden, and _closeResult is
    /// what the close button and Escape report.
    /// </summary>
    private readonly MessageBoxResult _primaryResult;
    private readonly MessageBoxResult _secondaryResult;
    private readonly MessageBoxResult _tertiaryResult;
    private readonly MessageBoxResult _closeResult;

    /// <summary>
    /// Stays at its default None if the window closes without passing through Complete; ShowCore
    /// turns that into Cancel.
    /// </summary>
    public MessageBoxResult SelectedResult { get; private set; }

    /// <summary>
    /// The button switch fixes all four results, so YesNoCancel gives Yes, No and Cancel with
    /// Cancel on close. OK, and any value not listed, gives a single OK button whose close result
    /// is also OK.
    /// </summary>
    internal ModernDialogWindow(
        string message,
        string title,
        MessageBoxButton buttons,
        MessageBoxImage image,
        MessageBoxResult defaultResult,
        string? primaryText = null,
        string? secondaryText = null,
        string? tertiaryText = null)
    {
        InitializeComponent();

        Title = title;
        TitleText.Text = title;
        MessageText.Text = message;
        ConfigureIcon(image);

        (_primaryResult, _secondaryResult, _tertiaryResult, _closeResult) = buttons switch
        {
            MessageBoxButton.OKCancel => (
                MessageBoxResult.OK,
                MessageBoxResult.Cancel,
                MessageBoxResult.None,
                MessageBoxResult.Cancel),
            MessageBoxButton.YesNo => (
                MessageBoxResult.Yes,
                MessageBoxResult.No,
                MessageBoxResult.None,
                MessageBoxResult.No),
            MessageBoxButton.YesNoCancel => (
                MessageBoxResult.Yes,
                MessageBoxResult.No,
                MessageBoxResult.Cancel,
                MessageBoxResult.Cancel),
            _ => (
                MessageBoxResult.OK,
                MessageBoxResult.None,
                MessageBoxResult.None,
                MessageBoxResult.OK)
        };

        // The primary slot always has a result, so it is always shown; caller text replaces the
        // standard label.
        PrimaryButton.Content = primaryText ?? ResultLabel(_primaryResult);
        PrimaryButton.Visibility = Visibility.Visible;

        SecondaryButton.Content = secondaryText ?? ResultLabel(_secondaryResult);
        // Caption is assigned even for a None slot, but the slot is collapsed, so with OK only the
        // primary button appears.
        SecondaryButton.Visibility = _secondaryResult == MessageBoxResult.None
            ? Visibility.Collapsed
            : Visibility.Visible;

        TertiaryButton.Content = tertiaryText ?? ResultLabel(_tertiaryResult);
        TertiaryButton.Visibility = _tertiaryResult == MessageBoxResult.None
            ? Visibility.Collapsed
            : Visibility.Visible;

        // An explicit defaultResult wins; otherwise YesNoCancel defaults to Cancel, YesNo to No
        // and everything else to the primary result. Example: YesNo with None resolves to No, so
        // SecondaryButton becomes default. A result that no slot holds, such as Yes on OKCancel,
        // leaves no default button.
        SetDefaultButton(defaultResult != MessageBoxResult.None
            ? defaultResult
            : buttons == MessageBoxButton.YesNoCancel
                ? MessageBoxResult.Cancel
                : buttons == MessageBoxButton.YesNo
                    ? MessageBoxResult.No
                    : _primaryResult);
    }

    /// <summary>
    /// Only Error, Warning and Question get their own glyph and colours; the enum aliases Hand,
    /// Stop and Exclamation share those values and match too, while Information and anything else
    /// get the "i" style.
    /// </summary>
    private void ConfigureIcon(MessageBoxImage image)
    {
        var (glyph, foreground, background, border) = image switch
        {
            MessageBoxImage.Error => ("×", "#B91C1C", "#FEF2F2", "#FECACA"),
            MessageBoxImage.Warning => ("!", "#C2410C", "#FFF7ED", "#FED7AA"),
            MessageBoxImage.Question => ("?", "#7C3AED", "#F5F3FF", "#DDD6FE"),
            _ => ("i", "#2563EB", "#EFF6FF", "#BFDBFE")
        };

        IconText.Text = glyph;
        IconText.Foreground = Brush(foreground);
        IconSurface.Background = Brush(background);
        IconSurface.BorderBrush = Brush(border);
    }

    /// <summary>
    /// Compares every slot against the same result, so at most the matching slot has IsDefault set
    /// and the others are cleared.
    /// </summary>
    private void SetDefaultButton(MessageBoxResult defaultResult)
    {
        PrimaryButton.IsDefault = _primaryResult == defaultResult;
        SecondaryButton.IsDefault = _secondaryResult == defaultResult;
        TertiaryButton.IsDefault = _tertiaryResult == defaultResult;
    }

    /// <summary>
    /// None falls through to "OK", but a None slot is always collapsed, so that label is never
    /// seen.
    /// </summary>
    private static string ResultLabel(MessageBoxResult result) => result switch
    {
        MessageBoxResult.Yes => "Yes",
        MessageBoxResult.No => "No",
        MessageBoxResult.Cancel => "Cancel",
        _ => "OK"
    };

    /// <summary>
    /// The cast assumes the string parses to a solid colour; BrushConverter yields a
    /// SolidColorBrush for colour strings like these.
    /// </summary>
    private static SolidColorBrush Brush(string value) =>
        (SolidColorBrush)new BrushConverter().ConvertFromString(value)!;

    /// <summary>
    /// The result is stored before Close so it can be read once ShowDialog returns.
    /// </summary>
    private void Complete(MessageBoxResult result)
    {
        SelectedResult = result;
        Close();
    }

    private void Primary_Click(object sender, RoutedEventArgs e) => Complete(_primaryResult);
    private void Secondary_Click(object sender, RoutedEventArgs e) => Complete(_secondaryResult);
    private void Tertiary_Click(object sender, RoutedEventArgs e) => Complete(_tertiaryResult);
    private void Close_Click(object sender, RoutedEventArgs e) => Complete(_closeResult);

    /// <summary>
    /// DragMove needs the left button to be held down, hence the state check.
    /// </summary>
    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }

    /// <summary>
    /// PreviewKeyDown tunnels from the window first, so Escape is caught even when a button has
    /// focus; marking it handled stops any further processing of the key.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
            return;

        Complete(_closeResult);
        e.Handled = true;
    }
}

public static class ModernDialog
{
    public static MessageBoxResult Show(
        Window? owner,
        string message,
        string title,
        MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage image = MessageBoxImage.Information,
        MessageBoxResult defaultResult = MessageBoxResult.None)
    {
        return ShowCore(owner, message, title, buttons, image, defaultResult, null, null, null);
    }

    public static MessageBoxResult Show(
        string message,
        string title,
        MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage image = MessageBoxImage.Information,
        MessageBoxResult defaultResult = MessageBoxResult.None)
    {
        // Falls back to the application's main window, which may be null or hidden; ShowCore then
        // centres on the screen.
        return ShowCore(Application.Current?.MainWindow, message, title, buttons, image, defaultResult, null, null, null);
    }

    public static MessageBoxResult ShowChoice(
        Window? owner,
        string message,
        string title,
        MessageBoxImage image,
        string primaryText,
        string secondaryText,
        string tertiaryText = "Cancel")
    {
        // Always uses YesNoCancel, so the primary, secondary and tertiary buttons return Yes, No
        // and Cancel whatever their captions. The default is Cancel, so Enter picks the tertiary
        // button.
        return ShowCore(owner, message, title, MessageBoxButton.YesNoCancel, image,
            MessageBoxResult.Cancel, primaryText, secondaryText, tertiaryText);
    }

    private static MessageBoxResult ShowCore(
        Window? owner,
        string message,
        string title,
        MessageBoxButton buttons,
        MessageBoxImage image,
        MessageBoxResult defaultResult,
        string? primaryText,
        string? secondaryText,
        string? tertiaryText)
    {
        var dialog = new ModernDialogWindow(
            message,
            title,
            buttons,
            image,
            defaultResult,
            primaryText,
            secondaryText,
            tertiaryText);

        // Only a visible owner is attached, because WPF refuses an Owner window that has never
        // been shown.
        if (owner?.IsVisible == true)
        {
            dialog.Owner = owner;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        dialog.ShowDialog();
        // A window closed without a button reports None, which is mapped to Cancel so callers
        // never see None.
        return dialog.SelectedResult == MessageBoxResult.None
            ? MessageBoxResult.Cancel
            : dialog.SelectedResult;
    }
}
