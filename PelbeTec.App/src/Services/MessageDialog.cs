using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;

namespace PelbeTec.App.Services;

/// <summary>
/// MessageBox đơn giản: chỉ hiển thị message + nút OK.
/// Avalonia không có native message box, nên tự build 1 <see cref="Window"/> nhỏ.
/// Phải gọi từ UI thread.
/// </summary>
public static class MessageDialog
{
    /// <summary>
    /// Shows a non-modal OK box that needs no owner window, so it can be used before any main
    /// window exists; the task completes when the box is closed.
    /// </summary>
    public static Task ShowAsync(
        IClassicDesktopStyleApplicationLifetime desktop,
        string title,
        string message)
    {
        var tcs = new TaskCompletionSource();

        var msg = new TextBlock
        {
            Text = message,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 16),
        };

        var btnOk = new Button { Content = "OK", MinWidth = 100, HorizontalAlignment = HorizontalAlignment.Right };

        var root = new StackPanel
        {
            Margin = new Thickness(20),
            Children = { msg, btnOk },
        };

        var win = new Window
        {
            Title = title,
            Content = root,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
        };

        btnOk.Click += (_, _) => win.Close();
        win.Closed += (_, _) => tcs.TrySetResult();

        // Tạm set MainWindow, sau đó trả lại
        var oldMain = desktop.MainWindow;
        // The box is made MainWindow only while Show runs, then the previous one is put back; if
        // there was none, the box stays as MainWindow.
        desktop.MainWindow = win;
        win.Show();
        if (oldMain is not null) desktop.MainWindow = oldMain;

        return tcs.Task;
    }
}
