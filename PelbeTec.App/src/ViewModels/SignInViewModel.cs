/*
 * Drives the device sign-in window. A start request gives a user code and a verification link, the
 * browser is opened on the link, and the client is polled until an answer comes. The
 * CancellationTokenSource in _wait belongs to the current attempt: SignInAsync replaces it,
 * StopWaiting cancels and drops it, and a finished attempt clears the waiting state only if it
 * still owns _wait. IsWaiting and ErrorMessage also raise notifications for the derived IsIdle and
 * HasError. Result holds the last outcome, and the window is closed with it only on approval or
 * Cancel.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using PelbeTec.Core.Services;

namespace PelbeTec.App.ViewModels;

/// <summary>
/// SignInWindow: starts a device sign-in, shows the user code and link, waits for the answer and
/// saves the session. Only an approval closes the window (with <see cref="Result"/> Approved); a
/// denied or expired code shows its error and the user may try again.
/// </summary>
public class SignInViewModel : ViewModelBase
{
    private readonly DesktopAuthClient _client;
    private readonly SessionStore _store;
    /// <summary>
    /// The cancellation source of the attempt in progress; null when no attempt is waiting.
    /// </summary>
    private CancellationTokenSource? _wait;
    private bool _isWaiting;
    /// <summary>
    /// Empty strings rather than null, so the Length checks behind HasError and the copy command
    /// hold from the start.
    /// </summary>
    private string _userCode = "";
    private string _verificationUrl = "";
    private string _errorMessage = "";

    /// <param name="reason">Why sign-in is needed: SessionEnded and OfflineExpired show a warning.</param>
    public SignInViewModel(DesktopAuthClient client, SessionStore store, SessionRestore reason = SessionRestore.NeedSignIn)
    {
        _client = client;
        _store = store;
        var loc = Localizer.Instance;
        // Any other reason, NeedSignIn included, gives an empty warning, so HasWarning is false.
        WarningMessage = reason switch
        {
            SessionRestore.SessionEnded => loc.T("signin_warn_session_ended", "Phiên đăng nhập đã kết thúc. Vui lòng đăng nhập lại."),
            SessionRestore.OfflineExpired => string.Format(loc.T("signin_warn_offline_expired",
                "Không kết nối được máy chủ quá {0} ngày. Vui lòng đăng nhập lại."), SessionStore.OfflinePeriod.Days),
            _ => "",
        };
        // The views pass their window as the parameter; with no window, an approval still saves
        // the session but nothing is closed.
        SignInCommand = new RelayCommand(p => SignInAsync(p as Window));
        OpenBrowserCommand = new RelayCommand(_ => OpenBrowser(showError: true));
        CopyLinkCommand = new RelayCommand(p => CopyLinkAsync(p as Window));
        // Polling stops before the window closes, and Result is set to Cancelled even if an
        // earlier attempt had set another value.
        CancelCommand = new RelayCommand(p =>
        {
            StopWaiting();
            Result = SignInResult.Cancelled;
            (p as Window)?.Close(Result);
        });
    }

    /// <summary>The outcome of the last attempt; Cancelled until one ends. Closing the window by its frame leaves it as it is.</summary>
    public SignInResult Result { get; private set; } = SignInResult.Cancelled;

    public string WarningMessage { get; }
    public bool HasWarning => WarningMessage.Length > 0;

    public bool IsWaiting
    {
        get => _isWaiting;
        // IsIdle is raised only when the value really changes.
        private set { if (SetField(ref _isWaiting, value)) OnPropertyChanged(nameof(IsIdle)); }
    }

    public bool IsIdle => !IsWaiting;

    public string UserCode { get => _userCode; private set => SetField(ref _userCode, value); }
    public string VerificationUrl { get => _verificationUrl; private set => SetField(ref _verificationUrl, value); }

    public string ErrorMessage
    {
        get => _errorMessage;
        private set { if (SetField(ref _errorMessage, value)) OnPropertyChanged(nameof(HasError)); }
    }

    public bool HasError => ErrorMessage.Length > 0;

    public RelayCommand SignInCommand { get; }
    public RelayCommand OpenBrowserCommand { get; }
    public RelayCommand CopyLinkCommand { get; }
    public RelayCommand CancelCommand { get; }

    /// <summary>Stops polling; the window calls it when it closes.</summary>
    public void StopWaiting()
    {
        // The old attempt observes the cancellation through its own token, while the next attempt
        // creates a new source.
        _wait?.Cancel();
        _wait = null;
        IsWaiting = false;
    }

    private async Task SignInAsync(Window? window)
    {
        // A second press first cancels the earlier attempt's polling and clears the old error.
        StopWaiting();
        ErrorMessage = "";
        // The local copy keeps this attempt's source after _wait is replaced; the catch filter and
        // the final check both rely on it.
        var wait = _wait = new CancellationTokenSource();
        var loc = Localizer.Instance;
        try
        {
            var start = await _client.StartAsync(wait.Token);
            UserCode = start.UserCode;
            VerificationUrl = _client.VerificationUrl(start.UserCode);
            // Waiting starts only after the start request succeeds, so the code and link appear
            // together with the waiting state.
            IsWaiting = true;
            // signin_browser_hint: the page opens by itself; the link is there when it does not.
            OpenBrowser(showError: false);

            // The browser was opened with showError false, so a failed launch leaves only the
            // shown link while polling goes on.
            var answer = await _client.WaitForApprovalAsync(start, wait.Token);
            switch (answer)
            {
                // Approval counts only with a token; an Approved answer without one falls to the
                // default case and ends as Failed.
                case { Status: DevicePollStatus.Approved, Token: { } token }:
                    // The session is saved before the window closes, because the Closed handler in
                    // App opens the main window on Approved.
                    _store.Save(token, answer.Account);
                    Result = SignInResult.Approved;
                    StopWaiting();
                    window?.Close(Result);
                    return;
                case { Status: DevicePollStatus.Denied }:
                    Result = SignInResult.Denied;
                    ErrorMessage = loc.T("signin_err_denied", "Yêu cầu đăng nhập đã bị từ chối.");
                    break;
                case { Status: DevicePollStatus.Expired }:
                    Result = SignInResult.Expired;
                    ErrorMessage = loc.T("signin_err_expired", "Mã xác nhận đã hết hạn. Hãy đăng nhập lại.");
                    break;
                default:
                    Result = SignInResult.Failed;
                    ErrorMessage = loc.T("signin_err_failed", "Không đăng nhập được.");
                    break;
            }
        }
        catch (OperationCanceledException) when (wait.IsCancellationRequested)
        {
            // Only the cancellation of this attempt is silent; Result and ErrorMessage stay as
            // they were.
            return;
        }
        catch (Exception ex)
        {
            // Any other failure, from the start request or from polling, ends as Failed with the
            // exception's message added.
            Result = SignInResult.Failed;
            ErrorMessage = loc.T("signin_err_failed", "Không đăng nhập được.") + " " + ex.Message;
        }
        // When another attempt has already replaced _wait, its waiting state is left alone.
        if (_wait == wait) StopWaiting();
    }

    private void OpenBrowser(bool showError)
    {
        try
        {
            // With UseShellExecute the system opens the link in its default handler. Before any
            // start the link is empty, the call throws, and with showError the error is shown.
            Process.Start(new ProcessStartInfo(VerificationUrl) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            if (showError)
                ErrorMessage = Localizer.Instance.T("signin_err_browser", "Không mở được trình duyệt.") + " " + ex.Message;
        }
    }

    private async Task CopyLinkAsync(Window? window)
    {
        // Nothing is copied before a link exists or when no window is passed.
        if (window?.Clipboard is { } clipboard && VerificationUrl.Length > 0)
            await clipboard.SetTextAsync(VerificationUrl);
    }
}
