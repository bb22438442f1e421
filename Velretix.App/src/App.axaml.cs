/*
 * Loads the app's XAML; on a classic desktop lifetime it then sets the main window and calls
 * UpdateService.CheckForUpdatesIfSupported before the base completion runs.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace Velretix.App;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow();
            UpdateService.CheckForUpdatesIfSupported();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
