using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using PelbeTec.App.Services;
using PelbeTec.App.Views;
using PelbeTec.Core.DocumentEngine;
using PelbeTec.Core.Models;
using PelbeTec.Core.Persistence;
using PelbeTec.Core.Services;

namespace PelbeTec.App.ViewModels;

/// <summary>A problem found in the bank, shown in the view's warnings bar.</summary>
public record BankWarning(string Header);

/// <summary>
/// The bank of one folder (its NHCH.json) as TestBankView shows it: the parts in the grid, the
/// group tree, the skills that make the grid's per-skill columns.
/// </summary>
public class TestBankViewModel : ViewModelBase
{
    private TestBank _bank = new();
    private GroupNodeViewModel? _selectedGroup;
    private TestPart? _selectedPart;
    private bool _isBusy;
    // The legacy bank's problem for the warnings bar (migrator unavailable or failed).
    private string? _legacyProblem;
    private bool _migrationStarted;

    public TestBankViewModel(string bankFolder)
    {
        BankFolder = bankFolder;
        Parts.CollectionChanged += OnPartsChanged;
        Warnings.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasWarnings));

        SaveCommand = new RelayCommand(_ => SaveAndReport());
        OpenFileCommand = new RelayCommand(_ => OpenPartFile(), _ => SelectedPart != null);
        MovePartUpCommand = new RelayCommand(p => MovePart(p as TestPart ?? SelectedPart, -1));
        MovePartDownCommand = new RelayCommand(p => MovePart(p as TestPart ?? SelectedPart, 1));
        ToggleSelectAllCommand = new RelayCommand(_ => SetAllChecked(SelectAllState != true));
        ClearSelectionCommand = new RelayCommand(_ => SetAllChecked(false));

        ManageStructuresCommand = new RelayCommand(p => OpenStructureEditorAsync(Owner(p)));

        AddFileCommand = new RelayCommand(p => PickAndAddFilesAsync(Owner(p)));
        RestoreCommand = new RelayCommand(p => RestoreAsync(Owner(p)));
        ConvertToolsCommand = new RelayCommand(p => ConvertAsync(Owner(p)));
        ManageSkillsCommand = new RelayCommand(p => ManageSkillsAsync(Owner(p)));
        // The grid's context menu acts on the grid's selection, the bulk bar on the ticked parts.
        EditPartCommand = new RelayCommand(p => EditPartAsync(Owner(p), GridSelection().FirstOrDefault()));
        SetGroupCommand = new RelayCommand(p => PickGroupForAsync(Owner(p), GridSelection()));
        RemovePartCommand = new RelayCommand(p => ConfirmRemovePartsAsync(Owner(p), GridSelection()));
        RecalculateCommand = new RelayCommand(_ => RecountAsync(CheckedParts() is { Count: > 0 } c ? c : GridSelection()));
        BulkEditCommand = new RelayCommand(p => EditPartAsync(Owner(p), CheckedParts().FirstOrDefault()));
        BulkSetGroupCommand = new RelayCommand(p => PickGroupForAsync(Owner(p), CheckedParts()));
        BulkRemoveCommand = new RelayCommand(p => ConfirmRemovePartsAsync(Owner(p), CheckedParts()));
        // The group row menu acts on the selected group (its "..." button selects the row).
        AddRootGroupCommand = new RelayCommand(p => PromptNewGroupAsync(Owner(p), ""));
        AddChildGroupCommand = new RelayCommand(p => SelectedGroup is { } g ? PromptNewGroupAsync(Owner(p), g.Ma) : Task.CompletedTask);
        RenameGroupCommand = new RelayCommand(p => PromptRenameGroupAsync(Owner(p), SelectedGroup));
        MoveGroupUpCommand = new RelayCommand(_ => MoveGroup(SelectedGroup?.Ma, -1));
        MoveGroupDownCommand = new RelayCommand(_ => MoveGroup(SelectedGroup?.Ma, 1));
        DeleteGroupCommand = new RelayCommand(p => ConfirmDeleteGroupAsync(Owner(p), SelectedGroup));

        Load();
    }

    public string BankFolder { get; }
    public string BankFilePath => BankStore.FilePath(BankFolder);

    public ObservableCollection<TestPart> Parts { get; } = [];
    /// <summary>The grid's selected rows (the view mirrors them here; drags carry them).</summary>
    public ObservableCollection<TestPart> SelectedParts { get; } = [];
    /// <summary>The root groups; each node holds its children.</summary>
    public ObservableCollection<GroupNodeViewModel> Groups { get; } = [];
    public ObservableCollection<TestSkill> Skills { get; } = [];
    public ObservableCollection<BankWarning> Warnings { get; } = [];

    /// <summary>Raised when the skills change, so the view rebuilds the per-skill columns.</summary>
    public event EventHandler? SkillsChanged;

    public bool HasWarnings => Warnings.Count > 0;
    public bool IsEmpty => Parts.Count == 0;

    public GroupNodeViewModel? SelectedGroup { get => _selectedGroup; set => SetField(ref _selectedGroup, value); }

    public TestPart? SelectedPart
    {
        get => _selectedPart;
        set { if (SetField(ref _selectedPart, value)) ((RelayCommand)OpenFileCommand).RaiseCanExecuteChanged(); }
    }

    public bool IsBusy { get => _isBusy; set => SetField(ref _isBusy, value); }

    // Bulk selection = the parts whose check box is ticked.
    private int CheckedCount => Parts.Count(p => p.IsChecked);
    public bool HasBulkSelection => CheckedCount > 0;
    public bool IsSingleBulkSelection => CheckedCount == 1;
    public string BulkSelectionText =>
        string.Format(Localizer.Instance.T("bank_bulk_selected", "Đã chọn {0} phần"), CheckedCount);

    /// <summary>True when every part is checked, false when none is, null in between.</summary>
    public bool? SelectAllState
    {
        get
        {
            var n = CheckedCount;
            return n == 0 ? false : n == Parts.Count ? true : null;
        }
    }

    public ICommand SaveCommand { get; }
    public ICommand OpenFileCommand { get; }
    public ICommand MovePartUpCommand { get; }
    public ICommand MovePartDownCommand { get; }
    public ICommand ToggleSelectAllCommand { get; }
    public ICommand ClearSelectionCommand { get; }
    public ICommand AddFileCommand { get; }
    public ICommand ManageStructuresCommand { get; }
    public ICommand RestoreCommand { get; }
    public ICommand ConvertToolsCommand { get; }
    public ICommand ManageSkillsCommand { get; }
    public ICommand EditPartCommand { get; }
    public ICommand SetGroupCommand { get; }
    public ICommand RemovePartCommand { get; }
    public ICommand RecalculateCommand { get; }
    public ICommand BulkEditCommand { get; }
    public ICommand BulkSetGroupCommand { get; }
    public ICommand BulkRemoveCommand { get; }
    public ICommand AddRootGroupCommand { get; }
    public ICommand AddChildGroupCommand { get; }
    public ICommand RenameGroupCommand { get; }
    public ICommand MoveGroupUpCommand { get; }
    public ICommand MoveGroupDownCommand { get; }
    public ICommand DeleteGroupCommand { get; }

    /// <summary>
    /// Reads the folder's NHCH.json; a folder without one is a new, empty bank. A folder holding
    /// only a legacy NHCH.xml is handed to the migrator (Windows only; elsewhere the warnings bar
    /// says so), then loaded again.
    /// </summary>
    public void Load()
    {
        _bank = File.Exists(BankFilePath) ? BankStore.Load(BankFolder) : new TestBank();
        SelectedPart = null;
        SelectedParts.Clear();
        // Clear reports no old items, so the parts let go of this view model first.
        foreach (var part in Parts)
            part.PropertyChanged -= OnPartChanged;
        Parts.Clear();
        foreach (var part in _bank.Parts)
            Parts.Add(part);
        Skills.Clear();
        foreach (var skill in _bank.Skills)
            Skills.Add(skill);
        RebuildGroups();
        SkillsChanged?.Invoke(this, EventArgs.Empty);

        if (!File.Exists(BankFilePath) && File.Exists(LegacyFilePath))
        {
            if (!MigratorRunner.IsAvailable())
                _legacyProblem = T("bank_warn_legacy_unavailable",
                    "Thư mục chỉ có ngân hàng cũ (NHCH.xml). Công cụ chuyển dữ liệu cũ chỉ chạy trên Windows: hãy chuyển ngân hàng trên máy Windows rồi mở lại.");
            else if (!_migrationStarted)
            {
                _migrationStarted = true;
                _ = MigrateLegacyAsync();
            }
        }
        RefreshWarnings();
    }

    private string LegacyFilePath => Path.Combine(BankFolder, "NHCH.xml");

    private async Task MigrateLegacyAsync()
    {
        IsBusy = true;
        var result = await MigratorRunner.MigrateBankAsync(BankFolder);
        IsBusy = false;
        if (result.Success && File.Exists(BankFilePath))
        {
            _legacyProblem = null;
            Load();
            ToastService.ShowSuccess(T("bank_migrated", "Đã chuyển ngân hàng cũ (NHCH.xml) sang NHCH.json."));
        }
        else
        {
            _legacyProblem = string.Format(T("bank_migrate_failed", "Không chuyển được ngân hàng cũ (NHCH.xml): {0}"),
                string.IsNullOrWhiteSpace(result.Error) ? result.Output.Trim() : result.Error.Trim());
            RefreshWarnings();
        }
    }

    /// <summary>The warnings bar: the legacy-bank problem, then each part whose file is missing from the folder.</summary>
    private void RefreshWarnings()
    {
        Warnings.Clear();
        if (_legacyProblem != null)
            Warnings.Add(new BankWarning(_legacyProblem));
        foreach (var part in Parts)
            if (string.IsNullOrEmpty(part.TenTep) || !File.Exists(Path.Combine(BankFolder, part.TenTep)))
                Warnings.Add(new BankWarning(string.Format(
                    T("bank_warn_missing_file", "Phần “{0}”: không tìm thấy tệp “{1}” trong thư mục ngân hàng."), part.Ten, part.TenTep)));
    }

    /// <summary>Writes the parts (in their grid order), skills and groups back to NHCH.json.</summary>
    public void Save()
    {
        _bank.Parts = [.. Parts];
        _bank.Skills = [.. Skills];
        Directory.CreateDirectory(BankFolder);
        BankStore.Save(_bank, BankFolder);
    }

    /// <summary>
    /// Opens the test structure editor over the bank; it saves the bank when it closes.
    /// </summary>
    private async Task OpenStructureEditorAsync(Window? owner)
    {
        if (owner == null) return;
        Save(); // the editor reads the parts in their grid order from the bank
        await new TestStructureEditorWindow(new TestStructureEditorViewModel(_bank, BankFolder, Save)).ShowDialog(owner);
        ToastService.AttachTo(owner); // the editor held the toasts while it was open
    }

    private void SaveAndReport()
    {
        try
        {
            Save();
            ToastService.ShowSuccess(T("bank_saved", "Đã lưu ngân hàng câu hỏi."));
        }
        catch (Exception ex)
        {
            ToastService.ShowError(ex.Message);
        }
    }

    /// <summary>After a confirmation, reloads the saved bank; unsaved changes are dropped.</summary>
    private async Task RestoreAsync(Window? owner)
    {
        if (owner == null) return;
        if (!await ConfirmDialog.ShowAsync(owner, T("bank_btn_restore", "Khôi phục"),
                T("bank_restore_confirm", "Tải lại ngân hàng đã lưu? Những thay đổi chưa lưu sẽ bị mất.")))
            return;
        Load();
        ToastService.ShowInfo(T("bank_restored", "Đã tải lại ngân hàng đã lưu."));
    }

    /// <summary>
    /// Rebuilds the tree from the bank's groups: children under their Cha, siblings by TT; a
    /// group whose parent is missing shows at the root. Expanded state is kept by Ma.
    /// </summary>
    public void RebuildGroups()
    {
        var expanded = new Dictionary<string, bool>();
        foreach (var node in AllNodes(Groups))
            expanded[node.Ma] = node.IsExpanded;
        var selected = SelectedGroup?.Ma;

        var nodes = _bank.Groups.OrderBy(g => g.TT)
            .Select(g => new GroupNodeViewModel(g) { IsExpanded = expanded.GetValueOrDefault(g.Ma, true) })
            .ToList();
        var byMa = new Dictionary<string, GroupNodeViewModel>();
        foreach (var node in nodes)
            byMa.TryAdd(node.Ma, node);

        Groups.Clear();
        foreach (var node in nodes)
        {
            if (node.Group.Cha != node.Ma && byMa.TryGetValue(node.Group.Cha, out var parent))
                parent.Children.Add(node);
            else
                Groups.Add(node);
        }
        SelectedGroup = selected != null ? byMa.GetValueOrDefault(selected) : null;
    }

    private static IEnumerable<GroupNodeViewModel> AllNodes(IEnumerable<GroupNodeViewModel> nodes) =>
        nodes.SelectMany(n => AllNodes(n.Children).Prepend(n));

    private void OnPartsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems != null)
            foreach (TestPart p in e.OldItems) p.PropertyChanged -= OnPartChanged;
        if (e.NewItems != null)
            foreach (TestPart p in e.NewItems) p.PropertyChanged += OnPartChanged;
        OnPropertyChanged(nameof(IsEmpty));
        OnCheckedChanged();
    }

    private void OnPartChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(TestPart.IsChecked))
            OnCheckedChanged();
    }

    private void OnCheckedChanged()
    {
        OnPropertyChanged(nameof(SelectAllState));
        OnPropertyChanged(nameof(HasBulkSelection));
        OnPropertyChanged(nameof(IsSingleBulkSelection));
        OnPropertyChanged(nameof(BulkSelectionText));
    }

    private void SetAllChecked(bool value)
    {
        foreach (var p in Parts)
            p.IsChecked = value;
    }

    private void MovePart(TestPart? part, int step)
    {
        if (part == null) return;
        var from = Parts.IndexOf(part);
        var to = from + step;
        if (from < 0 || to < 0 || to >= Parts.Count) return;
        MovePartTo(from, to);
    }

    /// <summary>
    /// The grid does not follow a Move notification, so the part is taken out and put back at
    /// its new index, staying selected.
    /// </summary>
    private void MovePartTo(int from, int to)
    {
        var part = Parts[from];
        var selected = SelectedPart == part;
        Parts.RemoveAt(from);
        Parts.Insert(to, part);
        if (selected) SelectedPart = part;
    }

    /// <summary>Opens the selected part's file with the system's default program.</summary>
    private void OpenPartFile()
    {
        if (SelectedPart == null) return;
        var path = Path.Combine(BankFolder, SelectedPart.TenTep);
        if (!File.Exists(path))
        {
            ToastService.ShowWarning(string.Format(T("bank_file_missing", "Không tìm thấy tệp: {0}"), path));
            return;
        }
        try
        {
            // With UseShellExecute the system opens the file (xdg-open outside Windows).
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ToastService.ShowError(string.Format(T("bank_open_failed", "Không mở được tệp {0}: {1}"), path, ex.Message));
        }
    }

    /// <summary>Moves the dragged part above or below the target part.</summary>
    public void ReorderPart(string drag, string target, bool below)
    {
        var part = Parts.FirstOrDefault(p => p.Ma == drag);
        var over = Parts.FirstOrDefault(p => p.Ma == target);
        if (part == null || over == null || part == over) return;
        var from = Parts.IndexOf(part);
        var to = Parts.IndexOf(over);
        // Taking the part out shifts every later index down by one.
        if (from < to) to--;
        if (below) to++;
        MovePartTo(from, to);
    }

    /// <summary>Puts the parts in a group ("" = no group).</summary>
    public void AssignPartsToGroup(List<string> parts, string group)
    {
        var moved = 0;
        foreach (var part in Parts.Where(p => parts.Contains(p.Ma)))
        {
            part.Nhom = group;
            moved++;
        }
        if (moved == 0) return;
        var target = _bank.Groups.FirstOrDefault(g => g.Ma == group);
        ToastService.ShowSuccess(target == null
            ? string.Format(T("bank_parts_ungrouped", "Đã bỏ {0} phần ra khỏi nhóm."), moved)
            : string.Format(T("bank_parts_assigned", "Đã chuyển {0} phần vào nhóm “{1}”."), moved, target.Ten));
    }

    // ---- Parts: files, edit, group, remove, count ----

    private static string T(string key, string fallback) => Localizer.Instance.T(key, fallback);

    /// <summary>The window a dialog opens over: the command's parameter, else the app's main window.</summary>
    private static Window? Owner(object? parameter) =>
        parameter as Window
        ?? (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;

    /// <summary>The grid's selected rows, else the selected part.</summary>
    private List<TestPart> GridSelection() =>
        SelectedParts.Count > 0 ? [.. SelectedParts] : SelectedPart != null ? [SelectedPart] : [];

    /// <summary>The ticked parts, in grid order.</summary>
    private List<TestPart> CheckedParts() => [.. Parts.Where(p => p.IsChecked)];

    /// <summary>A code no other item uses: one more than the largest numeric code.</summary>
    private static string NewCode(IEnumerable<string> used)
    {
        var max = 0;
        foreach (var code in used)
            if (int.TryParse(code, out var n) && n > max) max = n;
        return (max + 1).ToString();
    }

    private async Task PickAndAddFilesAsync(Window? owner)
    {
        if (owner == null) return;
        var files = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = T("bank_pick_docx_title", "Chọn tệp câu hỏi (.docx)"),
            AllowMultiple = true,
            FileTypeFilter = [PartEditDialog.DocxType()],
            SuggestedStartLocation = await owner.StorageProvider.TryGetFolderFromPathAsync(BankFolder),
        });
        var paths = files.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
        if (paths.Count > 0)
            await AddFilesAsync(paths);
    }

    /// <summary>Files dropped on the grid become parts, as with AddFileCommand.</summary>
    public Task HandleDroppedFilesAsync(List<string> docxPaths) => AddFilesAsync(docxPaths);

    /// <summary>
    /// Each .docx becomes a part (TenTep = its file name, Ten = the name without extension),
    /// copied into the bank folder first when it lies elsewhere, and counted. Other files are
    /// refused. The parts get the question type loaiCH.
    /// </summary>
    private async Task AddFilesAsync(IEnumerable<string> paths, int loaiCH = 0)
    {
        var added = new List<TestPart>();
        var refused = new List<string>();
        foreach (var path in paths)
        {
            if (!path.EndsWith(".docx", StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
            {
                refused.Add(Path.GetFileName(path));
                continue;
            }
            var part = new TestPart
            {
                Ma = NewCode(Parts.Select(p => p.Ma)),
                Ten = Path.GetFileNameWithoutExtension(path),
                TenTep = IntoBankFolder(path),
                LoaiCH = loaiCH,
            };
            Parts.Add(part);
            added.Add(part);
        }
        if (refused.Count > 0)
            ToastService.ShowWarning(string.Format(T("bank_files_refused", "Chỉ nhận tệp .docx: {0}"), string.Join(", ", refused)));
        if (added.Count == 0) return;

        SelectedPart = added[^1];
        await RecountAsync(added, report: false);
        RefreshWarnings();
        ToastService.ShowSuccess(string.Format(T("bank_files_added", "Đã thêm {0} phần."), added.Count));
    }

    /// <summary>
    /// The file's name in the bank folder: a file already there is used as it is; one from
    /// elsewhere is copied in, under a free name if another file has its name.
    /// </summary>
    private string IntoBankFolder(string path)
    {
        var full = Path.GetFullPath(path);
        var folder = Path.GetFullPath(BankFolder);
        if (string.Equals(Path.GetDirectoryName(full), folder.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            return Path.GetFileName(full);
        Directory.CreateDirectory(folder);
        var name = Path.GetFileName(full);
        for (var i = 2; File.Exists(Path.Combine(folder, name)); i++)
            name = $"{Path.GetFileNameWithoutExtension(full)} ({i}){Path.GetExtension(full)}";
        File.Copy(full, Path.Combine(folder, name));
        return name;
    }

    /// <summary>
    /// Counts the questions of each part's file: SoCau = the total, SkillCounts = the counts per
    /// skill code (column 5 of the file's table).
    /// </summary>
    public async Task RecountAsync(IReadOnlyList<TestPart> parts, bool report = true)
    {
        if (parts.Count == 0)
        {
            if (report) ToastService.ShowWarning(T("bank_no_selection", "Chưa chọn phần nào."));
            return;
        }
        IsBusy = true;
        var counted = 0;
        try
        {
            foreach (var part in parts)
            {
                var path = Path.Combine(BankFolder, part.TenTep);
                var loaiCH = part.LoaiCH;
                var result = await Task.Run(() => QuestionCounter.Count(path, loaiCH));
                if (!result.Success)
                {
                    ToastService.ShowError(string.Format(T("bank_count_failed", "Không đếm được câu hỏi của “{0}”: {1}"), part.Ten, result.Error));
                    continue;
                }
                part.SoCau = result.Total;
                part.SkillCounts = result.BySkill;
                counted++;
            }
        }
        finally
        {
            IsBusy = false;
        }
        // The per-skill cells convert the part itself and don't follow its SkillCounts: the
        // columns are built again to show the new counts.
        SkillsChanged?.Invoke(this, EventArgs.Empty);
        if (report && counted > 0)
            ToastService.ShowSuccess(string.Format(T("bank_recounted", "Đã đếm lại {0} phần."), counted));
    }

    private async Task EditPartAsync(Window? owner, TestPart? part)
    {
        if (part == null)
        {
            ToastService.ShowWarning(T("bank_no_selection", "Chưa chọn phần nào."));
            return;
        }
        if (owner == null) return;
        var edit = await PartEditDialog.ShowAsync(owner, new PartEdit(part.Ten, part.TenTep, part.LoaiCH, part.Nhom), GroupChoices());
        if (edit != null)
            await UpdatePartAsync(part, edit);
    }

    /// <summary>
    /// Applies the part dialog's values. A file picked elsewhere is copied into the bank folder; a
    /// new file or question type recounts the part.
    /// </summary>
    public async Task UpdatePartAsync(TestPart part, PartEdit edit)
    {
        var file = edit.File;
        if (Path.IsPathRooted(file) && File.Exists(file))
            file = IntoBankFolder(file);
        var recount = file != part.TenTep || edit.LoaiCH != part.LoaiCH;
        part.Ten = edit.Ten;
        part.TenTep = file;
        part.LoaiCH = edit.LoaiCH;
        part.Nhom = edit.Nhom;
        // The grid's name and file cells follow the part's change notifications.
        part.OnChanged(nameof(TestPart.Ten));
        part.OnChanged(nameof(TestPart.TenTep));
        if (recount && File.Exists(Path.Combine(BankFolder, file)))
            await RecountAsync([part], report: false);
        RefreshWarnings();
    }

    private async Task PickGroupForAsync(Window? owner, List<TestPart> parts)
    {
        if (parts.Count == 0)
        {
            ToastService.ShowWarning(T("bank_no_selection", "Chưa chọn phần nào."));
            return;
        }
        if (owner == null) return;
        var current = parts.Select(p => p.Nhom).Distinct().Count() == 1 ? parts[0].Nhom : null;
        var group = await GroupPickerDialog.ShowAsync(owner, T("bank_btn_set_group", "Chuyển vào nhóm"), GroupChoices(), current);
        if (group != null)
            AssignPartsToGroup(parts.Select(p => p.Ma).ToList(), group);
    }

    /// <summary>"No group" first, then the tree's groups in order, indented by depth.</summary>
    public List<GroupChoice> GroupChoices()
    {
        var choices = new List<GroupChoice> { new("", T("group_none", "(Không thuộc nhóm)")) };
        void Add(IEnumerable<GroupNodeViewModel> nodes, int depth)
        {
            foreach (var node in nodes)
            {
                choices.Add(new GroupChoice(node.Ma, new string(' ', depth * 4) + node.Name));
                Add(node.Children, depth + 1);
            }
        }
        Add(Groups, 0);
        return choices;
    }

    private async Task ConfirmRemovePartsAsync(Window? owner, List<TestPart> parts)
    {
        if (parts.Count == 0)
        {
            ToastService.ShowWarning(T("bank_no_selection", "Chưa chọn phần nào."));
            return;
        }
        if (owner == null) return;
        var message = parts.Count == 1
            ? string.Format(T("bank_remove_one_confirm", "Xóa phần “{0}” khỏi ngân hàng? Tệp câu hỏi vẫn được giữ trong thư mục."), parts[0].Ten)
            : string.Format(T("bank_remove_confirm", "Xóa {0} phần khỏi ngân hàng? Tệp câu hỏi vẫn được giữ trong thư mục."), parts.Count);
        if (!await ConfirmDialog.ShowAsync(owner, T("btn_remove", "Xóa"), message)) return;
        RemoveParts(parts);
        ToastService.ShowSuccess(string.Format(T("bank_parts_removed", "Đã xóa {0} phần."), parts.Count));
    }

    /// <summary>Takes the parts out of the bank; their files stay in the folder.</summary>
    public void RemoveParts(IEnumerable<TestPart> parts)
    {
        foreach (var part in parts.ToList())
        {
            part.IsChecked = false;
            SelectedParts.Remove(part);
            if (SelectedPart == part) SelectedPart = null;
            Parts.Remove(part);
        }
        RefreshWarnings();
    }

    // ---- Conversion of a teacher's raw document ----

    private async Task ConvertAsync(Window? owner)
    {
        if (owner == null) return;
        var storage = owner.StorageProvider;
        var inputs = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = T("convert_pick_input", "Chọn tệp đề gốc cần chuyển đổi (.docx)"),
            FileTypeFilter = [PartEditDialog.DocxType()],
        });
        if (inputs.Count == 0 || inputs[0].TryGetLocalPath() is not { } input) return;

        var output = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = T("convert_pick_output", "Lưu tệp đã chuyển đổi"),
            SuggestedFileName = Path.GetFileNameWithoutExtension(input) + "_QR.docx",
            DefaultExtension = "docx",
            FileTypeChoices = [PartEditDialog.DocxType()],
            SuggestedStartLocation = await storage.TryGetFolderFromPathAsync(BankFolder),
        });
        if (output?.TryGetLocalPath() is not { } outputPath) return;

        IsBusy = true;
        QuestionConverter.Result result;
        try
        {
            result = await Task.Run(() => QuestionConverter.Convert(input, outputPath));
        }
        finally
        {
            IsBusy = false;
        }
        if (!result.Success)
        {
            await ConfirmDialog.ShowAsync(owner, T("convert_title", "Chuyển đổi tệp"),
                string.Format(T("convert_failed", "Không chuyển đổi được tệp:\n{0}"), result.Error), T("btn_ok", "Đồng ý"), T("btn_close", "Đóng"));
            return;
        }

        var report = string.Format(T("convert_done", "Đã chuyển đổi “{0}”: {1} câu hỏi, {2} đáp án, {3} câu trắc nghiệm."),
            Path.GetFileName(result.OutputPath), result.QuestionCount, result.AnswerCount, result.MultipleChoiceQuestionCount);
        if (result.Warnings.Count > 0)
            report += "\n\n" + T("convert_warnings", "Lưu ý:") + "\n• " + string.Join("\n• ", result.Warnings);
        report += "\n\n" + T("convert_add_ask", "Thêm tệp kết quả vào ngân hàng?");
        if (await ConfirmDialog.ShowAsync(owner, T("convert_title", "Chuyển đổi tệp"), report))
            await AddConvertedAsync(result);
    }

    /// <summary>
    /// Adds a converted file as a part: of type 1 (questions with options, which the engine
    /// shuffles into variants) when the conversion found multiple-choice questions, else of type 0.
    /// </summary>
    public Task AddConvertedAsync(QuestionConverter.Result result) =>
        AddFilesAsync([result.OutputPath], result.MultipleChoiceQuestionCount > 0 ? 1 : 0);

    // ---- Skills ----

    private async Task ManageSkillsAsync(Window? owner)
    {
        if (owner == null) return;
        var skills = await SkillsDialog.ShowAsync(owner, Skills);
        if (skills == null) return;
        SetSkills(skills);
        ToastService.ShowSuccess(string.Format(T("bank_skills_saved", "Đã cập nhật {0} kỹ năng."), skills.Count));
    }

    /// <summary>Replaces the bank's skills (Ma, Ten, GhiChu); the grid rebuilds its skill columns.</summary>
    public void SetSkills(IEnumerable<TestSkill> skills)
    {
        Skills.Clear();
        foreach (var skill in skills)
            Skills.Add(skill);
        _bank.Skills = [.. Skills];
        SkillsChanged?.Invoke(this, EventArgs.Empty);
    }

    // ---- Groups ----

    /// <summary>The group's parent Ma as the tree places it: "" for a root (or a missing parent).</summary>
    private string ParentOf(TestGroup group) =>
        group.Cha != group.Ma && _bank.Groups.Any(g => g.Ma == group.Cha) ? group.Cha : "";

    /// <summary>The groups under one parent, in TT order.</summary>
    private List<TestGroup> ChildrenOf(string parent) =>
        [.. _bank.Groups.Where(g => ParentOf(g) == parent).OrderBy(g => g.TT)];

    /// <summary>True when <paramref name="ma"/> is the group <paramref name="root"/> or lies under it.</summary>
    private bool IsInSubtree(string ma, string root)
    {
        var seen = new HashSet<string>();
        while (ma != "" && seen.Add(ma))
        {
            if (ma == root) return true;
            var group = _bank.Groups.FirstOrDefault(g => g.Ma == ma);
            if (group == null) return false;
            ma = ParentOf(group);
        }
        return false;
    }

    /// <summary>Numbers the siblings 1..n in the given order.</summary>
    private static void Renumber(List<TestGroup> siblings)
    {
        for (var i = 0; i < siblings.Count; i++)
            siblings[i].TT = i + 1;
    }

    private GroupNodeViewModel? FindNode(string ma) => AllNodes(Groups).FirstOrDefault(n => n.Ma == ma);

    private async Task PromptNewGroupAsync(Window? owner, string parent)
    {
        if (owner == null) return;
        var title = T(parent == "" ? "group_btn_add_root" : "group_btn_add_child", parent == "" ? "Thêm nhóm" : "Thêm nhóm con");
        var name = await PromptDialog.ShowAsync(owner, title, "", T("group_name_placeholder", "Tên nhóm"));
        if (name == null) return;
        if (AddGroup(name, parent) == null)
            ToastService.ShowWarning(T("group_name_empty", "Tên nhóm không được để trống."));
    }

    /// <summary>
    /// Adds a group at the end of its parent's children ("" = a root group) and selects it; an
    /// empty name is refused (null).
    /// </summary>
    public TestGroup? AddGroup(string name, string parent)
    {
        name = name.Trim();
        if (name.Length == 0) return null;
        var group = new TestGroup
        {
            Ma = NewCode(_bank.Groups.Select(g => g.Ma)),
            Ten = name,
            Cha = parent,
            TT = ChildrenOf(parent).Select(g => g.TT).DefaultIfEmpty(0).Max() + 1,
        };
        _bank.Groups.Add(group);
        if (parent != "" && FindNode(parent) is { } parentNode)
            parentNode.IsExpanded = true;
        RebuildGroups();
        SelectedGroup = FindNode(group.Ma);
        return group;
    }

    private async Task PromptRenameGroupAsync(Window? owner, GroupNodeViewModel? node)
    {
        if (owner == null || node == null) return;
        var name = await PromptDialog.ShowAsync(owner, T("group_btn_rename", "Đổi tên"), node.Name, T("group_name_placeholder", "Tên nhóm"));
        if (name == null) return;
        if (!RenameGroup(node.Ma, name))
            ToastService.ShowWarning(T("group_name_empty", "Tên nhóm không được để trống."));
    }

    /// <summary>Renames the group; an empty name is refused (false).</summary>
    public bool RenameGroup(string ma, string name)
    {
        name = name.Trim();
        if (name.Length == 0) return false;
        if (FindNode(ma) is { } node)
            node.Name = name;
        else if (_bank.Groups.FirstOrDefault(g => g.Ma == ma) is { } group)
            group.Ten = name;
        return true;
    }

    /// <summary>Moves the group one place up (-1) or down (+1) among its siblings.</summary>
    public void MoveGroup(string? ma, int step)
    {
        var group = _bank.Groups.FirstOrDefault(g => g.Ma == ma);
        if (group == null) return;
        var siblings = ChildrenOf(ParentOf(group));
        var from = siblings.IndexOf(group);
        var to = from + step;
        if (to < 0 || to >= siblings.Count) return;
        siblings.RemoveAt(from);
        siblings.Insert(to, group);
        Renumber(siblings);
        RebuildGroups();
    }

    private async Task ConfirmDeleteGroupAsync(Window? owner, GroupNodeViewModel? node)
    {
        if (owner == null || node == null) return;
        if (!await ConfirmDialog.ShowAsync(owner, T("group_btn_delete", "Xóa nhóm"),
                string.Format(T("group_delete_confirm", "Xóa nhóm “{0}”? Các phần trong nhóm sẽ không còn thuộc nhóm nào; các nhóm con được chuyển lên cấp trên."), node.Name)))
            return;
        DeleteGroup(node.Ma);
    }

    /// <summary>
    /// Deletes the group: its parts become ungrouped and its child groups move up to its parent,
    /// after its siblings.
    /// </summary>
    public void DeleteGroup(string ma)
    {
        var group = _bank.Groups.FirstOrDefault(g => g.Ma == ma);
        if (group == null) return;
        var parent = ParentOf(group);
        foreach (var part in Parts.Where(p => p.Nhom == ma))
            part.Nhom = "";
        var children = ChildrenOf(ma);
        _bank.Groups.Remove(group);
        var siblings = ChildrenOf(parent).Where(g => !children.Contains(g)).ToList();
        foreach (var child in children)
            child.Cha = parent;
        siblings.AddRange(children);
        Renumber(siblings);
        if (SelectedGroup?.Ma == ma) SelectedGroup = null;
        RebuildGroups();
    }

    /// <summary>
    /// Makes the group a child of another ("" = a root group), last among its new siblings. A
    /// move under itself or one of its own descendants is refused.
    /// </summary>
    public void ReparentGroup(string group, string newParent)
    {
        var moving = _bank.Groups.FirstOrDefault(g => g.Ma == group);
        if (moving == null || (newParent != "" && _bank.Groups.All(g => g.Ma != newParent))) return;
        if (newParent != "" && IsInSubtree(newParent, group))
        {
            ToastService.ShowWarning(T("group_move_refused", "Không thể chuyển nhóm vào chính nó hoặc nhóm con của nó."));
            return;
        }
        if (ParentOf(moving) == newParent) return;
        var siblings = ChildrenOf(newParent);
        moving.Cha = newParent;
        siblings.Add(moving);
        Renumber(siblings);
        if (newParent != "" && FindNode(newParent) is { } parentNode)
            parentNode.IsExpanded = true;
        RebuildGroups();
    }

    /// <summary>
    /// Places the group just before or after the target group, as the target's sibling. A target
    /// inside the moving group's own subtree is refused.
    /// </summary>
    public void ReorderGroup(string group, string target, bool after)
    {
        var moving = _bank.Groups.FirstOrDefault(g => g.Ma == group);
        var over = _bank.Groups.FirstOrDefault(g => g.Ma == target);
        if (moving == null || over == null || moving == over) return;
        if (IsInSubtree(target, group))
        {
            ToastService.ShowWarning(T("group_move_refused", "Không thể chuyển nhóm vào chính nó hoặc nhóm con của nó."));
            return;
        }
        var parent = ParentOf(over);
        var siblings = ChildrenOf(parent);
        siblings.Remove(moving);
        siblings.Insert(siblings.IndexOf(over) + (after ? 1 : 0), moving);
        moving.Cha = parent;
        Renumber(siblings);
        RebuildGroups();
    }
}
