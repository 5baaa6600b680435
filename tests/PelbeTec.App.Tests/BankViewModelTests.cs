/*
 * Checks TestBankViewModel's editing rules against a real bank folder on disk. Each test calls
 * OpenBank, which saves a TestBank with BankStore, writes question files for two of its three
 * parts and opens a view model on that folder. The test then drives the view model's methods and
 * commands, and compares Parts, Groups, Skills, Warnings and the files with expected values. Codes
 * and Tree flatten the view model's state into strings so a whole order or tree fits in one
 * assertion. One test runs a shell script placed at the migrator's path, and the last one reads
 * the parts grid from a headless main window.
 */
using Avalonia.Controls;
using Avalonia.VisualTree;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using PelbeTec.App.ViewModels;
using PelbeTec.App.Views;
using PelbeTec.Core.Models;
using PelbeTec.Core.Persistence;
using Xunit;

namespace PelbeTec.App.Tests;

/// <summary>The bank view model's editing rules, called the way TestBankView calls them.</summary>
public sealed class BankViewModelTests : IDisposable
{
    /// <summary>
    /// The bank folder under test. xUnit builds a new instance for each test, so each test gets
    /// fresh, empty folders.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("pelbetec-bankvm-").FullName;
    /// <summary>
    /// Source files live here, outside the bank, so that a drop has to copy them into _folder.
    /// </summary>
    private readonly string _elsewhere = Directory.CreateTempSubdirectory("pelbetec-src-").FullName;

    public void Dispose()
    {
        // Recursive deletes that remove everything a test wrote, including copied and recounted
        // files.
        Directory.Delete(_folder, true);
        Directory.Delete(_elsewhere, true);
    }

    // Parts P1..P3 (P1, P2 grouped), groups G1 and G2 at the root, G3 under G2, two skills.
    private TestBankViewModel OpenBank()
    {
        // Only the bank's metadata is saved here. P3 is listed with P3.docx, but no such file is
        // written, and the removal test relies on that for its single warning.
        BankStore.Save(new TestBank
        {
            Parts =
            [
                new() { Ma = "P1", Ten = "Chương 1", TenTep = "P1.docx", Nhom = "G1" },
                new() { Ma = "P2", Ten = "Chương 2", TenTep = "P2.docx", Nhom = "G2" },
                new() { Ma = "P3", Ten = "Chương 3", TenTep = "P3.docx" },
            ],
            Skills = [new() { Ma = "NB", Ten = "Nhận biết" }, new() { Ma = "TH", Ten = "Thông hiểu" }],
            Groups = [new() { Ma = "G1", Ten = "Đại số", TT = 1 }, new() { Ma = "G2", Ten = "Hình học", TT = 2 }, new() { Ma = "G3", Ten = "Tam giác", Cha = "G2", TT = 1 }],
        }, _folder);
        // P1 and P2 each get a file holding one question of skill "nb".
        foreach (var name in new[] { "P1.docx", "P2.docx" })
            WriteQuestionFile(Path.Combine(_folder, name), "nb");
        // The view model reads the bank from the folder when it is built, so the save and the
        // files must come first.
        return new TestBankViewModel(_folder);
    }

    /// <summary>A question file: its table's header row, then one row per question with its skill code in column 5.</summary>
    private static void WriteQuestionFile(string path, params string[] skills)
    {
        // Builds a row with one single-paragraph cell per string.
        static TableRow Row(params string[] cells) =>
            new(cells.Select(c => new TableCell(new Paragraph(new Run(new Text(c))))));
        using var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        // The header has six cells, so the skill code lands in zero-based column 5, the "Mã"
        // column.
        var table = new Table(Row("STT", "Mức", "Nội dung", "Đáp án", "Loại", "Mã"));
        // Adds one question row per skill argument. For example, ("nb", "NB", "th", "vd") gives
        // four question rows under the header.
        for (var i = 0; i < skills.Length; i++)
            table.Append(Row($"{i + 1}", "1", $"Câu {i + 1}", "A", "0", skills[i]));
        doc.AddMainDocumentPart().Document = new Document(new Body(table, new Paragraph()));
    }

