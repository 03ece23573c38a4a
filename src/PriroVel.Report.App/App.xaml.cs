using System.Windows;
using InstallReporting;
using PriroVel.Report.App.Services;
using PriroVel.Report.App.ViewModels;

namespace PriroVel.Report.App;

public partial class App : Application
{
    private void OnStartup(object sender, StartupEventArgs e)
    {
        InstallPing.PingInBackground();
        Analytics.Start();
        // Created on the UI thread: the view model schedules its update check on this context.
        var window = new MainWindow { DataContext = new MainViewModel() };
        MainWindow = window;
        window.Show();
    }

    private void OnExit(object sender, ExitEventArgs e) => Analytics.Shutdown();
}
