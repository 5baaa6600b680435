/*
 * Shows a modal grid where copies of the skills are edited, and returns the new list only when
 * every code passes a check. ShowAsync copies each incoming skill into an observable collection
 * that the grid binds to. Add and remove change that collection, and OK commits any open cell
 * edit, trims the codes, checks them and then hands back the collection's items. The result goes
 * through a completion source that is completed on Closed, so every close path yields the value
 * held in result at that time.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using PelbeTec.Core.Models;
using PelbeTec.Core.Services;

namespace PelbeTec.App.Services;

/// <summary>
/// Dialog quản lý kỹ năng (modal): a grid of the skills (Ma, Ten, GhiChu) edited in place, with
/// add and remove. Works on copies, so Cancel leaves the bank's skills untouched.
/// </summary>
public static class SkillsDialog
{
    /// <summary>
    /// Returns the edited list on OK, null on Cancel, Esc or closing the window. OK is refused
    /// while a code is empty or used twice (a skill's code names its grid column).
    /// </summary>
    public static Task<List<TestSkill>?> ShowAsync(Window owner, IEnumerable<TestSkill> skills)
    {
        var tcs = new TaskCompletionSource<List<TestSkill>?>();
        List<TestSkill>? result = null;
        var loc = Localizer.Instance;

        // Only Ma, Ten and GhiChu are carried over from the originals into the new objects, and
        // the grid edits these copies.
        var rows = new ObservableCollection<TestSkill>(
            skills.Select(s => new TestSkill { Ma = s.Ma, Ten = s.Ten, GhiChu = s.GhiChu }));

        // With generation and sorting off, the grid shows just these three columns, and the row
        // order stays the list order that OK returns.
        var grid = new DataGrid
        {
            ItemsSource = rows,
            AutoGenerateColumns = false,
            CanUserSortColumns = false,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            Height = 260,
            Columns =
            {
                new DataGridTextColumn { Header = loc.T("skills_col_code", "Mã"), Binding = new Binding(nameof(TestSkill.Ma)), Width = new DataGridLength(90) },
                new DataGridTextColumn { Header = loc.T("skills_col_name", "Tên"), Binding = new Binding(nameof(TestSkill.Ten)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) },
                new DataGridTextColumn { Header = loc.T("skills_col_note", "Ghi chú"), Binding = new Binding(nameof(TestSkill.GhiChu)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) },
            },
        };

        var btnAdd = new Button { Content = loc.T("skills_btn_add", "Thêm kỹ năng"), MinHeight = 32 };
        var btnRemove = new Button { Content = loc.T("btn_remove", "Xóa"), MinHeight = 32 };
        // Hidden until a failed OK; once shown it stays shown while the window is open.
        var error = new TextBlock
        {
            Foreground = Avalonia.Media.Brushes.Firebrick,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            IsVisible = false,
        };

        // Unlike OK in the other dialogs, this button is not IsDefault, so Enter does not close
        // the window.
        var btnOk = new Button
        {
            Content = loc.T("btn_ok", "Đồng ý"),
            MinWidth = 100,
            MinHeight = 36,
            Classes = { "accent" },
        };
        var btnCancel = new Button { Content = loc.T("btn_cancel", "Hủy"), MinWidth = 100, MinHeight = 36 };

        var root = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 8,
            Children =
            {
                grid,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { btnAdd, btnRemove } },
                error,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Margin = new Thickness(0, 8, 0, 0),
                    Children = { btnCancel, btnOk },
                },
            },
        };

        var win = new Window
        {
            Title = loc.T("bank_btn_manage_skills", "Quản lý kỹ năng"),
            Content = root,
            Width = 560,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
        };

        // The new row is selected, scrolled into view and opened for editing on its first column,
        // so typing starts in the code cell.
        btnAdd.Click += (_, _) =>
        {
            var skill = new TestSkill();
            rows.Add(skill);
            grid.SelectedItem = skill;
            grid.ScrollIntoView(skill, grid.Columns[0]);
            grid.CurrentColumn = grid.Columns[0];
            grid.Focus();
            grid.BeginEdit();
        };
        btnRemove.Click += (_, _) =>
        {
            // Any cell edit in progress is dropped before its row can be removed.
            grid.CancelEdit();
            // Nothing is removed when no row is selected.
            if (grid.SelectedItem is TestSkill skill) rows.Remove(skill);
        };
        btnOk.Click += (_, _) =>
        {
            // Commits an open cell's text into its bound skill, so the value still being typed is
            // included in the check.
            grid.CommitEdit();
            // Trimming changes the rows in place, so it sticks even when the check below refuses
            // OK.
            foreach (var s in rows) s.Ma = s.Ma.Trim();
            var codes = rows.Select(s => s.Ma).ToList();
            // Codes are compared ignoring case after the trim. For example, "a" and " A " become
            // "a" and "A", which give 1 distinct code out of 2, so OK is refused. A code of only
            // spaces becomes empty and is refused too.
            if (codes.Any(string.IsNullOrEmpty) || codes.Distinct(StringComparer.OrdinalIgnoreCase).Count() != codes.Count)
            {
                error.Text = loc.T("skills_err_code", "Mỗi kỹ năng cần một mã riêng, không để trống.");
                error.IsVisible = true;
                return;
            }
            // Hands back the edited copies themselves, in grid order.
            result = [.. rows];
            win.Close();
        };
        btnCancel.Click += (_, _) => { result = null; win.Close(); };
        win.KeyDown += (_, e) => { if (e.Key == Key.Escape) { result = null; win.Close(); } };
        // Reads result when the window closes, so Cancel, Esc and the frame all give null unless
        // OK set a list first.
        win.Closed += (_, _) => tcs.TrySetResult(result);

        win.ShowDialog(owner);
        return tcs.Task;
    }
}
