/*
 * Runs the update once the window loads: it runs UpdateService with the parsed options and shows
 * its progress. It then starts the installed application and shuts down, or in migration mode
 * shuts down at once. One cancellation source is cancelled by the Cancel button or by closing the
 * window mid-run. Any failure or cancellation swaps the Cancel button for Close.
 */
namespace MelvoVex;

using MelvoVex.Resources;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

public partial class MainWindow : Window
{
    private readonly UpdaterOptions _options;
    private readonly CancellationTokenSource _cts = new();

    public MainWindow(UpdaterOptions options)
    {
        InitializeComponent();
        _options = options;
        Loaded += async (_, _) => await RunAsync();

        Closing += (_, e) =>
        {
            // Cancels only while the run is live: once Cancel is clicked that button is disabled,
            // and once a failure is shown the Close button is visible.
            if (CancelButton.IsEnabled && !CloseButton.IsVisible)
            {
                _cts.Cancel();
            }
        };
    }

    private async Task RunAsync()
    {
        try
        {
            // Progress<T> created here posts reports back to the UI thread, so the handler can
            // update controls directly.
            var progress = new Progress<UpdateProgress>(p =>
            {
                StatusText.Text = p.Message;
                Progress.Value = p.Percent;
            });

            var service = new UpdateService();
            await service.ExecuteAsync(_options, progress, _cts.Token);

            if (_options.MigrationMode)
            {
                Application.Current.Shutdown(0);
                return;
            }

            StatusText.Text = Strings.UpdateCompleted;
            Progress.Value = 100;
            StartApplication();
            // Keeps the completion text on screen briefly before the updater exits.
            await Task.Delay(700);
            Application.Current.Shutdown(0);
        }
        catch (OperationCanceledException)
        {
            ShowFailure(Strings.UpdateCancelled);
        }
        catch (Exception ex)
        {
            ShowFailure(Strings.UpdateFailed + " " + ex.Message);
        }
    }

    private void StartApplication()
    {
        // IsValid rejects rooted executable paths, so this resolves inside the install directory.
        // A missing file throws into the general failure handler below.
        var executable = Path.GetFullPath(Path.Combine(_options.InstallDirectory, _options.ApplicationExecutable));
        if (!File.Exists(executable))
        {
            throw new FileNotFoundException(Strings.ApplicationNotFound, executable);
        }

        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(executable)
        {
            WorkingDirectory = _options.InstallDirectory,
            UseShellExecute = true
        });
    }

    private void ShowFailure(string message)
    {
        StatusText.Text = message;
        Progress.IsIndeterminate = false;
        CancelButton.Visibility = Visibility.Collapsed;
        CloseButton.Visibility = Visibility.Visible;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        CancelButton.IsEnabled = false;
        StatusText.Text = Strings.Cancelling;
        _cts.Cancel();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
