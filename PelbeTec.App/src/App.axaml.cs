using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using PelbeTec.App.ViewModels;
using PelbeTec.App.Views;
using PelbeTec.Core.Services;

namespace PelbeTec.App;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // The texts are loaded before the first window, so {l:T key} shows words, not keys.
        LanguageData.Instance = LanguageData.Load(LanguageData.DefaultLanguage);

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Until the main window is up, closing SignInWindow must not end the app by itself.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            desktop.MainWindow = Start(BankFolder(desktop.Args), main =>
            {
                desktop.MainWindow = main;
                main.Show();
                desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
            }, () => desktop.Shutdown());
            if (desktop.MainWindow is MainWindow)
                desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// The start: restores the saved session; when that does not give SignedIn or SignedInOffline,
    /// SignInWindow comes first and the main window opens (through <paramref name="openMain"/>) only
    /// after an approval; any other end of SignInWindow calls <paramref name="quit"/>.
    /// </summary>
    public static Window Start(string bankFolder, Action<Window> openMain, Action quit)
    {
        var client = DesktopAuthClient.FromSettings();
        var store = SessionStore.CreateDefault();
        var restore = store.RestoreAsync(client).GetAwaiter().GetResult();
        if (restore is SessionRestore.SignedIn or SessionRestore.SignedInOffline)
            return new MainWindow(new TestBankViewModel(bankFolder));

        var vm = new SignInViewModel(client, store, restore);
        var signIn = new SignInWindow(vm);
        signIn.Closed += (_, _) =>
        {
            if (vm.Result == SignInResult.Approved) openMain(new MainWindow(new TestBankViewModel(bankFolder)));
            else quit();
        };
        return signIn;
    }

    /// <summary>
    /// The bank folder named on the command line, else the default bank under the settings folder.
    /// </summary>
    public static string BankFolder(string[]? args)
    {
        if (args is { Length: > 0 } && !string.IsNullOrWhiteSpace(args[0]))
            return Path.GetFullPath(args[0]);
        var folder = Path.Combine(AppServices.SettingPath, "Bank");
        Directory.CreateDirectory(folder);
        return folder;
    }
}
