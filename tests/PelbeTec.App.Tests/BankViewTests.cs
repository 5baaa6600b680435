/*
 * Checks what the main window shows for a bank folder. WriteBank saves a bank with BankStore, with
 * per-skill counts and with groups deliberately saved out of their TT order. Each test then runs
 * on the headless UI thread through HeadlessApp. The first test reads the view model and the named
 * grid and tree controls. The second opens the grid's context menu to check which parameter its
 * first entry passes.
 */
using Avalonia.Controls;
using PelbeTec.App.ViewModels;
using PelbeTec.App.Views;
using PelbeTec.Core.Models;
using PelbeTec.Core.Persistence;
using Xunit;

namespace PelbeTec.App.Tests;

public sealed class BankViewTests : IDisposable
{

    /// <summary>
    /// A new instance is built for each test, so each test gets its own empty folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("pelbetec-bank-").FullName;

    /// <summary>
    /// Removes the folder recursively after each test.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, true);

    // Three parts with per-skill counts, a group with a child group, three skills.
    private string WriteBank()
    {
        // G2 is saved before G1, so the assertions below show that the roots are ordered by TT (G1
        // has 1, G2 has 2) and not by file order.
        BankStore.Save(new TestBank
        {
            Parts =
            [
                new() { Ma = "P1", Ten = "Chương 1", TenTep = "P1.docx", SoCau = 12, Nhom = "G1", SkillCounts = { ["nb"] = 5, ["th"] = 7 } },
                new() { Ma = "P2", Ten = "Chương 2", TenTep = "P2.docx", SoCau = 8, Nhom = "G2", SkillCounts = { ["nb"] = 8 } },
                new() { Ma = "P3", Ten = "Chương 3", TenTep = "P3.docx", SoCau = 2 },
            ],
            Skills = [new() { Ma = "NB", Ten = "Nhận biết" }, new() { Ma = "TH", Ten = "Thông hiểu" }, new() { Ma = "VD", Ten = "Vận dụng" }],
            Groups = [new() { Ma = "G2", Ten = "Hình học", TT = 2 }, new() { Ma = "G1", Ten = "Đại số", TT = 1 }, new() { Ma = "G3", Ten = "Tam giác", Cha = "G2", TT = 1 }],
        }, _folder);
        // Returns the folder so each test can pass it to MainWindowFor.
        return _folder;
    }

    [Fact]
    public async Task Main_window_builds_the_bank_view_with_its_grid_and_tree()
    {
        var folder = WriteBank();
        await HeadlessApp.Session.Dispatch(() =>
        {
            var window = HeadlessApp.MainWindowFor(folder);
            window.Show();
            // The window's content must be the bank view, and its DataContext the bank view model.
            var view = Assert.IsType<TestBankView>(window.Content);
            var vm = Assert.IsType<TestBankViewModel>(view.DataContext);
            Assert.Equal(["P1", "P2", "P3"], vm.Parts.Select(p => p.Ma));
            Assert.Equal(["NB", "TH", "VD"], vm.Skills.Select(s => s.Ma));
            // Roots in TT order; G3 sits under its parent G2.
            Assert.Equal(["Đại số", "Hình học"], vm.Groups.Select(g => g.Name));
            Assert.Equal("G3", Assert.Single(vm.Groups[1].Children).Ma);

            var grid = view.FindControl<DataGrid>("PartsGrid");
            var tree = view.FindControl<TreeView>("GroupTreeView");
            Assert.NotNull(grid);
            Assert.NotNull(tree);
            // The grid lists all three parts, but the tree has only two top-level items because G3
            // is nested under G2.
            Assert.Equal(3, grid.ItemsSource!.Cast<object>().Count());
            Assert.Equal(2, tree.ItemsSource!.Cast<object>().Count());
            // One column per skill after the fixed ones, headed by the skill's name; the
            // fixed headers come from the language table, not the keys.
            Assert.Equal(["Nhận biết", "Thông hiểu", "Vận dụng"],
                grid.Columns.Where(c => c.Tag as string == "skill").Select(c => c.Header));
            // Zero-based column 3 is the question-count column, headed by its translated text.
            Assert.Equal("Số câu", grid.Columns[3].Header);
            window.Close();
        }, CancellationToken.None);
    }

    [Fact]
    public async Task Menu_entries_pass_the_owner_window_to_their_commands()
    {
        var folder = WriteBank();
        await HeadlessApp.Session.Dispatch(() =>
        {
            var window = HeadlessApp.MainWindowFor(folder);
            window.Show();
            // The grid's context menu opens in a popup, outside the window's visual tree.
            var grid = ((TestBankView)window.Content!).FindControl<DataGrid>("PartsGrid")!;
            // The menu is opened against the grid before its items are read.
            grid.ContextMenu!.Open(grid);
            Assert.Same(window, Assert.IsType<MenuItem>(grid.ContextMenu.Items[0]).CommandParameter);
            grid.ContextMenu.Close();
            window.Close();
        }, CancellationToken.None);
    }
}
