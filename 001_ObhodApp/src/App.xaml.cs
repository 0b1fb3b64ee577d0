/*
 * Starts the app: builds the shared Runtime, the UpdateManager and the window, shows it and checks
 * for updates once. When an installer is launched, the app waits for the action in progress and
 * shuts down so the installer can replace it.
 */
using System.Windows;
namespace Obhod.App;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var runtime = new Runtime();
        var updates = new UpdateManager(runtime);
        var window = new MainWindow(runtime, updates);
        updates.Restarting += () => Dispatcher.InvokeAsync(async () => { await window.CancelAndWaitAsync(); Shutdown(); });
        window.Show();
        try { await updates.CheckAsync(); }
        catch (Exception ex) { runtime.Log(ex.Message); }
    }
}
