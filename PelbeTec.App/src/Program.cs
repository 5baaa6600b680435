using Avalonia;
using Velopack;

namespace PelbeTec.App;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack handles its install/update hooks first and may exit the process here.
        VelopackApp.Build().Run();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
