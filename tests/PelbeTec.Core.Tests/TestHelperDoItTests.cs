/*
 * Runs TestHelper.DoIt end to end on a test that it first builds and then converts. A raw
 * six-question test, with the correct option marker underlined, goes through QuestionConverter
 * into question-table form. DoIt then mixes it into two coded variants, using tiny templates
 * written with DocumentBuilder. The tests read the variant .docx files and the answer-key
 * workbooks back. They check that each variant's shuffled option order agrees with the key sheet,
 * and that part-based numbering restarts. Every file is written under a per-instance temporary
 * folder, which Dispose deletes with all its contents.
 */
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using PelbeTec.Core.DocumentEngine;
using PelbeTec.Core.DocumentEngine.Legacy;
using PelbeTec.Words;
using Xunit;
using Sheet = DocumentFormat.OpenXml.Spreadsheet;

namespace PelbeTec.Core.Tests;

public sealed class TestHelperDoItTests : IDisposable
{
    /// <summary>
    /// A GUID in "N" form makes the folder name unique, so concurrent test instances never share
    /// output.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "doit-" + Guid.NewGuid().ToString("N"));

    public TestHelperDoItTests() => Directory.CreateDirectory(_dir);

    /// <summary>
    /// The delete is recursive because DoIt writes subfolders such as out and out/DapAn.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    // The correct option of questions 1..6; option X of question n reads "Ý Xn".
    private static readonly string[] Correct = ["B", "D", "A", "C", "B", "A"];

    /// <summary>
    /// Returns the full path so callers can hand it straight to the converter, DoIt or a Document
    /// constructor.
    /// </summary>
    private string Save(Document doc, string name)
    {
        string path = Path.Combine(_dir, name);
        doc.Save(path);
        return path;
    }

    /// <summary>
    /// Each argument becomes its own paragraph through Writeln, which is how the templates put each
    /// placeholder line apart.
    /// </summary>
    private string MakeDoc(string name, params string[] paragraphs)
    {
        var doc = new Document();
        var b = new DocumentBuilder(doc);
        foreach (var p in paragraphs) b.Writeln(p);
        return Save(doc, name);
    }

    // A raw "Câu n: …" test whose correct option marker is underlined, converted to the question table;
    // a heading line before question 4 makes it a second part.
    private string MakeConvertedSource(bool twoParts = false)
    {
        var doc = new Document();
        var b = new DocumentBuilder(doc);
        // Question q offers A to D, and Correct[q - 1] decides which of them is underlined, e.g. q
        // = 3 underlines "A".
        for (int q = 1; q <= Correct.Length; q++)
        {
            if (twoParts && q == 4) b.Writeln("PHẦN II. Trắc nghiệm tiếp");
            b.Writeln($"Câu {q}: Câu hỏi số {q}?");
            foreach (var letter in "ABCD")
            {
                // Only the letter and its dot carry the underline; it is switched off before the
                // option text, so the marker alone signals the answer.
                b.Font.Underline = letter.ToString() == Correct[q - 1] ? Underline.Single : Underline.None;
                b.Write(letter + ".");
                b.Font.Underline = Underline.None;
                b.Writeln($" Ý {letter}{q}");
            }
        }
        string converted = Path.Combine(_dir, "converted.docx");
        // A failed conversion fails the test with the converter's own Error text. An AnswerCount
        // of 6 confirms that one underlined marker per question was recognised.
        var result = QuestionConverter.Convert(Save(doc, "raw.docx"), converted);
        Assert.True(result.Success, result.Error);
        Assert.Equal(6, result.AnswerCount);
        return converted;
    }