    /// <summary>
    /// Lists the part codes in display order, for comparing whole orders at once.
    /// </summary>
    private static string[] Codes(TestBankViewModel vm) => [.. vm.Parts.Select(p => p.Ma)];

    /// <summary>
    /// Renders roots separated by spaces and children in parentheses, recursively. For example, G2
    /// with child G3 beside root G1 gives "G1 G2(G3)".
    /// </summary>
    private static string Tree(IEnumerable<GroupNodeViewModel> nodes) =>
        string.Join(" ", nodes.Select(n => n.Children.Count == 0 ? n.Ma : $"{n.Ma}({Tree(n.Children)})"));

    [Fact]
    public async Task Dropped_files_are_copied_into_the_bank_and_counted_other_files_refused()
    {
        var vm = OpenBank();
        var source = Path.Combine(_elsewhere, "P1.docx");   // a name the bank folder already holds
        // Four questions whose skill codes differ in case ("nb" and "NB"), plus two other skills.
        WriteQuestionFile(source, "nb", "NB", "th", "vd");
        File.WriteAllText(Path.Combine(_elsewhere, "notes.txt"), "x");

        // The .txt file is passed alongside the .docx; the assertions expect only the .docx to
        // become a part.
        await vm.HandleDroppedFilesAsync([source, Path.Combine(_elsewhere, "notes.txt")]);

        var part = vm.Parts[^1];
        // Three parts plus the one copied .docx make four. The text file adds nothing.
        Assert.Equal(4, vm.Parts.Count);
        // P1.docx already exists in the bank folder, so the copy is stored under the name with "
        // (2)" added.
        Assert.Equal("P1 (2).docx", part.TenTep);
        Assert.True(File.Exists(Path.Combine(_folder, part.TenTep)));
        Assert.Equal(4, part.SoCau);
        // "nb" and "NB" are counted together under lower-case "nb" (1 + 1 = 2).
        Assert.Equal(new Dictionary<string, int> { ["nb"] = 2, ["th"] = 1, ["vd"] = 1 }, part.SkillCounts);
        // The converter, given the upper-case code "NB" as its parameter, still finds the count of
        // 2 stored under "nb".
        Assert.Equal(2, SkillCountConverter.Instance.Convert(part, typeof(object), "NB", null!));
        // The new part's code must not repeat an existing part's code.
        Assert.DoesNotContain(vm.Parts, p => p.Ma == part.Ma && p != part);

        // A recount after the file changes reads it again.
        WriteQuestionFile(Path.Combine(_folder, part.TenTep), "th");
        // The file now holds a single "th" question, so the recount must give 1 rather than the
        // earlier 4.
        await vm.RecountAsync([part]);
        Assert.Equal(1, part.SoCau);
    }

    [Fact]
    public void Parts_move_by_drag_and_by_the_row_buttons_and_are_removed()
    {
        var vm = OpenBank();

        // P1 is dropped below P3, so it leaves the top and lands last.
        vm.ReorderPart("P1", "P3", below: true);
        Assert.Equal(["P2", "P3", "P1"], Codes(vm));
        // Dropped above P2, P1 goes back to first place.
        vm.ReorderPart("P1", "P2", below: false);
        Assert.Equal(["P1", "P2", "P3"], Codes(vm));
        // The down button swaps P1 with P2, giving P2 P1 P3. Parts[0] on the next line is
        // therefore P2, which is already at the top.
        vm.MovePartDownCommand.Execute(vm.Parts[0]);
        vm.MovePartUpCommand.Execute(vm.Parts[0]);   // the top part stays put
        Assert.Equal(["P2", "P1", "P3"], Codes(vm));

        // Parts[0] is P2 at this point, so P1 and P3 remain.
        vm.RemoveParts([vm.Parts[0]]);
        Assert.Equal(["P1", "P3"], Codes(vm));
        // P3's file never existed: the warnings bar says so.
        Assert.Contains("P3.docx", Assert.Single(vm.Warnings).Header);
    }

