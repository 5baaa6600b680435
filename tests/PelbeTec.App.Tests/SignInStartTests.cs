/*
 * Checks the app's start when no session is saved. A device-code sign-in is first denied, then
 * approved, and only the approval opens the main window. The sign-in window's view model is polled
 * with Until, since approval arrives asynchronously from the sign-in server that HeadlessApp runs.
 */
using Avalonia.Controls;
using PelbeTec.App.ViewModels;
using PelbeTec.App.Views;
using PelbeTec.Core.Services;
using Xunit;

namespace PelbeTec.App.Tests;

/// <summary>The app's start: SignInWindow first without a session, the main window only after approval.</summary>
public sealed class SignInStartTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("pelbetec-start-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Polls the condition up to 100 times, 100 ms apart, so about ten seconds. It then asserts
    /// once more, so a timeout fails the test.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 100 && !done(); i++) await Task.Delay(100);
        Assert.True(done());
    }

    [Fact]
    public async Task Without_a_session_sign_in_comes_first_and_approval_opens_the_main_window()
    {
        Window? opened = null;
        var quit = false;
        await HeadlessApp.Session.Dispatch(async () =>
        {
            // HeadlessApp signs in when its session starts. Clearing the store removes that
            // session, so Start must show the sign-in window.
            SessionStore.CreateDefault().Clear();
            // The callbacks record which window the start opens after sign-in, and whether it
            // asked to quit.
            var window = Assert.IsType<SignInWindow>(App.Start(_folder, w => opened = w, () => quit = true));
            window.Show();
            var vm = (SignInViewModel)window.DataContext!;

            // The command receives the window itself as its parameter.
            vm.SignInCommand.Execute(window);
            await Until(() => vm.UserCode.Length > 0);
            await HeadlessApp.Decide(vm.UserCode, "deny");
            // A denied code must end in an error without opening any window.
            await Until(() => vm.HasError);
            Assert.Null(opened);

            vm.SignInCommand.Execute(window);
            // The second attempt waits for a fresh code before approving it.
            await Until(() => vm.IsWaiting && vm.UserCode.Length > 0);
            await HeadlessApp.Decide(vm.UserCode, "approve");
            await Until(() => opened != null);
            return true;
        }, CancellationToken.None);

        Assert.IsType<MainWindow>(opened);
        Assert.False(quit);
        // The session file is found under ConfigHome, the folder HeadlessApp sets as
        // XDG_CONFIG_HOME.
        Assert.True(File.Exists(Path.Combine(HeadlessApp.ConfigHome, "PelbeTec", "session.dat")));
        // The next start restores the saved session and goes straight to the main window.
        await HeadlessApp.Session.Dispatch(() => HeadlessApp.MainWindowFor(_folder), CancellationToken.None);
    }
}