    [Fact]
    public void DoIt_OnConvertedSource_WritesFilledTestsAndKeysMatchingTheShuffle()
    {
        string src = MakeConvertedSource();
        // Each template line puts two placeholder spellings around a "|". The assertions expect
        // "Sở GD|Sở GD", so both spellings are filled with the same value.
        string tpl = MakeDoc("test_tpl.docx", "{PARENT_ORG}|{BO_QUAN_LY}", "{ORGANIZATION}|{DON_VI}", "{TITLE}|{KY_THI}",
            "{SUBJECT}|{MON_THI} - {DURATION} phút - Mã đề: {MADE}", "{NOIDUNG}", "--- HẾT ---");
        string keyTpl = MakeDoc("key_tpl.docx", "ĐÁP ÁN {SUBJECT} - Mã đề: {MADE}", "{NOIDUNG}", "");
        string outDir = Path.Combine(_dir, "out");
        var helper = new TestHelper();
        var reports = new List<string>();
        // statusText is read inside each onReport event, so reports records the status sequence in
        // order; its last entry must be the success message.
        helper.onReport += (_, _) => reports.Add(helper.statusText);

        // The four strings and 45 are what the assertions expect to see in place of the
        // organisation, title, subject and duration placeholders. The two codes give two variants.
        helper.DoIt(new Document(src), true, outDir, tpl, keyTpl, "Sở GD", "Trường A", "Giữa kỳ", "Toán", 45,
            false, false, "Câu", ".", 0, 0, 0, 0, 2, "vi", ["101", "102"]);

        Assert.True(helper.isSuccessed, string.Join("\n", reports));
        Assert.Contains("Đề 1: Chọn câu của phần 1....", reports);   // the status names test and part
        Assert.Equal("Tạo đề thi thành công!", reports[^1]);
        Assert.True(File.Exists(Path.Combine(outDir, "DeGoc_1.docx")));
        Assert.True(File.Exists(Path.Combine(outDir, "DapAn", "DADeGoc_1.docx")));

        // Vertical key sheet: code, question, answer, score.
        using var xlsx = SpreadsheetDocument.Open(Path.Combine(outDir, "DapAn", "DapAn_DeTron_Doc.xlsx"), false);
        // Skip(1) drops the header row, and each data row becomes (code, question number) → answer
        // letter. Two codes times six questions give 12 entries, and ToDictionary would throw on a
        // repeated pair.
        var keys = xlsx.WorkbookPart!.WorksheetParts.Single().Worksheet.Descendants<Sheet.Row>().Skip(1)
            .Select(r => r.Elements<Sheet.Cell>().Select(c => c.InnerText).ToArray())
            .ToDictionary(c => (c[0], int.Parse(c[1])), c => c[2]);
        Assert.Equal(12, keys.Count);

        foreach (string code in new[] { "101", "102" })
        {
            // code[2] is the last digit, so "101" opens "1.1_101.docx" and "102" opens
            // "1.2_102.docx".
            string text = new Document(Path.Combine(outDir, $"1.{code[2]}_{code}.docx")).GetText();
            // A leftover "{" would mean some placeholder was never filled.
            Assert.DoesNotContain("{", text);
            Assert.Contains("Sở GD|Sở GD", text);
            Assert.Contains("Trường A|Trường A", text);
            Assert.Contains("Giữa kỳ|Giữa kỳ", text);
            Assert.Contains($"Toán|Toán - 45 phút - Mã đề: {code}", text);
            // Each shown question: its source number, then the options in their new order.
            var shown = Regex.Matches(text, @"Câu (\d)\.Câu hỏi số (\d)\?\s*A\.\s+Ý (\w)\d\s+B\.\s+Ý (\w)\d\s+C\.\s+Ý (\w)\d\s+D\.\s+Ý (\w)\d");
            // Six matches with six distinct source numbers mean every source question appears
            // exactly once per variant.
            Assert.Equal(6, shown.Count);
            Assert.Equal(6, shown.Select(m => m.Groups[2].Value).Distinct().Count());
            foreach (Match m in shown)
            {
                // Trace: if a shown question is source 1 (correct "B") and its options read D, B,
                // A, C, then "B" landed at index 1. The key must then say "B" under that code and
                // that shown number.
                string correct = Correct[int.Parse(m.Groups[2].Value) - 1];
                int landed = Enumerable.Range(0, 4).Single(i => m.Groups[3 + i].Value == correct);
                Assert.Equal(((char)('A' + landed)).ToString(), keys[(code, int.Parse(m.Groups[1].Value))]);
            }
        }
    }

    [Fact]
    public void DoIt_ResetNumberingPerPart_EveryVariantAndThePerCodeKeyStartAt1()
    {
        // The heading before question 4 splits the six questions into two parts of three.
        string src = MakeConvertedSource(twoParts: true);
        string tpl = MakeDoc("test_tpl.docx", "Mã đề: {MADE}", "{NOIDUNG}", "--- HẾT ---");
        string keyTpl = MakeDoc("key_tpl.docx", "Mã đề: {MADE}", "{NOIDUNG}", "");
        string outDir = Path.Combine(_dir, "out");
        var helper = new TestHelper();

        // Apart from the empty header values, this call differs from the first test only in its
        // second boolean, now true, which the test name ties to restarting the numbering per part.
        helper.DoIt(new Document(src), true, outDir, tpl, keyTpl, "", "", "", "", 45,
            false, true, "Câu", ".", 0, 0, 0, 0, 2, "vi", ["101", "102"]);

        Assert.True(helper.isSuccessed);
        foreach (string code in new[] { "101", "102" })
        {
            string text = new Document(Path.Combine(outDir, $"1.{code[2]}_{code}.docx")).GetText();
            // "123123" means numbering restarts at 1 in the second part. The pattern accepts a
            // sign and several digits, so a wrong number still shows up in the string instead of
            // failing to match.
            Assert.Equal("123123", string.Concat(Regex.Matches(text, @"Câu (-?\d+)\.Câu hỏi").Select(m => m.Groups[1].Value)));
        }
        // This workbook has six data rows, and the second cell of each carries the question
        // number. Those numbers run 1 to 6 across both parts, unlike the restarted numbers in the
        // test text.
        using var xlsx = SpreadsheetDocument.Open(Path.Combine(outDir, "DapAn", "DapAn_1.xlsx"), false);
        var numbers = xlsx.WorkbookPart!.WorksheetParts.Single().Worksheet.Descendants<Sheet.Row>().Skip(1)
            .Select(r => r.Elements<Sheet.Cell>().ElementAt(1).InnerText);
        Assert.Equal(["1", "2", "3", "4", "5", "6"], numbers);
    }
}
