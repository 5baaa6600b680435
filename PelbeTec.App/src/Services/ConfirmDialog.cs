/*
 * Builds a small modal Yes/No window in code and exposes the user's choice as a Task<bool>. The
 * button handlers only record the choice and close the window. The window's Closed event is the
 * one place that completes the task, so closing from the title bar also resolves it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;

namespace PelbeTec.App.Services;

/// <summary>
/// Dialog Yes/No (modal).
/// </summary>
public static class ConfirmDialog
{
    public static Task<bool> ShowAsync(
        Window owner,
        string title,
        string message,
        string yesText = "Có",
        string noText = "Không")
    {
        var tcs = new TaskCompletionSource<bool>();
        // Starts as false, so a window closed without pressing either button reports No.
        bool result = false;

        var msg = new TextBlock
        {
            Text = message,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 16),
        };

        var btnNo = new Button { Content = noText, MinWidth = 100, MinHeight = 36 };
        // IsDefault lets Enter trigger Yes, which is styled as the accent button.
        var btnYes = new Button
        {
            Content = yesText,
            MinWidth = 100,
            MinHeight = 36,
            Classes = { "accent" },
            IsDefault = true,
        };

        var btns = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Children = { btnNo, btnYes },
        };

        var root = new StackPanel
        {
            Margin = new Thickness(20),
            Children = { msg, btns },
        };

        var win = new Window
        {
            Title = title,
            Content = root,
            Width = 440,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
        };

        // The result is assigned before Close, so the value is in place when the Closed handler
        // reads it.
        btnYes.Click += (_, _) => { result = true;  win.Close(); };
        btnNo.Click  += (_, _) => { result = false; win.Close(); };

        // TrySetResult is used so that a second completion attempt is ignored instead of throwing.
        win.Closed += (_, _) => tcs.TrySetResult(result);
        // The Task from ShowDialog is not awaited; callers await the TaskCompletionSource task,
        // which completes on Closed.
        win.ShowDialog(owner);

        return tcs.Task;
    }
}
