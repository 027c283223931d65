/*
 * Starts the app by creating and showing the main window. If that throws, the message is shown in
 * an error dialog and the app exits with code -1.
 */
using System.Windows;

namespace IntrastatInvoiceAssistant;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        try
        {
            var main = new MainWindow();
            MainWindow = main;
            main.Show();
        }
        catch (Exception ex)
        {
            ModernDialog.Show(ex.Message, "Intrastat Invoice Assistant", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(-1);
        }
    }
}
