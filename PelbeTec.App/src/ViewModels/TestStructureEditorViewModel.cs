/*
 * View models for a window that edits a test bank's structures, their sections and the question
 * allocations of each section. Each section wraps one of the bank's StructureDetail objects and
 * edits it in place. Its rows are parsed from the detail's Phan string, whose entries are
 * separated by '$' and whose fields are separated by '^'. Row and collection events call
 * RefreshValidation, which rewrites each Phan and SoLuong and marks rows the bank's parts cannot
 * fill. Changes to the Sections and Codes lists are written back to the bank, except while
 * _loading is set during a reload. GenerateAsync runs LegacyTestGenerator and shows the files it
 * made, its warnings or its error.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using PelbeTec.App.Services;
using PelbeTec.Core.DocumentEngine;
using PelbeTec.Core.Models;
using PelbeTec.Core.Services;

namespace PelbeTec.App.ViewModels;

/// <summary>
/// One allocation of a section: Count questions of one level taken from one part, an entry
/// "PartMa^Level^Count" of the section's Phan.
/// </summary>
public class AllocationRow : ViewModelBase
{
    /// <summary>
    /// The bank's parts, shared with every row. Part, Levels and Available are worked out again
    /// from this list on every read.
    /// </summary>
    private readonly IReadOnlyList<TestPart> _parts;
    private string _partMa;
    private string _level;
    private int _count;
    private bool _hasError;
    private string _errorText = "";

    public AllocationRow(IReadOnlyList<TestPart> parts, string partMa = "", string level = "", int count = 0)
    {
        _parts = parts;
        _partMa = partMa;
        _level = level;
        _count = count;
    }

    public string PartMa
    {
        get => _partMa;
        set
        {
            // SetField returns false for an unchanged value, so nothing dependent is raised then.
            // A null value is stored as "".
            if (!SetField(ref _partMa, value ?? "")) return;
            OnPropertyChanged(nameof(Part));
            OnPropertyChanged(nameof(Levels));
            // A part picked for an empty row starts at its first level.
            if (Level == "" && Levels.Count > 0) Level = Levels[0];
            // Raised even when Level keeps its value, because the same level in another part can
            // hold a different number of questions.
            OnPropertyChanged(nameof(Available));
        }
    }

    public string Level
    {
        get => _level;
        // A new level changes Available, which is read from the part's count for that level.
        set { if (SetField(ref _level, value ?? "")) OnPropertyChanged(nameof(Available)); }
    }

    public int Count { get => _count; set => SetField(ref _count, value); }

    /// <summary>
    /// Matches Ma ignoring case. It is null when the bank has no such part, which makes Levels
    /// empty and Available 0, and Refresh reports the part as missing.
    /// </summary>
    public TestPart? Part => _parts.FirstOrDefault(p => string.Equals(p.Ma, PartMa, StringComparison.OrdinalIgnoreCase));

    /// <summary>The levels the part holds questions of (its skill-count keys).</summary>
    public IReadOnlyList<string> Levels => Part?.SkillCounts.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList() ?? [];

    /// <summary>
    /// The part's questions of this level, whatever the case of its stored key: the engine
    /// compares levels ignoring case.
    /// </summary>
    public int Available => Part?.SkillCounts.Where(k => string.Equals(k.Key.Trim(), Level.Trim(), StringComparison.OrdinalIgnoreCase)).Sum(k => k.Value) ?? 0;

    public bool HasError { get => _hasError; set => SetField(ref _hasError, value); }

    public string ErrorText { get => _errorText; set => SetField(ref _errorText, value); }

    /// <summary>
    /// Part "P1", level "A" and count 3 give "P1^A^3". The values are written untrimmed, and
    /// LoadSections trims each field when it reads them back.
    /// </summary>
    public string ToPhanEntry() => $"{PartMa}^{Level}^{Count}";
}

/// <summary>A section of the structure: one StructureDetail and its allocation rows.</summary>
public class SectionRow : ViewModelBase
{
    private bool _hasError;

    /// <summary>
    /// Every property setter of the section writes straight into this detail, so edits land in the
    /// bank's object at once.
    /// </summary>
    public SectionRow(StructureDetail detail) => Detail = detail;

    public StructureDetail Detail { get; }
    /// <summary>
    /// Changes to these rows reach Detail.Phan and Detail.SoLuong only when Refresh runs.
    /// </summary>
    public ObservableCollection<AllocationRow> Allocations { get; } = [];

    public string Name { get => Detail.Ten; set { Detail.Ten = value ?? ""; OnPropertyChanged(); } }

    /// <summary>The score of each question of the section (printed after its number).</summary>
    public string Score
    {
        get => Detail.Diem;
        set
        {
            Detail.Diem = value ?? "";
            OnPropertyChanged();
            // The score text and the allocated points both derive from Diem, so both are raised
            // with it.
            OnPropertyChanged(nameof(SectionScoreText));
            OnPropertyChanged(nameof(AllocatedScore));
        }
    }

    public bool Shuffle { get => Detail.Tron; set { Detail.Tron = value; OnPropertyChanged(); } }

    /// <summary>The section's header text (plain here; the bank file keeps it as RTF).</summary>
    public string Header { get => Detail.NoiDung; set { Detail.NoiDung = value ?? ""; OnPropertyChanged(); } }

    public bool HasError { get => _hasError; set => SetField(ref _hasError, value); }

    /// <summary>
    /// Negative counts add nothing, so rows of 3, -2 and 4 give 7.
    /// </summary>
    public int QuestionCount => Allocations.Sum(a => Math.Max(0, a.Count));

    /// <summary>
    /// The raw Diem text, shown even when it is not a number.
    /// </summary>
    public string SectionScoreText => Detail.Diem;

    /// <summary>The questions allocated, with the section's points when the score is a number.</summary>
    public string AllocatedScore
    {
        get
        {
            // The localized format falls back to the given text when the key has no translation.
            var questions = string.Format(Localizer.Instance.T("editor_section_questions", "{0} câu"), QuestionCount);
            // With Diem "0,25" and 8 questions, the score parses as 0.25 and the text ends with 2.
            // A score such as "abc" leaves only the question count.
            return TryParseScore(Detail.Diem, out var score)
                ? $"{questions} · {(score * QuestionCount).ToString("0.##", CultureInfo.CurrentCulture)}"
                : questions;
        }
    }

    /// <summary>
    /// The comma becomes a period and the text is read with the invariant culture, so "1,5" and
    /// "1.5" both give 1.5.
    /// </summary>
    private static bool TryParseScore(string text, out double score) =>
        double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out score);

    /// <summary>Writes the rows into the detail's Phan and checks them against the parts.</summary>
    public void Refresh()
    {
        // Rows with a blank part are left out of Phan, and two filled rows give "P1^A^3$P2^B^2".
        // SoLuong, set next, still counts every row's positive count.
        Detail.Phan = string.Join("$", Allocations.Where(a => a.PartMa.Trim() != "").Select(a => a.ToPhanEntry()));
        Detail.SoLuong = QuestionCount;

        // The engine sums the rows of one part and level before it checks the part holds them.
        var asked = Allocations
            .GroupBy(a => (a.PartMa.Trim().ToLowerInvariant(), a.Level.Trim().ToLowerInvariant()))
            .ToDictionary(g => g.Key, g => g.Sum(a => a.Count));
        // Only the first failing check sets a row's message. The checks run in this order: part
        // blank, part unknown, level blank, count not above 0, then too few questions. The lookup
        // into asked always finds its key, because the key is built from these same rows with the
        // same trimming and lower-casing. Two rows "P1"/"A" with 3 and "p1"/"a" with 4 both ask
        // for 7, so both fail when the part holds only 5.
        foreach (var row in Allocations)
        {
            string error = "";
            if (row.PartMa.Trim() == "")
                error = Localizer.Instance.T("editor_err_no_part", "Chưa chọn phần");
            else if (row.Part is null)
                error = string.Format(Localizer.Instance.T("editor_err_part_missing", "Ngân hàng không có phần {0}"), row.PartMa);
            else if (row.Level.Trim() == "")
                error = Localizer.Instance.T("editor_err_no_level", "Chưa chọn mức độ");
            else if (row.Count <= 0)
                error = Localizer.Instance.T("editor_err_count", "Số câu phải lớn hơn 0");
            else if (asked[(row.PartMa.Trim().ToLowerInvariant(), row.Level.Trim().ToLowerInvariant())] is var need && need > row.Available)
                error = string.Format(Localizer.Instance.T("editor_err_not_enough", "Phần {0}, mức {1} chỉ có {2} câu, mục cần {3}"),
                    row.PartMa, row.Level, row.Available, need);
            // The message is cleared on every pass, so a row that becomes valid loses its error.
            row.ErrorText = error;
            row.HasError = error != "";
        }
        // The section is marked when any of its rows is marked.
        HasError = Allocations.Any(a => a.HasError);
        // Changes to the row collection do not raise these properties on the section, so they are
        // raised here.
        OnPropertyChanged(nameof(QuestionCount));
        OnPropertyChanged(nameof(AllocatedScore));
    }
}

/// <summary>An entry of the structure's list of test codes.</summary>
public class CodeEntry : ViewModelBase
{
    private string _value;

    public CodeEntry(string value) => _value = value;

    /// <summary>
    /// A null value is stored as "".
    /// </summary>
    public string Value { get => _value; set => SetField(ref _value, value ?? ""); }

    /// <summary>
    /// Gives the code text itself.
    /// </summary>
    public override string ToString() => Value;
}

/// <summary>
/// The test structures of a bank as TestStructureEditorWindow edits them: a structure's options,
/// its sections (the bank's details of that structure) and their allocations, and the run that
/// generates its tests. The model objects are edited in place, so the changes are the bank's; the
/// save action writes the bank when the window closes.
/// </summary>
public class TestStructureEditorViewModel : ViewModelBase
{
    /// <summary>
    /// Called only from HandleWindowClosed.
    /// </summary>
    private readonly Action? _save;
    private TestStructure? _selectedStructure;
    private SectionRow? _selectedSection;
    private AllocationRow? _selectedAllocation;
    private CodeEntry? _selectedCode;
    /// <summary>
    /// While set, GenerateAsync returns at once and GenerateCommand cannot execute.
    /// </summary>
    private bool _isGenerating;
    private string _progressText = "";
    private string _generateError = "";

    public TestStructureEditorViewModel(TestBank bank, string bankFolder, Action? save = null)
    {
        Bank = bank;
        BankFolder = bankFolder;
        _save = save;
        // The list mirrors Bank.Structures. NewStructure adds to both.
        foreach (var structure in bank.Structures)
            Structures.Add(structure);

        // Only the four commands in RaiseCanExecute have a can-execute test. The others are always
        // enabled and return early when nothing is selected.
        NewStructureCommand = new RelayCommand(_ => NewStructure());
        AddSectionCommand = new RelayCommand(_ => AddSection(), _ => HasStructure);
        MoveDetailUpCommand = new RelayCommand(_ => MoveSection(-1));
        MoveDetailDownCommand = new RelayCommand(_ => MoveSection(1));
        // The command parameter is the owner window for the confirmation. Without one, the section
        // is removed without asking.
        RemoveDetailCommand = new RelayCommand(p => RemoveSectionAsync(p as Window));
        AddAllocationCommand = new RelayCommand(_ => AddAllocation(), _ => SelectedSection != null);
        MoveAllocationUpCommand = new RelayCommand(_ => MoveAllocation(-1));
        MoveAllocationDownCommand = new RelayCommand(_ => MoveAllocation(1));
        RemoveAllocationCommand = new RelayCommand(_ => RemoveAllocation());
        AddCodeCommand = new RelayCommand(_ => AddCode(), _ => HasStructure);
        RemoveCodeCommand = new RelayCommand(_ => RemoveCode());
        GenerateCommand = new RelayCommand(p => PickFolderAndGenerateAsync(p as Window), _ => HasStructure && !IsGenerating);

        // These handlers copy list changes back into the bank. Both write-backs return early while
        // _loading is set.
        Sections.CollectionChanged += (_, _) => WriteBackSections();
        Codes.CollectionChanged += (_, _) => WriteBackCodes();
        GeneratedFiles.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasGeneratedFiles));
        GenerateWarnings.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasGenerateWarnings));
        // The handlers are attached before this, so the loads run with them in place. With no
        // structures the selection stays null and nothing is loaded.
        SelectedStructure = Structures.FirstOrDefault();
    }

    public TestBank Bank { get; }
    public string BankFolder { get; }
    public IReadOnlyList<TestPart> Parts => Bank.Parts;

    public ObservableCollection<TestStructure> Structures { get; } = [];
    public ObservableCollection<SectionRow> Sections { get; } = [];
    public ObservableCollection<CodeEntry> Codes { get; } = [];
    public ObservableCollection<string> GeneratedFiles { get; } = [];
    public ObservableCollection<string> GenerateWarnings { get; } = [];

    public ICommand NewStructureCommand { get; }
    public ICommand AddSectionCommand { get; }
    public ICommand MoveDetailUpCommand { get; }
    public ICommand MoveDetailDownCommand { get; }
    public ICommand RemoveDetailCommand { get; }
    public ICommand AddAllocationCommand { get; }
    public ICommand MoveAllocationUpCommand { get; }
    public ICommand MoveAllocationDownCommand { get; }
    public ICommand RemoveAllocationCommand { get; }
    public ICommand AddCodeCommand { get; }
    public ICommand RemoveCodeCommand { get; }
    public ICommand GenerateCommand { get; }

    /// <summary>The structure being edited; its options bind through this property.</summary>
    public TestStructure? SelectedStructure
    {
        get => _selectedStructure;
        set
        {
            // Switching structures reloads its sections and codes, clears the last run's results
            // and re-tests the commands that depend on a selection.
            if (!SetField(ref _selectedStructure, value)) return;
            OnPropertyChanged(nameof(HasStructure));
            OnPropertyChanged(nameof(TemplateHint));
            LoadSections();
            LoadCodes();
            ClearResult();
            RaiseCanExecute();
        }
    }

    public bool HasStructure => SelectedStructure != null;

    /// <summary>The two templates the run reads for this structure.</summary>
    public string TemplateHint => SelectedStructure is { } s
        ? string.Format(Localizer.Instance.T("editor_template_hint", "Mẫu: TEST_TEMPLATE_{0}.docx, KEY_TEMPLATE_{0}.docx"), s.Ma)
        : "";

    public SectionRow? SelectedSection
    {
        get => _selectedSection;
        set
        {
            // The selected row belonged to the previous section, so it is cleared.
            if (!SetField(ref _selectedSection, value)) return;
            OnPropertyChanged(nameof(SelectedDetail));
            OnPropertyChanged(nameof(HasSelectedSection));
            SelectedAllocation = null;
            RaiseCanExecute();
        }
    }

    public bool HasSelectedSection => SelectedSection != null;

    /// <summary>The selected section's detail (the section buttons select by detail).</summary>
    public StructureDetail? SelectedDetail
    {
        get => SelectedSection?.Detail;
        // Finds the section by reference. A detail that no section holds gives a null selection.
        set => SelectedSection = Sections.FirstOrDefault(s => s.Detail == value);
    }

    public AllocationRow? SelectedAllocation { get => _selectedAllocation; set => SetField(ref _selectedAllocation, value); }

    public CodeEntry? SelectedCode { get => _selectedCode; set => SetField(ref _selectedCode, value); }

    public bool IsGenerating
    {
        get => _isGenerating;
        // Re-tests the commands so Generate is disabled while a run is in progress.
        private set { if (SetField(ref _isGenerating, value)) RaiseCanExecute(); }
    }

    public string ProgressText { get => _progressText; private set => SetField(ref _progressText, value); }

    public string GenerateError
    {
        get => _generateError;
        // HasGenerateError follows the error text.
        private set { if (SetField(ref _generateError, value)) OnPropertyChanged(nameof(HasGenerateError)); }
    }

    public bool HasGenerateError => GenerateError != "";
    public bool HasGeneratedFiles => GeneratedFiles.Count > 0;
    public bool HasGenerateWarnings => GenerateWarnings.Count > 0;

    public void HandleWindowOpened()
    {
        // Checks every row before the first section is picked when none is selected.
        RefreshValidation();
        SelectedSection ??= Sections.FirstOrDefault();
    }

    /// <summary>Puts the edits into the bank and saves it.</summary>
    public void HandleWindowClosed()
    {
        // Rebuilds each section's Phan and SoLuong from its rows before _save writes the bank.
        RefreshValidation();
        _save?.Invoke();
    }

    /// <summary>Rebuilds every section's Phan from its rows and checks the rows again.</summary>
    public void RefreshValidation()
    {
        // Every section is checked on each call, not only the one that changed.
        foreach (var section in Sections)
            section.Refresh();
    }

    private void NewStructure()
    {
        // Picks the smallest free code, ignoring case. With S1 and s2 taken, the new code is S3.
        int n = 1;
        while (Bank.Structures.Any(s => string.Equals(s.Ma, $"S{n}", StringComparison.OrdinalIgnoreCase)))
            n++;
        var structure = new TestStructure
        {
            Ma = $"S{n}",
            Ten = string.Format(Localizer.Instance.T("editor_new_structure_name", "Cấu trúc {0}"), n),
        };
        // Added to the bank and to the shown list, so both stay in step.
        Bank.Structures.Add(structure);
        Structures.Add(structure);
        // Selecting it loads its sections and codes, and both lists are empty.
        SelectedStructure = structure;
    }

    private void LoadSections()
    {
        // Drops the handlers from the rows that are about to leave the view.
        foreach (var section in Sections)
            Unwatch(section);
        var sections = new List<SectionRow>();
        if (SelectedStructure is { } structure)
        {
            // Details match the structure by exact Ma equality, and they keep their order in the
            // bank.
            foreach (var detail in Bank.Details.Where(d => d.Ma == structure.Ma))
            {
                var section = new SectionRow(detail);
                // "P1^A^3$P2^B" gives the rows (P1, A, 3) and (P2, B, 0). A missing or unreadable
                // count becomes 0, and a missing level becomes "".
                foreach (var entry in detail.Phan.Split('$', StringSplitOptions.RemoveEmptyEntries))
                {
                    // RemoveEmptyEntries drops only empty entries, so entries made only of spaces
                    // are skipped here.
                    if (entry.Trim() == "") continue;
                    var fields = entry.Split('^');
                    int.TryParse(fields.ElementAtOrDefault(2)?.Trim(), out var count);
                    section.Allocations.Add(new AllocationRow(Parts, fields[0].Trim(), fields.ElementAtOrDefault(1)?.Trim() ?? "", count));
                }
                sections.Add(section);
            }
        }
        // Filled quietly: the details are already in the bank in this order.
        _loading = true;
        // Clear and Add raise CollectionChanged, but WriteBackSections returns early while
        // _loading is set.
        Sections.Clear();
        foreach (var section in sections)
        {
            Watch(section);
            Sections.Add(section);
            // Refresh writes Phan again from the parsed rows, so trimmed fields and dropped blank
            // entries reach the bank's detail as soon as the structure is selected.
            section.Refresh();
        }
        _loading = false;
        // Set after _loading is cleared, so the selection change runs normally.
        SelectedSection = Sections.FirstOrDefault();
    }

    /// <summary>
    /// Shared by LoadSections and LoadCodes to hold back the write-backs while the lists are
    /// refilled.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Subscribes to the rows already present. Rows added later are subscribed in
    /// OnAllocationsChanged.
    /// </summary>
    private void Watch(SectionRow section)
    {
        section.Allocations.CollectionChanged += OnAllocationsChanged;
        foreach (var row in section.Allocations)
            row.PropertyChanged += OnAllocationChanged;
    }

    private void Unwatch(SectionRow section)
    {
        section.Allocations.CollectionChanged -= OnAllocationsChanged;
        foreach (var row in section.Allocations)
            row.PropertyChanged -= OnAllocationChanged;
    }

    private void OnAllocationsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Keeps row subscriptions in step with the collection. On an ObservableCollection move,
        // the item is in both lists, so it is unsubscribed and then subscribed again, leaving one
        // handler.
        if (e.OldItems != null)
            foreach (AllocationRow row in e.OldItems) row.PropertyChanged -= OnAllocationChanged;
        if (e.NewItems != null)
            foreach (AllocationRow row in e.NewItems) row.PropertyChanged += OnAllocationChanged;
        RefreshValidation();
    }

    private void OnAllocationChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the three input properties trigger a check, so the HasError and ErrorText changes
        // that Refresh makes do not start another round.
        if (e.PropertyName is nameof(AllocationRow.PartMa) or nameof(AllocationRow.Level) or nameof(AllocationRow.Count))
            RefreshValidation();
    }

    /// <summary>
    /// Keeps the bank's details in the sections' order: the other structures' details first, as
    /// they were, then this structure's.
    /// </summary>
    private void WriteBackSections()
    {
        // Nothing is written while loading or when no structure is selected.
        if (_loading || SelectedStructure is not { } structure) return;
        // Bank.Details [A1, B1, A2] for structure B with sections [B1', B2] becomes [A1, A2, B1',
        // B2]. The other structures' details keep their relative order.
        var others = Bank.Details.Where(d => d.Ma != structure.Ma).ToList();
        Bank.Details = [.. others, .. Sections.Select(s => s.Detail)];
    }

    private void AddSection()
    {
        if (SelectedStructure is not { } structure) return;
        // A new section takes the structure's Ma, shuffles by default and is named after its
        // position, so the fourth is "Phần 4". Its Phan starts empty.
        var section = new SectionRow(new StructureDetail
        {
            Ma = structure.Ma,
            Ten = string.Format(Localizer.Instance.T("editor_new_section_name", "Phần {0}"), Sections.Count + 1),
            Tron = true,
        });
        // Watched before it is added, so rows added later are checked. The Add also writes the new
        // detail into the bank.
        Watch(section);
        Sections.Add(section);
        SelectedSection = section;
    }

    private void MoveSection(int step)
    {
        if (SelectedSection is not { } section) return;
        var from = Sections.IndexOf(section);
        var to = from + step;
        // Moving past either end does nothing.
        if (from < 0 || to < 0 || to >= Sections.Count) return;
        // The move raises CollectionChanged, which rewrites the bank's detail order.
        Sections.Move(from, to);
        // A list showing the sections may drop its selection while the item moves.
        SelectedSection = section;
    }

    /// <summary>Removes the selected section, after asking when a window is given.</summary>
    private async Task RemoveSectionAsync(Window? owner)
    {
        if (SelectedSection is not { } section) return;
        if (owner != null)
        {
            var loc = Localizer.Instance;
            var ok = await ConfirmDialog.ShowAsync(owner,
                loc.T("editor_btn_section_remove", "Xóa mục"),
                string.Format(loc.T("editor_confirm_remove_section", "Xóa mục \"{0}\" cùng các dòng phân bổ của nó?"), section.Name));
            if (!ok) return;
        }
        var index = Sections.IndexOf(section);
        // Unwatched first. The Remove then raises CollectionChanged, which drops the detail from
        // the bank.
        Unwatch(section);
        Sections.Remove(section);
        // Selects the section that takes the removed one's place, or the new last one. Removing
        // index 2 of 3 selects index 1.
        SelectedSection = Sections.Count == 0 ? null : Sections[Math.Min(index, Sections.Count - 1)];
    }

    private void AddAllocation()
    {
        if (SelectedSection is not { } section) return;
        // The new row has no part. Adding it subscribes it and checks it, so it shows the no-part
        // error, and it stays out of Phan until a part is chosen.
        var row = new AllocationRow(Parts);
        section.Allocations.Add(row);
        SelectedAllocation = row;
    }

    private void MoveAllocation(int step)
    {
        if (SelectedSection is not { } section || SelectedAllocation is not { } row) return;
        var from = section.Allocations.IndexOf(row);
        var to = from + step;
        if (from < 0 || to < 0 || to >= section.Allocations.Count) return;
        // The move raises CollectionChanged, which checks the rows again and writes Phan in the
        // new order.
        section.Allocations.Move(from, to);
        SelectedAllocation = row;
    }

    private void RemoveAllocation()
    {
        if (SelectedSection is not { } section || SelectedAllocation is not { } row) return;
        // The removal unsubscribes the row and checks the section again.
        section.Allocations.Remove(row);
        SelectedAllocation = null;
    }

    private void LoadCodes()
    {
        // Detaches the entries of the previous structure.
        foreach (var code in Codes)
            code.PropertyChanged -= OnCodeChanged;
        // Held back so that clearing the list does not overwrite the new structure's codes with an
        // empty list.
        _loading = true;
        Codes.Clear();
        foreach (var value in SelectedStructure?.Codes ?? [])
        {
            var code = new CodeEntry(value);
            code.PropertyChanged += OnCodeChanged;
            Codes.Add(code);
        }
        _loading = false;
    }

    private void OnCodeChanged(object? sender, PropertyChangedEventArgs e) => WriteBackCodes();

    /// <summary>The structure keeps the codes that are not blank; none means generated codes.</summary>
    private void WriteBackCodes()
    {
        if (_loading || SelectedStructure is not { } structure) return;
        // Values are trimmed and blanks dropped, so [" A ", "", "B"] is stored as ["A", "B"].
        structure.Codes = [.. Codes.Select(c => c.Value.Trim()).Where(v => v != "")];
    }

    private void AddCode()
    {
        // The blank entry is not stored until a value is typed, because WriteBackCodes drops
        // blanks.
        var code = new CodeEntry("");
        code.PropertyChanged += OnCodeChanged;
        Codes.Add(code);
        SelectedCode = code;
    }

    private void RemoveCode()
    {
        if (SelectedCode is not { } code) return;
        // Detached before removal. The Remove then writes the remaining codes back.
        code.PropertyChanged -= OnCodeChanged;
        Codes.Remove(code);
        SelectedCode = null;
    }

    private void ClearResult()
    {
        // Clearing GeneratedFiles and GenerateWarnings raises their Has properties through the
        // collection handlers.
        GeneratedFiles.Clear();
        GenerateWarnings.Clear();
        GenerateError = "";
        ProgressText = "";
    }

    private async Task PickFolderAndGenerateAsync(Window? owner)
    {
        // Without an owner window there is no folder picker, so nothing runs.
        if (owner == null) return;
        var folders = await owner.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Localizer.Instance.T("editor_gen_pick_folder", "Chọn thư mục lưu đề"),
            AllowMultiple = false,
        });
        // Only the first folder is used. The path is null when the picker is cancelled or when the
        // folder has no local path, and then nothing runs.
        var folder = folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
        if (folder != null)
            await GenerateAsync(folder);
    }

    /// <summary>
    /// Generates the selected structure's tests from the bank folder into the output folder and
    /// shows what came of it: the files made, the warnings, or the error.
    /// </summary>
    public async Task<LegacyTestGenerator.Result?> GenerateAsync(string outputFolder)
    {
        // Returns null without running when no structure is selected or a run is already in
        // progress.
        if (SelectedStructure is not { } structure || IsGenerating) return null;
        // Brings every detail's Phan and SoLuong up to date, because the generator reads them from
        // Bank.
        RefreshValidation();
        ClearResult();
        // Disables GenerateCommand for the duration of the run.
        IsGenerating = true;
        var loc = Localizer.Instance;
        ProgressText = loc.T("editor_gen_running", "Đang tạo đề...");
        LegacyTestGenerator.Result result;
        try
        {
            // Progress<T> delivers reports later on the captured context. A report that arrives
            // after the run has ended is ignored, so it cannot overwrite the final text.
            var progress = new Progress<string>(text => { if (IsGenerating) ProgressText = text; });
            result = await LegacyTestGenerator.GenerateAsync(Bank, structure, BankFolder, outputFolder, progress);
        }
        catch (Exception ex)
        {
            // An exception becomes a failed result, so it is shown the same way as a reported
            // error.
            result = new LegacyTestGenerator.Result { Success = false, Error = ex.Message };
        }
        finally
        {
            // Cleared in finally, so Generate becomes usable again whatever the outcome.
            IsGenerating = false;
        }

        // A run that stopped on a message has it as its error too; it is shown once.
        foreach (var warning in result.Warnings.Where(w => w != result.Error))
            GenerateWarnings.Add(warning);
        if (result.Success)
        {
            foreach (var file in result.Files)
                GeneratedFiles.Add(Path.GetRelativePath(outputFolder, file.TestPath));
            ProgressText = string.Format(loc.T("editor_gen_done", "Đã tạo {0} đề trong {1}"), result.Files.Count, outputFolder);
            ToastService.ShowSuccess(ProgressText);
        }
        else
        {
            // A locked file gets its own message naming the file, or naming Error when LockedFile
            // is null. Any other failure shows Error, or "" when it is null.
            GenerateError = result.ErrorKind == LegacyTestGenerator.GenerateErrorKind.FileLocked
                ? string.Format(loc.T("editor_gen_locked", "Tệp đang được mở ở chương trình khác, hãy đóng rồi thử lại: {0}"),
                    result.LockedFile ?? result.Error)
                : result.Error ?? "";
            ProgressText = loc.T("editor_gen_failed", "Không tạo được đề.");
            ToastService.ShowError(GenerateError);
        }
        return result;
    }

    private void RaiseCanExecute()
    {
        // RelayCommand re-tests its condition only when told to. These four are the commands whose
        // conditions depend on selection or IsGenerating.
        foreach (var command in new[] { AddSectionCommand, AddAllocationCommand, AddCodeCommand, GenerateCommand })
            (command as RelayCommand)?.RaiseCanExecuteChanged();
    }
}
