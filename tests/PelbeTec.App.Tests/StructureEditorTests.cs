/*
 * Checks the structure editor's view model and window. A structure's sections are the bank's
 * Details rows carrying its code. Each section's Phan holds allocation rows as "part^level^count",
 * joined by "$". The view model parses Phan into Allocations, checks each row against the part's
 * SkillCounts, and writes every edit back into Phan and SoLuong on the same Details object. Moving
 * and removing rows reorder bank.Details itself. Generation uses SampleBank, which converts a
 * generated raw test into a bank part and writes the structure's two templates.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using PelbeTec.App.ViewModels;
using PelbeTec.App.Views;
using PelbeTec.Core.DocumentEngine;
using PelbeTec.Core.Models;
using PelbeTec.Core.Persistence;
using Xunit;

namespace PelbeTec.App.Tests;

public sealed class StructureEditorTests : IDisposable
{
    /// <summary>
    /// Each test gets its own folder, which the generate test fills with bank files and output.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("pelbetec-structure-").FullName;

    /// <summary>
    /// Removes the folder and anything generated into it.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, true);

    // P1 holds six questions of level "1", P2 two of "NB" (a migrated bank's case) and three of
    // "th" (a recount's); S1 has two sections
    // around a section of S2.
    private static TestBank Bank() => new()
    {
        Parts =
        [
            new() { Ma = "P1", Ten = "Chương 1", TenTep = "P1.docx", LoaiCH = 1, SoCau = 6, SkillCounts = { ["1"] = 6 } },
            new() { Ma = "P2", Ten = "Chương 2", TenTep = "P2.docx", LoaiCH = 1, SoCau = 5, SkillCounts = { ["NB"] = 2, ["th"] = 3 } },
        ],
        Structures = [new() { Ma = "S1", Ten = "Kiểm tra 15 phút" }, new() { Ma = "S2", Ten = "Khác" }],
        Details =
        [
            new() { Ma = "S1", Ten = "Trắc nghiệm", Phan = "P1^1^4$P2^NB^2", Diem = "0,5" },
            new() { Ma = "S2", Ten = "Của S2", Phan = "P2^th^1" },
            new() { Ma = "S1", Ten = "Thêm", Phan = "P2^th^3" },
        ],
    };

    [Fact]
    public void Sections_read_their_rows_from_Phan_and_edits_write_it_back()
    {
        var bank = Bank();
        // S1, the first structure, is shown. Its two sections come from the first and third
        // Details rows, skipping S2's row between them.
        var vm = new TestStructureEditorViewModel(bank, _folder);

        Assert.Equal(["Trắc nghiệm", "Thêm"], vm.Sections.Select(s => s.Name));
        var section = vm.Sections[0];
        // "P1^1^4$P2^NB^2" splits at "$" into two rows, and each row splits at "^".
        Assert.Equal([("P1", "1", 4), ("P2", "NB", 2)], section.Allocations.Select(a => (a.PartMa, a.Level, a.Count)));
        Assert.False(section.HasError);

        // Setting a count writes straight back into the Details row, as the later Phan assertion
        // shows.
        section.Allocations[0].Count = 5;
        vm.SelectedSection = section;
        // Adds a row to the selected section and selects it, so it can be edited through
        // SelectedAllocation.
        vm.AddAllocationCommand.Execute(null);
        // A picked part starts at its first level.
        vm.SelectedAllocation!.PartMa = "P2";
        vm.SelectedAllocation.Count = 1;
        // The new row takes P2's first level, "NB", from its SkillCounts. The edited count of 5 is
        // already in place.
        Assert.Equal("P1^1^5$P2^NB^2$P2^NB^1", bank.Details[0].Phan);
        // SoLuong is the sum of the section's counts: 5 + 2 + 1 = 8.
        Assert.Equal(8, bank.Details[0].SoLuong);
    }

    /// <summary>
    /// Each case replaces the first S1 section's Phan. The rows are checked against P1 (6 questions
    /// at level "1") and P2 ("NB": 2, "th": 3).
    /// </summary>
    [Theory]
    [InlineData("P1^1^6", false)]
    [InlineData("P2^TH^3", false)]          // levels compare ignoring case
    [InlineData("P2^nb^2", false)]
    [InlineData("P1^1^7", true)]           // more than the part holds
    [InlineData("P1^1^4$P1^1^3", true)]    // rows of one part and level add up
    [InlineData("P9^1^1", true)]           // no such part
    [InlineData("P1^^1", true)]            // no level
    [InlineData("P1^1^0", true)]           // no questions
    public void Validation_checks_rows_against_the_parts_level_counts(string phan, bool hasError)
    {
        var bank = Bank();
        // Replaced before the view model is built, so the parse and check run on this string.
        bank.Details[0].Phan = phan;
        var vm = new TestStructureEditorViewModel(bank, _folder);

        Assert.Equal(hasError, vm.Sections[0].HasError);
        // A section is in error exactly when one of its rows has an error with a non-empty
        // message.
        Assert.Equal(hasError, vm.Sections[0].Allocations.Any(a => a.HasError && a.ErrorText != ""));
    }

    [Fact]
    public void Moves_and_removes_reorder_the_bank_details_and_Phan()
    {
        var bank = Bank();
        var vm = new TestStructureEditorViewModel(bank, _folder);

        // Selects S1's first section, which also makes it SelectedSection.
        vm.SelectedDetail = bank.Details[0];
        // Moving down skips S2's row and goes past S1's next section, so the moved row ends last
        // in bank.Details.
        vm.MoveDetailDownCommand.Execute(null);
        Assert.Equal(["Của S2", "Thêm", "Trắc nghiệm"], bank.Details.Select(d => d.Ten));

        // The moved section stays selected, and its second row is P2^NB^2.
        vm.SelectedAllocation = vm.SelectedSection!.Allocations[1];
        vm.MoveAllocationUpCommand.Execute(null);
        // Details[2] is the moved section, whose Phan now lists its rows in the new order.
        Assert.Equal("P2^NB^2$P1^1^4", bank.Details[2].Phan);
        // Removes the row still selected, P2^NB^2.
        vm.RemoveAllocationCommand.Execute(null);
        Assert.Equal("P1^1^4", bank.Details[2].Phan);

        vm.RemoveDetailCommand.Execute(null);
        Assert.Equal(["Của S2", "Thêm"], bank.Details.Select(d => d.Ten));

        // The new structure takes the next free code, S3, and its first section is appended at the
        // end of Details.
        vm.NewStructureCommand.Execute(null);
        vm.AddSectionCommand.Execute(null);
        Assert.Equal("S3", vm.SelectedStructure!.Ma);
        Assert.Equal("S3", bank.Details[^1].Ma);
    }

    [Fact]
    public async Task Generate_makes_the_variant_tests_or_reports_the_missing_questions()
    {
        // Builds a real bank whose only part holds five converted questions.
        var bank = await SampleBank.Write(_folder, questions: 5);
        var vm = new TestStructureEditorViewModel(bank, _folder);
        vm.NewStructureCommand.Execute(null);
        // Asks for two variant tests.
        vm.SelectedStructure!.SoDeHoanVi = 2;
        vm.SelectedStructure.MaDe = "3";
        vm.AddSectionCommand.Execute(null);
        vm.AddAllocationCommand.Execute(null);
        vm.SelectedAllocation!.PartMa = bank.Parts[0].Ma;
        // Four of the part's five questions, which fits.
        vm.SelectedAllocation.Count = 4;
        // The templates are named after the new structure's code, so they are written once the
        // code exists.
        SampleBank.WriteTemplates(_folder, vm.SelectedStructure.Ma);
        var output = Path.Combine(_folder, "out");

        var result = await vm.GenerateAsync(output);

        Assert.True(result!.Success, vm.GenerateError);
        // The two variants are coded 001 and 002, and each test file exists on disk.
        Assert.Equal(["001", "002"], result.Files.Select(f => f.Code));
        Assert.All(result.Files, f => Assert.True(File.Exists(f.TestPath)));
        Assert.Equal(2, vm.GeneratedFiles.Count);

        // Six is more than the five questions held, so the section shows an error and generation
        // must fail.
        vm.SelectedAllocation.Count = 6;
        Assert.True(vm.SelectedSection!.HasError);
        result = await vm.GenerateAsync(Path.Combine(_folder, "out2"));
        Assert.False(result!.Success);
        // The failure message names the shortfall with the word "thiếu".
        Assert.Contains("thiếu", vm.GenerateError);
    }

    [Fact]
    public async Task Window_shows_the_sections_and_saves_the_bank_when_closed()
    {
        var saved = 0;
        // The callback counts saves. Closing the window is expected to call it exactly once.
        var vm = new TestStructureEditorViewModel(Bank(), _folder, () => saved++);
        await HeadlessApp.Session.Dispatch(() =>
        {
            var window = new TestStructureEditorWindow(vm);
            window.Show();
            // The window has a single ListBox, the section list, holding both S1 sections.
            var list = window.GetVisualDescendants().OfType<ListBox>().Single();
            Assert.Equal(2, list.ItemCount);
            Assert.Same(vm.Sections[0], list.SelectedItem);
            var grids = window.GetVisualDescendants().OfType<DataGrid>().ToList();
            // One of the window's grids edits the first section's own Allocations collection, not
            // a copy.
            Assert.Contains(grids, g => ReferenceEquals(g.ItemsSource, vm.Sections[0].Allocations));
            // Each section card shows its name beside its count and points, not under them.
            foreach (var card in window.GetVisualDescendants().OfType<Avalonia.Controls.Border>().Where(b => b.Classes.Contains("sectionCard")))
            {
                // Finds the card's name text and its points text by their exact strings.
                var texts = card.GetVisualDescendants().OfType<TextBlock>().ToList();
                var name = texts.Single(t => t.Text == ((SectionRow)card.DataContext!).Name);
                var points = texts.Single(t => t.Text == ((SectionRow)card.DataContext!).AllocatedScore);
                Assert.True(name.TranslatePoint(new Point(name.Bounds.Width, 0), card)!.Value.X <= points.TranslatePoint(default, card)!.Value.X);
            }
            // A renamed structure shows its new name in the picker at once.
            vm.SelectedStructure!.Ten = "Giữa kỳ";
            // The layout pass lets the picker show the new name before it is searched.
            window.UpdateLayout();
            // Finds the picker showing the selected structure, whose visual text must already read
            // the new name.
            var picker = window.GetVisualDescendants().OfType<ComboBox>().First(c => c.SelectedItem == vm.SelectedStructure);
            Assert.Contains(picker.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Giữa kỳ");
            window.Close();
        }, CancellationToken.None);
        Assert.Equal(1, saved);
    }
}

/// <summary>A bank folder with one converted part, added as "Có" after the conversion adds it, and a structure's two templates.</summary>
internal static class SampleBank
{
    /// <summary>
    /// Writes a raw test of numbered questions with options A to D. The correct option's letter run
    /// is underlined, at letter "ABCD"[i % 4]: B for question 1, C for 2, and so on. The file is
    /// converted into P1.docx, added to a bank view model and saved, and the bank is returned as
    /// BankStore reads it back.
    /// </summary>
    public static async Task<TestBank> Write(string folder, int questions)
    {
        var raw = Path.Combine(folder, "raw.docx");
        var paragraphs = new List<Paragraph>();
        for (int i = 1; i <= questions; i++)
        {
            paragraphs.Add(P($"Câu {i}: Câu hỏi số {i}?"));
            foreach (var option in "ABCD")
                paragraphs.Add(option == "ABCD"[i % 4]
                    ? new Paragraph(Run($"{option}.", underline: true), Run($" Phương án {option}{i}"))
                    : P($"{option}. Phương án {option}{i}"));
        }
        WriteDocx(raw, paragraphs);
        // Converts with the default code prefix and answer style. The next line fails the caller
        // with the converter's error if the conversion fails.
        var converted = QuestionConverter.Convert(raw, Path.Combine(folder, "P1.docx"));
        Assert.True(converted.Success, converted.Error);
        var bank = new TestBankViewModel(folder);
        // AddConvertedAsync takes the conversion result and adds its output as a part. Save then
        // writes the bank before it is reloaded.
        await bank.AddConvertedAsync(converted);
        bank.Save();
        return BankStore.Load(folder);
    }

    public static void WriteTemplates(string folder, string structure)
    {
        // The test template uses the placeholders {MADE}, {DURATION} and {NOIDUNG}; the key
        // template uses {MADE} and {NOIDUNG}.
        WriteDocx(Path.Combine(folder, $"TEST_TEMPLATE_{structure}.docx"),
            [P("Mã đề: {MADE}"), P("Thời gian: {DURATION} phút"), P("{NOIDUNG}"), P("--- HẾT ---")]);
        WriteDocx(Path.Combine(folder, $"KEY_TEMPLATE_{structure}.docx"),
            [P("ĐÁP ÁN – Mã đề: {MADE}"), P("{NOIDUNG}"), P("")]);
    }

    private static Paragraph P(string text) => new(Run(text));

    private static Run Run(string text, bool underline = false)
    {
        // Preserve keeps the leading space in texts like " Phương án A1", which Word would
        // otherwise drop.
        var run = new Run(new Text(text) { Space = SpaceProcessingModeValues.Preserve });
        if (underline)
            run.PrependChild(new RunProperties(new Underline { Val = UnderlineValues.Single }));
        return run;
    }

    private static void WriteDocx(string path, IEnumerable<Paragraph> paragraphs)
    {
        using var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        // Every paragraph goes straight into the body, with no tables or styles.
        doc.AddMainDocumentPart().Document = new Document(new Body(paragraphs));
    }
}
