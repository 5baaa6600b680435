/*
 * Shows a modal window with a single text box and returns the entered text as Task<string?>. OK
 * returns the box's text. Cancel, Escape or closing the window returns null, so callers can tell
 * an empty answer from a cancelled one. As with the Yes/No dialog, only the Closed handler
 * completes the task.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;

namespace PelbeTec.App.Services;

/// <summary>
/// Dialog nhập 1 dòng text (modal).
/// OK → trả text; Cancel/Esc → trả null.
/// </summary>
public static class PromptDialog
{
    public static Task<string?> ShowAsync(
        Window owner,
        string title,
        string? defaultValue = "",
        string? placeholder = null,
        string okText = "Đồng ý",
        string cancelText = "Huỷ")
    {
        var tcs = new TaskCompletionSource<string?>();
        // The null default covers the window being closed from the title bar without any button.
        string? result = null;

        var input = new TextBox
        {
            Text = defaultValue,
            PlaceholderText = placeholder ?? "",
            MinWidth = 360,
            Margin = new Thickness(0, 0, 0, 16),
        };

        var btnOk = new Button
        {
            Content = okText,
            MinWidth = 100,
            MinHeight = 36,
            Classes = { "accent" },
            IsDefault = true,
        };
        var btnCancel = new Button { Content = cancelText, MinWidth = 100, MinHeight = 36 };

        var btns = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Children = { btnCancel, btnOk },
        };

        var root = new StackPanel
        {
            Margin = new Thickness(20),
            Children = { input, btns },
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

        // The "?? \"\"" keeps OK from ever returning null, so null always means cancelled.
        btnOk.Click += (_, _) => { result = input.Text ?? ""; win.Close(); };
        btnCancel.Click += (_, _) => { result = null; win.Close(); };
        // Escape is handled on the window itself, so it cancels wherever focus is inside the
        // dialog.
        win.KeyDown += (_, e) => { if (e.Key == Key.Escape) { result = null; win.Close(); } };

        // Every way of closing passes through here, and the task completes with whatever result
        // was last set.
        win.Closed += (_, _) => tcs.TrySetResult(result);

        // Focus vào textbox + select all khi mở
        win.Opened += (_, _) =>
        {
            // Selecting all on open means typing replaces the default value instead of appending
            // to it.
            input.SelectAll();
            input.Focus();
        };

        win.ShowDialog(owner);
        return tcs.Task;
    }
}