    [Fact]
    public void Group_moves_never_put_a_group_under_itself()
    {
        var vm = OpenBank();

        vm.ReparentGroup("G2", "G3");                 // under its own child: refused
        vm.ReorderGroup("G2", "G3", after: true);      // beside its own child: refused
        // Both refused moves leave the starting tree unchanged.
        Assert.Equal("G1 G2(G3)", Tree(vm.Groups));

        // G1 moves under G3, two levels deep.
        vm.ReparentGroup("G1", "G3");
        Assert.Equal("G2(G3(G1))", Tree(vm.Groups));
        // Dropping G1 before the root G2 pulls it out of G3 and back to the root, ahead of G2.
        vm.ReorderGroup("G1", "G2", after: false);
        Assert.Equal("G1 G2(G3)", Tree(vm.Groups));
        // An empty parent code moves G3 to the root, where it is placed after the existing roots.
        vm.ReparentGroup("G3", "");
        Assert.Equal("G1 G2 G3", Tree(vm.Groups));

        // Selects the third root, G3. The up and down commands act on the selected group and take
        // no parameter.
        vm.SelectedGroup = vm.Groups[2];
        vm.MoveGroupUpCommand.Execute(null);
        Assert.Equal("G1 G3 G2", Tree(vm.Groups));
        vm.MoveGroupDownCommand.Execute(null);
        Assert.Equal("G1 G2 G3", Tree(vm.Groups));
    }

    [Fact]
    public void Groups_are_added_renamed_assigned_and_deleted()
    {
        var vm = OpenBank();

        // A whitespace-only name is refused, and null comes back instead of a group.
        Assert.Null(vm.AddGroup("  ", ""));
        // The parent is given by its code. The new group's own code is generated, so later
        // assertions read it from child.Ma.
        var child = vm.AddGroup("Số học", "G1")!;
        Assert.Equal($"G1({child.Ma}) G2(G3)", Tree(vm.Groups));
        // Adding a group also selects it in the tree.
        Assert.Same(child, vm.SelectedGroup!.Group);
        // An empty new name is refused and reported as false. The rename on the next line reports
        // true.
        Assert.False(vm.RenameGroup(child.Ma, ""));
        Assert.True(vm.RenameGroup(child.Ma, "Số tự nhiên"));
        Assert.Equal("Số tự nhiên", vm.Groups[0].Children[0].Name);

        // Only the listed parts move to G3; P2 keeps G2.
        vm.AssignPartsToGroup(["P1", "P3"], "G3");
        Assert.Equal(["G3", "G2", "G3"], vm.Parts.Select(p => p.Nhom));

        // Deleting G2: its part is ungrouped, its child G3 moves up to the root.
        vm.DeleteGroup("G2");
        Assert.Equal($"G1({child.Ma}) G3", Tree(vm.Groups));
        // P2 belonged to the deleted G2, so its group becomes the empty string.
        Assert.Equal(["G3", "", "G3"], vm.Parts.Select(p => p.Nhom));
    }

    [Fact]
    public void Saved_changes_come_back_and_restore_drops_unsaved_ones()
    {
        var vm = OpenBank();
        // Counts SkillsChanged events. The set-then-save sequence below is expected to raise
        // exactly one.
        var skillsChanged = 0;
        vm.SkillsChanged += (_, _) => skillsChanged++;

        // Replaces the whole skill list: TH is dropped, NB is renamed and VD is added with a note.
        vm.SetSkills([new() { Ma = "NB", Ten = "Biết" }, new() { Ma = "VD", Ten = "Vận dụng", GhiChu = "mức 3" }]);
        vm.ReorderPart("P3", "P1", below: false);
        vm.ReparentGroup("G1", "G2");
        vm.SaveCommand.Execute(null);
        Assert.Equal(1, skillsChanged);

        // A second view model on the same folder sees only what Save wrote.
        var reopened = new TestBankViewModel(_folder);
        Assert.Equal(["P3", "P1", "P2"], Codes(reopened));
        // G1 was reparented under G2 after G3, so it follows G3 among G2's children.
        Assert.Equal("G2(G3 G1)", Tree(reopened.Groups));
        // NB has no note, so its string ends with an empty field after the last colon.
        Assert.Equal(["NB:Biết:", "VD:Vận dụng:mức 3"], reopened.Skills.Select(s => $"{s.Ma}:{s.Ten}:{s.GhiChu}"));

        reopened.RemoveParts([reopened.Parts[0]]);
        reopened.DeleteGroup("G2");
        // Load re-reads the saved file, which discards the unsaved removal and group deletion
        // above.
        reopened.Load();
        Assert.Equal(["P3", "P1", "P2"], Codes(reopened));
        Assert.Equal("G2(G3 G1)", Tree(reopened.Groups));
    }

