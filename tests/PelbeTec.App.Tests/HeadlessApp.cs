using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using PelbeTec.App.Views;
using PelbeTec.Core.Services;
using PelbeTec.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelbeTec.App.Tests;

/// <summary>
/// The real App, started headless once per test run; every UI test dispatches to it. Tests begin
/// behind the sign-in: the app's settings folder is a temporary one, its sign-in client points at
/// the stand-in server (stubs/SignInServer), and a user signs in through it before any test.
/// </summary>
internal static class HeadlessApp
{
    private static HeadlessUnitTestSession? _session;

    public static SignInStandIn? Server { get; private set; }

    public static HeadlessUnitTestSession Session => _session ??= StartSignedIn();

    // Not made yet, like ~/.config on a first start: the app makes it.
    public static readonly string ConfigHome = Path.Combine(Directory.CreateTempSubdirectory("pelbetec-home-").FullName, ".config");

    [ModuleInitializer]
    internal static void UseTemporarySettingsFolder() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);

    private static HeadlessUnitTestSession StartSignedIn()
    {
        Server = SignInStandIn.Start(new SignInStandIn.Options { Port = 0, Interval = 1, ExpiresIn = 60, SlowDownStep = 1 });
        Environment.SetEnvironmentVariable(DesktopAuthClient.ServerUrlVariable, Server.BaseAddress.AbsoluteUri);
        var session = HeadlessUnitTestSession.StartNew(typeof(HeadlessApp));
        Task.Run(SignIn).GetAwaiter().GetResult(); // off the test thread, whose context the awaits would wait for
        return session;
    }

    /// <summary>Popups in windows of their own, as on a desktop, not in the window's overlay.</summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions { OverlayPopups = false });

    /// <summary>A device code approved on the stand-in's page, its session saved where the app's start reads it.</summary>
    public static async Task SignIn()
    {
        using var client = DesktopAuthClient.FromSettings();
        var start = await client.StartAsync();
        await Decide(start.UserCode, "approve");
        var result = await client.WaitForApprovalAsync(start);
        SessionStore.CreateDefault().Save(result.Token!, result.Account);
    }

    /// <summary>What the user does on the stand-in's page: approve or deny a code.</summary>
    public static async Task Decide(string userCode, string action)
    {
        using var http = new HttpClient();
        using var answer = await http.PostAsync(new Uri(Server!.BaseAddress, "device"), new FormUrlEncodedContent(
            new Dictionary<string, string> { ["code"] = userCode, ["action"] = action, ["email"] = "gv@example.test" }));
        answer.EnsureSuccessStatusCode();
    }

    /// <summary>The main window the app's start opens for a bank folder.</summary>
    public static MainWindow MainWindowFor(string folder) =>
        Assert.IsType<MainWindow>(App.Start(folder, _ => { }, () => { }));
}
