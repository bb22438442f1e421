using Avalonia;
using System;

namespace Velretix.App;

static class Program
{
    /// <summary>
    /// Avalonia desktop apps need a single-threaded apartment main thread for platform services
    /// such as clipboard and dialogs.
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
