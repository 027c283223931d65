/*
 * Shows the About dialog. The constructor fills the version label from the running assembly, and a
 * link click opens its URI with the system's default handler.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Navigation;

namespace IntrastatInvoiceAssistant;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();

        var version = Assembly.GetExecutingAssembly().GetName().Version;
        VersionText.Text = version is null
            ? "Intrastat Invoice Assistant"
            : $"Version {version.Major}.{version.Minor}.{version.Build}";
    }


    private void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch
        {
        }

        e.Handled = true;
    }
}
