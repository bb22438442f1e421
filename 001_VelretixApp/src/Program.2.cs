using Avalonia;

namespace Velretix.App;

/// <summary>
/// Avalonia application entry point.
/// </summary>
internal class Program
{
    /// <summary>
    /// Windows clipboard and drag-and-drop need a single-threaded COM apartment.
    /// </summary>
    [STAThread]
    public static void Main(string[] args) =>
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
