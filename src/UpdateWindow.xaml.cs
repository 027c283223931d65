/*
 * Shows an available update's version change, release notes and download size. On Install, it
 * downloads and verifies the installer through UpdateService while reporting progress, then starts
 * the installer and shuts the application down. A CancellationTokenSource cancels an in-flight
 * download when the window closes, and that cancellation is ignored silently. Any other failure
 * shows the message and re-enables both buttons so the user can retry or leave.
 */
using System;
using System.Threading;
using System.Windows;
using IntrastatInvoiceAssistant.Models;
using IntrastatInvoiceAssistant.Services;

namespace IntrastatInvoiceAssistant;

public partial class UpdateWindow : Window
{
    private readonly UpdateService _service;
    private readonly UpdateCheckResult _result;
    private readonly bool _hasOpenInvoice;
    private readonly CancellationTokenSource _cancellation = new();

    public UpdateWindow(UpdateService service, UpdateCheckResult result, bool hasOpenInvoice)
    {
        InitializeComponent();
        _service = service;
        _result = result;
        _hasOpenInvoice = hasOpenInvoice;

        VersionSummaryText.Text = "Version " + result.CurrentVersion.ToString(3) + " → " + result.LatestVersion.ToString(3);
        // Without a manifest or with an empty notes list, one generic note is shown instead.
        ReleaseNotesList.ItemsSource = result.Manifest?.ReleaseNotes is { Count: > 0 } notes
            ? notes
            : new[] { "Performance, reliability and compatibility improvements." };
        // The size line appears only when the manifest gives a positive byte count.
        DownloadSizeText.Text = result.Manifest?.DownloadSizeBytes > 0
            ? "Download: " + FormatBytes(result.Manifest.DownloadSizeBytes)
            : "Secure installer from downloads.example";

        // Closing the window cancels the token passed to the download, which stops an unfinished
        // download.
        Closed += (_, _) => _cancellation.Cancel();
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        // Without a manifest there is nothing to download, so the click does nothing.
        if (_result.Manifest is null) return;
        if (_hasOpenInvoice)
        {
            // The default button is No, so only an explicit Yes closes an open invoice.
            var continueInstall = ModernDialog.Show(this,
                "Installing the update will close the app. Your open invoice review is not saved between launches.\n\nFinish or export the invoice first, or choose Continue only if you are ready to close it.",
                "Open invoice", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            if (continueInstall != MessageBoxResult.Yes) return;
        }

        // Both buttons stay disabled during the download so a second click cannot start another
        // one.
        InstallButton.IsEnabled = false;
        LaterButton.IsEnabled = false;
        ProgressPanel.Visibility = Visibility.Visible;
        ErrorText.Visibility = Visibility.Collapsed;
        DownloadProgressBar.IsIndeterminate = true;
        ProgressStatusText.Text = "Downloading update…";

        // Progress<T> posts its callback to the context where it was created, here the UI thread,
        // so the controls can be updated directly.
        var progress = new Progress<UpdateDownloadProgress>(value =>
        {
            if (value.Percentage is { } pct)
            {
                DownloadProgressBar.IsIndeterminate = false;
                DownloadProgressBar.Value = pct;
                ProgressPercentText.Text = $"{pct:0}% • {FormatBytes(value.BytesReceived)}";
            }
            else
            {
                // Without a known percentage the bar stays indeterminate and only the byte count
                // is shown.
                ProgressPercentText.Text = FormatBytes(value.BytesReceived);
            }
        });

        try
        {
            var installerPath = await _service.DownloadAndVerifyAsync(_result.Manifest, progress, _cancellation.Token);
            ProgressStatusText.Text = "Verified • opening installer…";
            DownloadProgressBar.IsIndeterminate = false;
            DownloadProgressBar.Value = 100;
            UpdateService.StartInstaller(installerPath);
            // The installer is started first, because shutting down ends this process.
            Application.Current.Shutdown();
        }
        catch (OperationCanceledException) when (_cancellation.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            ErrorText.Text = "Update was not installed. " + ex.Message;
            ErrorText.Visibility = Visibility.Visible;
            ProgressStatusText.Text = "Update stopped safely";
            InstallButton.IsEnabled = true;
            LaterButton.IsEnabled = true;
        }
    }

    private void Later_Click(object sender, RoutedEventArgs e) => Close();

    private static string FormatBytes(long bytes)
    {
        // Binary units with one decimal in the current culture: 5,242,880 bytes gives "5.0 MB",
        // and 1023 gives "1023 bytes".
        if (bytes >= 1024L * 1024 * 1024) return (bytes / (1024.0 * 1024 * 1024)).ToString("0.0") + " GB";
        if (bytes >= 1024L * 1024) return (bytes / (1024.0 * 1024)).ToString("0.0") + " MB";
        if (bytes >= 1024L) return (bytes / 1024.0).ToString("0.0") + " KB";
        return bytes + " bytes";
    }
}
