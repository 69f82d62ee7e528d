/*
 * Startup reads the command-line options and applies their language. It then either shows a
 * localized error and exits with code 2, or opens the main window with the options.
 */
using System.Windows;
using MelvoVex.Resources;

namespace MelvoVex;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var options = UpdaterOptions.Parse(e.Args);
        LocalizationHelper.Initialize(options.Language);
        if (!options.IsValid(out var error))
        {
            MessageBox.Show(error, Strings.UpdaterTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(2);
            return;
        }

        MainWindow = new MainWindow(options);
        MainWindow.Show();
    }
}
