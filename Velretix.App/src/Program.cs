using Avalonia;
using System;

namespace Velretix.App;

/// <summary>
/// Avalonia application entry point.
/// </summary>
static class Program
{
    /// <summary>
    /// Avalonia desktop apps need a single-threaded apartment main thread for platform services
    /// such as clipboard and dialogs.
    /// Windows clipboard and drag-and-drop need a single-threaded COM apartment.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
        => BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
