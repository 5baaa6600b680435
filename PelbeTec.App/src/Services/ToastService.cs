/*
 * Holds one shared notification manager attached to a top-level window and posts toasts to it
 * through the UI dispatcher. AttachTo must run first. Until then the Show methods do nothing,
 * except the undo variant, which runs the undo action at once. Titles fall back to localized
 * defaults, and errors use their own, longer duration.
 */
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Threading;
using PelbeTec.Core.Services;

namespace PelbeTec.App.Services;

/// <summary>
/// Wrapper quanh <see cref="WindowNotificationManager"/> — Avalonia API hiện đại cho toast.
/// </summary>
public static class ToastService
{
    /// <summary>
    /// Each AttachTo call replaces this, so toasts go to the most recently attached host.
    /// </summary>
    private static WindowNotificationManager? _current;

    /// <summary>Khởi tạo manager gắn vào TopLevel.</summary>
    public static void AttachTo(TopLevel host)
    {
        // MaxItems caps how many toasts are on screen at once, at four.
        _current = new WindowNotificationManager(host)
        {
            Position = NotificationPosition.BottomRight,
            MaxItems = 4,
        };
    }

    public static void ShowSuccess(string message, string? title = null)
        => Show(title ?? Localizer.Instance.T("toast_success_title", "Thành công"), message, NotificationType.Success, DefaultDuration);

    public static void ShowInfo(string message, string? title = null)
        => Show(title ?? Localizer.Instance.T("toast_info_title", "Thông báo"), message, NotificationType.Information, DefaultDuration);

    public static void ShowWarning(string message, string? title = null)
        => Show(title ?? Localizer.Instance.T("toast_warning_title", "Cảnh báo"), message, NotificationType.Warning, DefaultDuration);

    public static void ShowError(string message, string? title = null)
        => Show(title ?? Localizer.Instance.T("toast_error_title", "Có lỗi"), message, NotificationType.Error, ErrorDuration);

    /// <summary>Toast Success (6s) — bấm vào toast để hoàn tác.</summary>
    public static void ShowSuccessWithUndo(string message, Action undo, string? title = null)
    {
        // The field is read once into a local, so the posted lambda uses this manager even if
        // AttachTo swaps it meanwhile.
        var host = _current;
        if (host is null) { undo?.Invoke(); return; }
        var loc = Localizer.Instance;
        var undoHint = loc.T("toast_undo_hint", " (Bấm để hoàn tác)");
        // The hint is appended to the text; for example, "Saved" becomes "Saved" followed by the
        // localized click-to-undo hint.
        var fullMsg = message + undoHint;
        var t = title ?? loc.T("toast_success_title", "Thành công");
        Dispatcher.UIThread.Post(() =>
        {
            // Clicking the toast runs undo. Its six-second lifetime is fixed and ignores
            // DefaultDuration and ErrorDuration.
            host.Show(new Notification(t, fullMsg, NotificationType.Success, TimeSpan.FromSeconds(6), onClick: () => undo?.Invoke()));
        });
    }

    private static void Show(string title, string message, NotificationType type, TimeSpan expiration)
    {
        var host = _current;
        if (host is null) return;
        // Post only queues the work, so Show returns before the toast appears and can be called
        // off the UI thread.
        Dispatcher.UIThread.Post(() =>
        {
            host.Show(new Notification(title, message, type, expiration));
        });
    }

    /// <summary>
    /// Both durations are read at call time, so changing them affects only later toasts.
    /// </summary>
    public static TimeSpan DefaultDuration { get; set; } = TimeSpan.FromSeconds(3);
    public static TimeSpan ErrorDuration   { get; set; } = TimeSpan.FromSeconds(6);
}