    [Fact]
    public void A_folder_with_only_a_legacy_bank_says_the_migrator_cannot_run_here()
    {
        // The folder holds only the legacy XML file and no bank saved by BankStore.
        File.WriteAllText(Path.Combine(_folder, "NHCH.xml"), "<NewDataSet/>");

        var vm = new TestBankViewModel(_folder);

        // The bank opens empty, with exactly one warning, and that warning names the legacy file.
        Assert.True(vm.IsEmpty);
        Assert.True(vm.HasWarnings);
        Assert.Contains("NHCH.xml", Assert.Single(vm.Warnings).Header);
    }

    [Fact]
    public void Migrator_run_collects_a_long_error_stream_and_its_output()
    {
        // A migrator that fills the error pipe before it writes its output.
        var exe = Path.Combine(AppContext.BaseDirectory, "Migrator", "PelbeTec.Migrator.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        // The script sends 200000 'e' bytes to stderr, more than a default Linux pipe buffer
        // holds, then prints "done" and exits with 3. It cannot finish unless stderr is read while
        // it runs.
        File.WriteAllText(exe, "#!/bin/sh\nhead -c 200000 /dev/zero | tr '\\0' e >&2\necho done\nexit 3\n");
        // The script needs the execute bit. SetUnixFileMode throws on Windows, so this test needs
        // a Unix host.
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        try
        {
            var run = PelbeTec.App.Services.MigratorRunner.MigrateBankAsync(_folder);
            // The 30-second limit makes a stuck run fail the test instead of hanging it.
            Assert.True(run.Wait(TimeSpan.FromSeconds(30)));
            // Exit code, the full stdout and the full stderr length are compared in one tuple.
            Assert.Equal((3, "done\n", 200000), (run.Result.ExitCode, run.Result.Output, run.Result.Error.Length));
        }
        finally { Directory.Delete(Path.GetDirectoryName(exe)!, true); }
    }

    [Fact]
    public async Task Grid_header_box_ticks_every_part_and_rows_follow_moves()
    {
        // Only the files OpenBank writes are used here. The window builds its own view model from
        // the folder.
        OpenBank();
        // Dispatch runs the body on the headless UI thread, where controls may be created and
        // touched.
        await HeadlessApp.Session.Dispatch(() =>
        {
            var window = HeadlessApp.MainWindowFor(_folder);
            window.Show();
            var vm = (TestBankViewModel)((TestBankView)window.Content!).DataContext!;
            var grid = ((TestBankView)window.Content!).FindControl<DataGrid>("PartsGrid")!;
            // The first column's header is a CheckBox, not text.
            var header = Assert.IsType<Avalonia.Controls.CheckBox>(grid.Columns[0].Header);
            // A non-zero width shows the header box was actually laid out in the window.
            Assert.True(header.Bounds.Width > 0);

            // The header's command ticks all three parts at once.
            header.Command!.Execute(null);
            Assert.True(vm.SelectAllState);
            Assert.Equal("Đã chọn 3 phần", vm.BulkSelectionText);
            vm.Parts[1].IsChecked = false;
            // Unticking one part makes the select-all state null, the partly-ticked state.
            Assert.Null(vm.SelectAllState);
            vm.ClearSelectionCommand.Execute(null);
            Assert.False(vm.HasBulkSelection);

            vm.MovePartDownCommand.Execute(vm.Parts[0]);
            // The layout pass lets the grid rebuild its rows before they are read back.
            window.UpdateLayout();
            // Visual rows are sorted by their Index, since their order in the visual tree need not
            // match the data order.
            Assert.Equal(["P2", "P1", "P3"], grid.GetVisualDescendants().OfType<DataGridRow>()
                .OrderBy(r => r.Index).Select(r => ((TestPart)r.DataContext!).Ma));
            window.Close();
        }, CancellationToken.None);
    }
}
