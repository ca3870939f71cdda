/*
 * Loads settings, builds the main window, copies the support contact into the view model that its
 * constructor set as DataContext, then shows it.
 */
using System.Windows;
using FenlaVik.Core.Configuration;

namespace FenlaVik.UI;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var settings = AppSettings.Load();
        var mainWindow = new MainWindow();
        ((ViewModels.MainViewModel)mainWindow.DataContext).Contact = settings.SupportContact;
        mainWindow.Show();
    }
}
