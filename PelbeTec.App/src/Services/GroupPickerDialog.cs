using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using PelbeTec.Core.Services;

namespace PelbeTec.App.Services;

/// <summary>One entry of a group list: the group's Ma ("" = no group) and the text shown.</summary>
public record GroupChoice(string Ma, string Label)
{
    public override string ToString() => Label;
}

/// <summary>
/// Dialog chọn nhóm (modal): a list of the groups, the first entry meaning "no group".
/// </summary>
public static class GroupPickerDialog
{
    /// <summary>
    /// Returns the chosen group's Ma ("" for no group) on OK or double-click, null on Cancel, Esc
    /// or closing the window.
    /// </summary>
    public static Task<string?> ShowAsync(Window owner, string title, IReadOnlyList<GroupChoice> choices, string? current)
    {
        var tcs = new TaskCompletionSource<string?>();
        string? result = null;
        var loc = Localizer.Instance;

        var list = new ListBox
        {
            ItemsSource = choices,
            SelectedItem = choices.FirstOrDefault(c => c.Ma == current) ?? choices.FirstOrDefault(),
            Height = 280,
            Margin = new Thickness(0, 0, 0, 16),
        };

        var btnOk = new Button
        {
            Content = loc.T("btn_ok", "Đồng ý"),
            MinWidth = 100,
            MinHeight = 36,
            Classes = { "accent" },
            IsDefault = true,
        };
        var btnCancel = new Button { Content = loc.T("btn_cancel", "Hủy"), MinWidth = 100, MinHeight = 36 };

        var btns = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Children = { btnCancel, btnOk },
        };

        var win = new Window
        {
            Title = title,
            Content = new StackPanel { Margin = new Thickness(20), Children = { list, btns } },
            Width = 400,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
        };

        void Accept()
        {
            if (list.SelectedItem is not GroupChoice choice) return;
            result = choice.Ma;
            win.Close();
        }

        btnOk.Click += (_, _) => Accept();
        list.DoubleTapped += (_, _) => Accept();
        btnCancel.Click += (_, _) => { result = null; win.Close(); };
        win.KeyDown += (_, e) => { if (e.Key == Key.Escape) { result = null; win.Close(); } };
        win.Closed += (_, _) => tcs.TrySetResult(result);
        win.Opened += (_, _) => list.Focus();

        win.ShowDialog(owner);
        return tcs.Task;
    }
}
