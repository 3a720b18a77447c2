/*
 * Parses the command-line arguments into a startup command and opens the main window with it.
 */
using System.Windows;

namespace LockBox;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        MainWindow = new MainWindow(AppStartupCommand.Parse(e.Args));
        MainWindow.Show();
    }
}
