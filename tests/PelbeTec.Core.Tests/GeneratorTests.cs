/*
 * Drives LegacyTestGenerator end to end on small Word banks built in a temporary folder. MakeBank
 * writes a part file of multiple-choice questions plus test and key templates, and returns the
 * matching TestBank, TestStructure and StructureDetail; each test adjusts these before calling
 * Generate or GenerateAsync. Results land under Out and are read back through Text and Sheet.
 * AssertKeysMatch links the two: it finds the letter each variant printed before the correct
 * option and compares that sequence with the variant's column in DapAn_DeTron_Ngang.xlsx. Every
 * option's text repeats its original letter and question number, so the shuffle can be traced
 * afterwards.
 */
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using PelbeTec.Core.DocumentEngine;
using PelbeTec.Core.Models;
using Xunit;
using S = DocumentFormat.OpenXml.Spreadsheet;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace PelbeTec.Core.Tests;

public sealed class GeneratorTests : IDisposable
{
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "gen-" + Guid.NewGuid().ToString("N"))).FullName;
    /// <summary>
    /// Bank holds the generator's input files and Out holds its results; both sit under _dir, so
    /// Dispose removes them together.
    /// </summary>
    private string Bank => Path.Combine(_dir, "bank");
    private string Out => Path.Combine(_dir, "out");

    public void Dispose() => Directory.Delete(_dir, true);

    // The correct option of question q in every part file made here.
    private static char KeyOf(int q) => "ABCD"[q * 3 % 4];

    /// <summary>
    /// Preserve stops Word from trimming leading or trailing spaces in the run's text.
    /// </summary>
    private static W.Paragraph P(string text) => new(new W.Run(new W.Text(text) { Space = SpaceProcessingModeValues.Preserve }));
    private static W.TableCell Cell(params OpenXmlElement[] content) => new(content);
    private static W.TableRow Row(params W.TableCell[] cells) => new(cells);
    /// <summary>
    /// The string overload wraps each text in a one-paragraph cell, for header rows and simple
    /// nested tables.
    /// </summary>
    private static W.TableRow Row(params string[] cells) => new(cells.Select(c => Cell(P(c))));

    private static void SaveDocx(string path, params OpenXmlElement[] body)
    {
        using var pkg = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        pkg.AddMainDocumentPart().Document = new W.Document(new W.Body(body));
    }

    /// <summary>A part file in the converted layout: multiple-choice questions first..last, options "A. Phương án A{q}".</summary>
    private void WriteMcPart(string file, int first, int last, string level = "1")
    {
        // The header names six columns: number, code, content, key, type and level. Data rows fill
        // them in that order, with the type left empty.
        var rows = new List<W.TableRow> { Row("STT", "Mã", "Nội dung", "Đáp án", "Loại", "Mức độ") };
        // Each content cell holds the stem and four options whose text repeats the original letter
        // and q, such as "B. Phương án B3". The key comes from KeyOf, so q = 1 gets D (1·3 % 4 =
        // 3), q = 2 gets C, q = 3 gets B, q = 4 gets A, and q = 5 starts again at D.
        for (int q = first; q <= last; q++)
            rows.Add(Row(Cell(P(q.ToString())), Cell(P($"CH.{q:0000}")),
                Cell([P($"Câu hỏi số {q}?"), .. "ABCD".Select(l => P($"{l}. Phương án {l}{q}"))]),
                Cell(P(KeyOf(q).ToString())), Cell(P("")), Cell(P(level))));
        SaveDocx(Path.Combine(Bank, file), new W.Table(rows));
    }

    /// <summary>The bank of the smallest run: P1.docx with six questions, both templates, structure S1 with detail "P1^1^4".</summary>
    private (TestBank Bank, TestStructure Structure, StructureDetail Detail) MakeBank(string level = "1")
    {
        // The bank folder must exist before the part and template files are written into it.
        Directory.CreateDirectory(Bank);
        WriteMcPart("P1.docx", 1, 6, level);
        // The template names end in the structure code S1. The test template carries the {MADE},
        // {DURATION} and {NOIDUNG} placeholders and a closing line; the key template carries
        // {MADE} and {NOIDUNG}.
        SaveDocx(Path.Combine(Bank, "TEST_TEMPLATE_S1.docx"), P("Mã đề: {MADE}"), P("Thời gian: {DURATION} phút"), P("{NOIDUNG}"), P("--- HẾT ---"));
        SaveDocx(Path.Combine(Bank, "KEY_TEMPLATE_S1.docx"), P("ĐÁP ÁN – Mã đề: {MADE}"), P("{NOIDUNG}"), P(""));
        var bank = new TestBank();
        bank.Parts.Add(new TestPart { Ma = "P1", Ten = "Phần 1", TenTep = "P1.docx", LoaiCH = 1, SoCau = 6 });
        // ThoiGian 15 fills {DURATION}. One original (SoDe 1) with two shuffled variants
        // (SoDeHoanVi 2) yields the codes 001 and 002 that the first test expects.
        var structure = new TestStructure { Ma = "S1", Ten = "Đề 1", MaDe = "3", ThoiGian = 15, SoDe = 1, SoDeHoanVi = 2 };
        bank.Structures.Add(structure);
        // Phan reads as part^level^count: take 4 questions of the given level from P1, which holds
        // 6. Asking for 7 instead leaves one short, which is the "count" failure below.
        var detail = new StructureDetail { Ma = "S1", Ten = "Phần 1", Phan = $"P1^{level}^4", Tron = true };
        bank.Details.Add(detail);
        return (bank, structure, detail);
    }

    /// <summary>
    /// Joins the text of every paragraph, including those inside table cells, with newlines, so
    /// regexes can match across lines.
    /// </summary>
    private static string Text(string docx)
    {
        using var pkg = WordprocessingDocument.Open(docx, false);
        return string.Join("\n", pkg.MainDocumentPart!.Document.Body!.Descendants<W.Paragraph>().Select(p => p.InnerText));
    }

    /// <summary>
    /// Reads only the first worksheet, turning each row into its cells' inner text.
    /// </summary>
    private static List<List<string>> Sheet(string xlsx)
    {
        using var pkg = SpreadsheetDocument.Open(xlsx, false);
        return pkg.WorkbookPart!.WorksheetParts.First().Worksheet.Descendants<S.Row>()
            .Select(r => r.Elements<S.Cell>().Select(c => c.InnerText).ToList()).ToList();
    }

    /// <summary>
    /// Checks a variant against the horizontal key sheet: the letter printed before the correct
    /// option of each question, in printed order, must be that variant's key column. Returns the
    /// printed question numbers and whether any option left its slot.
    /// </summary>
    private (List<int> Order, bool Moved) AssertKeysMatch(LegacyTestGenerator.GeneratedFile file)
    {
        // Group 1 is the printed letter, group 2 the original letter and group 3 the question
        // number; when groups 1 and 2 differ, the option moved.
        var options = Regex.Matches(Text(file.TestPath), @"([A-H])\.\s+Phương án ([A-H])(\d+)");
        // Distinct question numbers, in order of first appearance, give the printed question
        // order.
        var order = options.Select(m => int.Parse(m.Groups[3].Value)).Distinct().ToList();
        // For each question, this takes the printed letter of the option whose original letter is
        // KeyOf(q). For example, question 1's key D printed as "B. Phương án D1" contributes B.
        // Single fails if that option is missing or printed twice.
        string printed = string.Concat(order.Select(q => options.Single(m => m.Groups[3].Value == q.ToString() && m.Groups[2].Value[0] == KeyOf(q)).Groups[1].Value));
        var sheet = Sheet(Path.Combine(Out, "DapAn", "DapAn_DeTron_Ngang.xlsx"));
        // The header row holds the variant codes, and each later row is one question, so this
        // column read downwards is the variant's key.
        int col = sheet[0].IndexOf(file.Code);
        Assert.Equal(printed, string.Concat(sheet.Skip(1).Select(r => r[col])));
        return (order, options.Any(m => m.Groups[1].Value != m.Groups[2].Value));
    }

    [Fact]
    public async Task Generate_WritesShuffledVariantsKeysAndListsOfTheRun()
    {
        var (bank, structure, _) = MakeBank();

        // This is the async entry point; the other tests call the synchronous Generate with the
        // same arguments.
        var result = await LegacyTestGenerator.GenerateAsync(bank, structure, Bank, Out);

        Assert.True(result.Success, result.Error);
        Assert.Equal(["001", "002"], result.Files.Select(f => f.Code));
        bool moved = false;
        foreach (var file in result.Files)
        {
            // Names follow <original>.<variant>_<code>.docx, giving 1.1_001.docx and 1.2_002.docx.
            // Here the code's last digit equals the variant index.
            Assert.Equal($"1.{file.Code[^1]}_{file.Code}.docx", Path.GetFileName(file.TestPath));
            string text = Text(file.TestPath);
            Assert.Contains($"Mã đề: {file.Code}", text);
            Assert.Contains("Thời gian: 15 phút", text);
            // No placeholder may survive filling.
            Assert.DoesNotContain("{", text);
            var (order, m) = AssertKeysMatch(file);
            // Each variant prints exactly the four selected questions.
            Assert.Equal(4, order.Count);
            moved |= m;
        }
        // At least one option in some variant must have left its original slot; otherwise the
        // shuffle changed nothing.
        Assert.True(moved);
        // Besides the variants, the run must write these companion files for the original, its
        // key, its solution and its question matrix.
        foreach (string f in new[] { "DeGoc_1.docx", "DeGoc_Trong_Bang1.docx", "DapAn/DADeGoc_1.docx", "DapAn/LoiGiai-1.docx", "CauHoiDaChon/MaTranDe.docx" })
            Assert.True(File.Exists(Path.Combine(Out, f)), f);
        Assert.Contains("Đáp án", Text(Path.Combine(Out, "DapAn", "DADeGoc_1.docx")));
        // The original's key sheet and the question list name the four questions the variants hold.
        string list = File.ReadAllText(Path.Combine(Out, "CauHoiDaChon", "DS_CauHoi.txt"));
        var picked = Regex.Matches(list, @"CH\.(\d{4})").Select(m => int.Parse(m.Groups[1].Value)).ToList();
        // Order is ignored here: only the set of questions in DS_CauHoi.txt must match what
        // variant 001 printed.
        Assert.Equal(picked.Order(), AssertKeysMatch(result.Files[0]).Order.Order());
        // The third column of DapAn_1.xlsx lists the original's keys in DS_CauHoi.txt order, so
        // CH.0001 must read D.
        Assert.Equal(picked.Select(q => KeyOf(q).ToString()), Sheet(Path.Combine(Out, "DapAn", "DapAn_1.xlsx")).Skip(1).Select(r => r[2]));
        // The vertical sheet has a header plus one row for each of the two variants' four
        // questions: 1 + 2·4 = 9.
        Assert.Equal(9, Sheet(Path.Combine(Out, "DapAn", "DapAn_DeTron_Doc.xlsx")).Count);
        Assert.Equal(13, Sheet(Path.Combine(Out, "DapAn", "TronDe_1.xlsx")).Count);   // two variants and the original, 4 rows each
    }

    // Answer styles 2 and 3 read lower-case option letters while the part's keys are upper-case;
    // an upper-case level in column 5 is found by the lower-cased Phan level.
    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(3)]
    public void Generate_KeysFollowTheShuffle_InEveryAnswerStyle(int kieuDapAn)
    {
        // The same "NB" goes into the part's level column and into Phan as "P1^NB^4".
        var (bank, structure, _) = MakeBank(level: "NB");
        structure.KieuDapAn = kieuDapAn;

        var result = LegacyTestGenerator.Generate(bank, structure, Bank, Out);

        Assert.True(result.Success, result.Error);
        foreach (var file in result.Files)
            AssertKeysMatch(file);
    }

    // True/false statements under a lower-case answer style: each variant's key is the statements' truth in printed order.
    [Fact]
    public void Generate_TrueFalseKeysFollowTheShuffle_WithLowercaseBullets()
    {
        var (bank, structure, _) = MakeBank();
        structure.KieuDapAn = 2;
        // truth[i] belongs to letter i, so every question reads true, false, false, true, which
        // matches its key "ĐSSĐ". The type column holds "ĐS".
        string[] truth = ["đúng", "sai", "sai", "đúng"];
        var rows = new List<W.TableRow> { Row("STT", "Mã", "Nội dung", "Đáp án", "Loại", "Mức độ") };
        for (int q = 1; q <= 4; q++)
            rows.Add(Row(Cell(P($"{q}")), Cell(P($"CH.{q:0000}")), Cell([P($"Xét các mệnh đề {q}:"), .. "abcd".Select((l, i) => P($"{l}. Mệnh đề {truth[i]} {l}{q}"))]),
                Cell(P("ĐSSĐ")), Cell(P("ĐS")), Cell(P("1"))));
        // This overwrites the multiple-choice P1.docx from MakeBank while keeping its templates
        // and bank records.
        SaveDocx(Path.Combine(Bank, "P1.docx"), new W.Table(rows));

        var result = LegacyTestGenerator.Generate(bank, structure, Bank, Out);

        Assert.True(result.Success, result.Error);
        var sheet = Sheet(Path.Combine(Out, "DapAn", "DapAn_DeTron_Ngang.xlsx"));
        foreach (var file in result.Files)
        {
            // Printed statements carry a bullet such as "b)" instead of "b.". Their text keeps the
            // truth word and the original letter, so each question's printed truths can be read
            // back.
            var statements = Regex.Matches(Text(file.TestPath), @"[a-d]\) Mệnh đề (đúng|sai) [a-d](\d)");
            // Grouping by question number gives one string per question, in printed order; a
            // question printed with its statements reversed, for example, reads "ĐSSĐ" reversed to
            // "ĐSSĐ" only by coincidence of its symmetric key.
            var printed = statements.GroupBy(m => m.Groups[2].Value).Select(g => string.Concat(g.Select(m => m.Groups[1].Value == "đúng" ? "Đ" : "S")));
            // The variant's key column, read row by row, must equal those strings.
            Assert.Equal(printed, sheet.Skip(1).Select(r => r[sheet[0].IndexOf(file.Code)]));
        }
    }

    // With restart numbering the original's key sheet numbers its questions from 1, as printed.
    [Fact]
    public void Generate_RestartIndex_NumbersTheKeySheetFromOne()
    {
        var (bank, structure, _) = MakeBank();
        structure.RestartIndex = true;

        var result = LegacyTestGenerator.Generate(bank, structure, Bank, Out);

        Assert.True(result.Success, result.Error);
        // The second column holds each question's number.
        Assert.Equal(["1", "2", "3", "4"], Sheet(Path.Combine(Out, "DapAn", "DapAn_1.xlsx")).Skip(1).Select(r => r[1]));
    }

    [Theory]
    [InlineData("count", "Số lượng câu hỏi ở phần:Phần 1, mục p1 - 1 còn thiếu 1 câu hỏi")]
    [InlineData("details", "Cấu trúc không có phần nào.")]
    [InlineData("TEST_TEMPLATE_S1.docx", "Thiếu mẫu đề thi")]
    [InlineData("KEY_TEMPLATE_S1.docx", "Thiếu mẫu đáp án")]
    public void Generate_Stops_WithTheReason(string fault, string error)
    {
        var (bank, structure, detail) = MakeBank();
        // Asking for 7 level-1 questions from P1, which holds 6, leaves exactly the one missing
        // question named in the expected message.
        if (fault == "count") detail.Phan = "P1^1^7";
        else if (fault == "details") bank.Details.Clear();
        else File.Delete(Path.Combine(Bank, fault));

        var result = LegacyTestGenerator.Generate(bank, structure, Bank, Out);

        Assert.False(result.Success);
        // StartsWith lets the message carry further detail after the reason.
        Assert.StartsWith(error, result.Error);
        Assert.Empty(result.Files);
        // A failed run must leave no document in Out, whether or not the folder was created.
        Assert.False(Directory.Exists(Out) && Directory.EnumerateFiles(Out, "*.docx", SearchOption.AllDirectories).Any());
    }

    // Two originals numbered from StartMaDe 3, two variants each, three-digit codes.
    [Theory]
    [InlineData(0, null, "3.1_003 3.2_004 4.1_005 4.2_006")]
    [InlineData(1, null, "3.1_[1-9]03 3.2_[1-9]04 4.1_[1-9]05 4.2_[1-9]06")]
    [InlineData(2, null, "3.1_703 3.2_704 4.1_705 4.2_706")]
    [InlineData(3, null, "3.1_303 3.2_304 4.1_405 4.2_406")]
    [InlineData(0, "101, ,202,A1,B2", "3.1_101 3.2_202 4.1_A1 4.2_B2")]
    public void Generate_NumbersVariantCodes(int mode, string? codes, string names)
    {
        var (bank, structure, _) = MakeBank();
        (structure.SoDe, structure.StartMaDe, structure.CodePrefixMode, structure.CodePrefixDigit) = (2, 3, mode, 7);
        // Explicit codes are used in order, and the blank entry is skipped, so "101, ,202,A1,B2"
        // yields 101, 202, A1 and B2.
        if (codes is not null) structure.Codes = [.. codes.Split(',')];

        var result = LegacyTestGenerator.Generate(bank, structure, Bank, Out);

        Assert.True(result.Success, result.Error);
        // SoDe 2 from StartMaDe 3 gives originals 3 and 4, each with two variants numbered on from
        // 3 (003 to 006). CodePrefixMode sets the code's first digit: 0 gives a zero, 1 gives some
        // digit from 1 to 9, 2 gives CodePrefixDigit 7, and 3 gives the original's number.
        Assert.Matches("^" + names + "$", string.Join(" ", result.Files.Select(f => Path.GetFileNameWithoutExtension(f.TestPath))));
        // [4..] drops the "3.1_" prefix, leaving the code that must follow "Mã đề: " in the
        // printed test.
        Assert.All(result.Files, f => Assert.Contains($"Mã đề: {Path.GetFileNameWithoutExtension(f.TestPath)[4..]}", Text(f.TestPath)));
    }

    [Fact]
    public void Generate_EssayPart_DeliversTheOriginalAndItsFilledKey()
    {
        var (bank, structure, detail) = MakeBank();
        // LoaiCH 0 makes the part essay; Diem "4" gives each selected question 4 points.
        bank.Parts[0].LoaiCH = 0;
        (detail.Phan, detail.Diem) = ("P1^1^2", "4");
        var rows = new List<W.TableRow> { Row("STT", "Mã", "Nội dung", "Đáp án", "Loại", "Mức độ") };
        // Three essay questions, each with a "Lời giải:" line and a nested table of items and
        // their scores; Phan asks for two of them.
        for (int q = 1; q <= 3; q++)
            rows.Add(Row(Cell(P($"{q}")), Cell(P($"CH.{q:0000}")),
                Cell(P($"Trình bày vấn đề {q}."), P("Lời giải:"), new W.Table(Row("1", $"Ý một của câu {q}", "1,0"), Row("2", $"Ý hai của câu {q}", "1,0")), P("")),
                Cell(P("")), Cell(P("TL")), Cell(P("1"))));
        SaveDocx(Path.Combine(Bank, "P1.docx"), new W.Table(rows));

        var result = LegacyTestGenerator.Generate(bank, structure, Bank, Out);

        Assert.True(result.Success, result.Error);
        // An essay-only run yields a single file: the original, with no shuffled variants.
        var file = Assert.Single(result.Files);
        Assert.Equal(Path.Combine(Out, "DeGoc_1.docx"), file.TestPath);
        Assert.Equal(Path.Combine(Out, "DapAn", "DADeGoc_1.docx"), file.AnswerKeyPath);
        // Each of the two printed questions is headed by its score, "(4 điểm)".
        Assert.Equal(2, Regex.Matches(Text(file.TestPath), @"\(4 điểm\)\nTrình bày vấn đề \d\.").Count);
        // The key holds each item with its score scaled to the question's 4 points (1,0 + 1,0 → 2 + 2).
        string key = Text(file.AnswerKeyPath!);
        Assert.StartsWith("ĐÁP ÁN – Mã đề: 1", key);
        Assert.Equal(4, Regex.Matches(key, @"Ý (một|hai) của câu \d\n2(\n|$)").Count);
        // DapAn holds only the filled key, with no xlsx key sheets.
        Assert.Single(Directory.GetFiles(Path.Combine(Out, "DapAn")));
        // DS_CauHoi.txt holds the original number directly followed by the two chosen codes,
        // separated by a comma.
        Assert.Matches(@"^1CH\.000\d,CH\.000\d$", File.ReadAllText(Path.Combine(Out, "CauHoiDaChon", "DS_CauHoi.txt")));
    }

    // With the structure's Tron off each part prints its header, and parts of one NhomTron swap
    // as blocks; the header and the keys go with the part.
    [Fact]
    public void Generate_PartHeadersAndKeysFollowTheirPartsWhenPartsSwap()
    {
        var (bank, structure, detail) = MakeBank();
        // A second part with questions 7 to 9 keeps each part's questions recognisable in the
        // output.
        WriteMcPart("P2.docx", 7, 9);
        bank.Parts.Add(new TestPart { Ma = "P2", Ten = "Phần 2", TenTep = "P2.docx", LoaiCH = 1, SoCau = 3 });
        (detail.NoiDung, detail.NhomTron) = ("PHẦN MỘT", "X");
        bank.Details.Add(new StructureDetail { Ma = "S1", Ten = "Phần 2", Phan = "P2^1^2", Tron = true, NoiDung = "PHẦN HAI", NhomTron = "X" });
        // Fourteen variants make it very likely that both part orders appear, which the final two
        // checks require.
        structure.SoDeHoanVi = 14;

        var result = LegacyTestGenerator.Generate(bank, structure, Bank, Out);

        Assert.True(result.Success, result.Error);
        var firsts = new List<int>();
        foreach (var file in result.Files)
        {
            var order = AssertKeysMatch(file).Order;
            Assert.Equal(6, order.Count);
            string text = Text(file.TestPath);
            // Each header must be followed directly by a question from its own part, with the
            // printed number before the stem.
            Assert.Matches(@"PHẦN MỘT\n\d+Câu hỏi số [1-6]\?", text);
            Assert.Matches(@"PHẦN HAI\n\d+Câu hỏi số [7-9]\?", text);
            firsts.Add(order[0]);
        }
        // At least one variant opens with part 2 and at least one with part 1.
        Assert.Contains(firsts, q => q >= 7);
        Assert.Contains(firsts, q => q <= 6);
    }

    [Fact]
    public void Generate_MergeToOneDoc_JoinsTheVariantsIntoDeThi()
    {
        var (bank, structure, _) = MakeBank();
        structure.MergeToOneDoc = true;

        var result = LegacyTestGenerator.Generate(bank, structure, Bank, Out);

        Assert.True(result.Success, result.Error);
        // Variants appear in DeThi.docx in code order, each ending with its closing line.
        Assert.Matches(@"Mã đề: 001(.|\n)*--- HẾT ---(.|\n)*Mã đề: 002", Text(Path.Combine(Out, "DeThi.docx")));
        // Once merged, the variants are not kept as separate files.
        Assert.All(result.Files, f => Assert.False(File.Exists(f.TestPath)));
    }
}
