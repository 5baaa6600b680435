/*
 * Builds and shows a modal window that edits one part's name, file, question type and group, and
 * returns the outcome through a task. ShowAsync fills the controls from the initial PartEdit. The
 * browse button puts a locally picked .docx path into the file box, and OK builds a new PartEdit
 * from the controls. Every way of closing ends in the Closed handler, which completes the task
 * with whatever result holds at that moment: OK sets it before closing, while Cancel and Esc clear
 * it. DocxType supplies the Word filter that the bank's other pickers also use.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using PelbeTec.Core.Services;

namespace PelbeTec.App.Services;

/// <summary>
/// What the part dialog edits: the part's name, its file (a name in the bank folder, or a path
/// picked elsewhere), its question type LoaiCH and its group's Ma ("" = no group).
/// </summary>
public record PartEdit(string Ten, string File, int LoaiCH, string Nhom);

/// <summary>
/// Dialog sửa phần (modal).
/// OK → trả giá trị mới; Cancel/Esc → trả null.
/// </summary>
public static class PartEditDialog
{
    /// <summary>
    /// Returns at once with the task; the caller awaits it, and it completes only after the window
    /// has closed.
    /// </summary>
    public static Task<PartEdit?> ShowAsync(Window owner, PartEdit initial, IReadOnlyList<GroupChoice> groups)
    {
        var tcs = new TaskCompletionSource<PartEdit?>();
        // Stays null unless OK runs, so closing the window by its frame also yields null.
        PartEdit? result = null;
        var loc = Localizer.Instance;

        var name = new TextBox { Text = initial.Ten };
        var file = new TextBox { Text = initial.File };
        var browse = new Button { Content = loc.T("part_edit_browse", "Chọn tệp…"), MinHeight = 32 };
        // The button sits in the Auto column, so the file box takes the remaining width.
        Grid.SetColumn(browse, 1);
        var fileRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8,
            Children = { file, browse },
        };
        // LoaiCH as the engine reads it: 0 questions without options, keyed by their solution
        // tables; 1 questions with options, shuffled into variants.
        var type = new ComboBox
        {
            ItemsSource = new[] { loc.T("part_type_single", "Câu hỏi không phương án (đáp án theo bảng lời giải)"),
                loc.T("part_type_group", "Câu hỏi có phương án (trộn thành các đề hoán vị)") },
            SelectedIndex = initial.LoaiCH == 1 ? 1 : 0,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // Preselects the group whose Ma equals the part's Nhom. An unknown Ma falls back to the
        // first entry, which is the no-group entry when the list is built by GroupChoices, so OK
        // would then clear the part's group.
        var group = new ComboBox
        {
            ItemsSource = groups,
            SelectedItem = groups.FirstOrDefault(g => g.Ma == initial.Nhom) ?? groups.FirstOrDefault(),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };

        // IsDefault lets Enter in any field act as OK.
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
            Margin = new Thickness(0, 8, 0, 0),
            Children = { btnCancel, btnOk },
        };

        var root = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 6,
            Children =
            {
                new TextBlock { Text = loc.T("part_edit_name", "Tên phần") }, name,
                new TextBlock { Text = loc.T("part_edit_file", "Tệp câu hỏi") }, fileRow,
                new TextBlock { Text = loc.T("part_edit_type", "Loại câu hỏi") }, type,
                new TextBlock { Text = loc.T("part_edit_group", "Nhóm") }, group,
                btns,
            },
        };

        var win = new Window
        {
            Title = loc.T("bank_btn_edit_part", "Sửa phần"),
            Content = root,
            Width = 480,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
        };

        browse.Click += async (_, _) =>
        {
            // The picker offers only .docx files.
            var picked = await win.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = loc.T("bank_pick_docx_title", "Chọn tệp câu hỏi (.docx)"),
                FileTypeFilter = [DocxType()],
            });
            // TryGetLocalPath gives null for an item with no local path; the file box then keeps
            // its text.
            if (picked.Count > 0 && picked[0].TryGetLocalPath() is { } path)
                file.Text = path;
        };
        btnOk.Click += (_, _) =>
        {
            // The name is kept as typed while the file is trimmed. The type maps back by index:
            // index 1 gives 1, anything else gives 0, so a part that came in with LoaiCH 2 returns
            // 0. No selected group gives "".
            result = new PartEdit(name.Text ?? "", (file.Text ?? "").Trim(), type.SelectedIndex == 1 ? 1 : 0,
                (group.SelectedItem as GroupChoice)?.Ma ?? "");
            win.Close();
        };
        btnCancel.Click += (_, _) => { result = null; win.Close(); };
        win.KeyDown += (_, e) => { if (e.Key == Key.Escape) { result = null; win.Close(); } };
        // TrySetResult reads result at close time, and it cannot throw if Closed were raised
        // again.
        win.Closed += (_, _) => tcs.TrySetResult(result);
        // Selecting the whole name on open lets typing replace it.
        win.Opened += (_, _) => { name.SelectAll(); name.Focus(); };

        // The task returned by ShowDialog is not awaited; the completion source carries the value
        // instead.
        win.ShowDialog(owner);
        return tcs.Task;
    }

    /// <summary>The picker filter for Word question files.</summary>
    public static FilePickerFileType DocxType() =>
        new(Localizer.Instance.T("file_type_docx", "Tài liệu Word (.docx)")) { Patterns = ["*.docx"] };
}
