/*
 * Checks the document engine's conversion and counting. Docx builds raw Word files from compact
 * run descriptions with marks for underline, bold, red and highlight. QuestionConverter turns them
 * into a question table, and TableRows reads that table back as cell texts. The tests cover
 * several ways of marking the correct answer, question headings, true/false and essay parts, the
 * tag format, and missing files. QuestionCounter then counts a converted table by skill. The last
 * test maps a migrated bank, taken from CoreServicesTests.MigratedBank, into the DataSet tables
 * the engine reads.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using PelbeTec.Core.DocumentEngine;
using PelbeTec.Core.DocumentEngine.Legacy;
using PelbeTec.Core.Persistence;
using Xunit;

namespace PelbeTec.Core.Tests;

/// <summary>A teacher's raw test into the question table (QuestionConverter), and counting it (QuestionCounter).</summary>
public sealed class ConverterTests : IDisposable
{
    /// <summary>
    /// A unique folder per test instance, named from a new GUID.
    /// </summary>
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "conv-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    // A run: its text ("\t" becomes a tab) and marks: u underline, b bold, r red, h yellow highlight.
    private static (string Text, string Marks) R(string text, string marks = "") => (text, marks);

    /// <summary>
    /// Each run's text is split at '\t' into Text pieces with a TabChar before every piece after
    /// the first. For example, "6\t" gives Text "6", TabChar, Text "". Marks become run properties,
    /// and the null placeholders are dropped by OfType.
    /// </summary>
    private string Docx(string name, IEnumerable<(string Text, string Marks)[]> paragraphs)
    {
        string path = Path.Combine(_dir, name + ".docx");
        using var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        var body = new Body();
        foreach (var runs in paragraphs)
            body.Append(new Paragraph(runs.Select(r => new Run(r.Text.Split('\t')
                .SelectMany((t, i) => new OpenXmlElement?[] { i > 0 ? new TabChar() : null, new Text(t) { Space = SpaceProcessingModeValues.Preserve } })
                .Prepend(new RunProperties(new OpenXmlElement?[] {
                    r.Marks.Contains('b') ? new Bold() : null,
                    r.Marks.Contains('r') ? new Color { Val = "FF0000" } : null,
                    r.Marks.Contains('h') ? new Highlight { Val = HighlightColorValues.Yellow } : null,
                    r.Marks.Contains('u') ? new Underline { Val = UnderlineValues.Single } : null }.OfType<OpenXmlElement>()))
                .OfType<OpenXmlElement>()))));
        // Writes the body as the main document of a new file and returns its path.
        doc.AddMainDocumentPart().Document = new Document(body);
        return path;
    }

    // Questions "<title> n<sep>" with options a., b.… (a = 'A' or 'a'); the correct one is marked a
    // different way in each: underlined option (B), highlight (C), red "C." (C), bold line (D), one
    // underlined letter (A), options on one tab-separated line with its letter underlined (B).
    private static IEnumerable<(string, string)[]> Questions(string title = "Câu", string sep = ":", char a = 'A', bool marked = true, int count = 6)
    {
        // Gives the option label for index i counted from a. For example, a = 'a' and i = 2 give
        // "c.".
        string o(int i) => (char)(a + i) + ".";
        // With marked false every mark is dropped, so no option stands out as correct.
        string m(string marks) => marked ? marks : "";
        (string, string)[][][] options =
        [
            [[R(o(0) + " Huế")], [R(o(1) + " Hà Nội", m("u"))], [R(o(2) + " Đà Nẵng")], [R(o(3) + " Sài Gòn")]],
            [[R(o(0) + " 3")], [R(o(1) + " 5")], [R(o(2) + " 4", m("h"))], [R(o(3) + " 6")]],
            [[R(o(0) + " Đỏ")], [R(o(1) + " Tím")], [R(o(2), m("r")), R(" Xanh")], [R(o(3) + " Vàng")]],
            [[R(o(0) + " 4")], [R(o(1) + " 6")], [R(o(2) + " 8")], [R(o(3) + " 2", m("b"))]],
            [[R(a.ToString(), m("u")), R(". 100")], [R(o(1) + " 50")], [R(o(2) + " 0")], [R(o(3) + " 10")]],
            [[R(o(0) + " 6\t"), R(((char)(a + 1)).ToString(), m("u")), R(". 9\t" + o(2) + " 12\t" + o(3) + " 3")]],
        ];
        // Yields the heading line, then that question's option paragraphs. count cannot exceed
        // six, the number of option sets.
        for (int i = 0; i < count; i++)
        {
            // The heading joins title, number and separator. For example, "#" with ":" gives "# 1:
            // Nội dung câu 1?".
            yield return [R($"{title} {i + 1}{sep} Nội dung câu {i + 1}?")];
            foreach (var p in options[i]) yield return p;
        }
    }

    // The rows of the output's first table, each as its cells' texts (paragraphs joined by "|").
    private static List<string[]> TableRows(string path)
    {
        // Opens the output read-only.
        using var doc = WordprocessingDocument.Open(path, false);
        // Only the first table in the body is read. Its header row comes back as element 0.
        return doc.MainDocumentPart!.Document.Body!.Descendants<Table>().First().Elements<TableRow>()
            .Select(r => r.Elements<TableCell>().Select(c => string.Join("|", c.Elements<Paragraph>().Select(p => p.InnerText))).ToArray())
            .ToList();
    }

    [Fact]
    public void Convert_SixMarkedQuestions_GivesTheQuestionTableThatTheCounterCounts()
    {
        string output = Path.Combine(_dir, "out.docx");

        // "CH" is the code prefix and 0 the requested answer style.
        var result = QuestionConverter.Convert(Docx("raw", Questions()), output, "CH", 0);

        Assert.True(result.Success, result.Error);
        // All six questions get keys and are multiple choice, and style 0 is the one that worked.
        Assert.Equal((6, 6, 6, 0), (result.QuestionCount, result.AnswerCount, result.MultipleChoiceQuestionCount, result.DetectedAnswerStyle));
        Assert.Empty(result.Warnings);
        var rows = TableRows(output);
        Assert.Equal(["STT", "Mã", "Nội dung", "Đáp án", "Loại", "Mức độ"], rows[0]);
        Assert.Equal(7, rows.Count);
        // Codes are the prefix, a dot and a four-digit serial number.
        Assert.Equal(["CH.0001", "CH.0002", "CH.0003", "CH.0004", "CH.0005", "CH.0006"], rows.Skip(1).Select(r => r[1]));
        // The keys found for questions 1 to 6 are B, C, C, D, A, B, one per mark type in
        // Questions.
        Assert.Equal("BCCDAB", string.Concat(rows.Skip(1).Select(r => r[3])));
        Assert.Equal("Nội dung câu 6?|A.  6|B.  9|C.  12|D.  3", rows[6][2]);   // the tab line is split into options

        // Mode 0 counts every row of the converted table.
        var count = QuestionCounter.Count(output, 0);
        Assert.True(count.Success);
        Assert.Equal(result.QuestionCount, count.Total);
        // All six rows carry level "1" in the last column.
        Assert.Equal(new Dictionary<string, int> { ["1"] = 6 }, count.BySkill);
    }

    [Theory]
    // "a." options: style 0 finds nothing, the retries settle on 2 and say so; keys stay upper-case.
    [InlineData("Câu", ":", 'a', true, 4, 0, 2, "BCCD", "a.")]
    // Asked for "a.": all six, the tab-separated line split into its options.
    [InlineData("Câu", ":", 'a', true, 6, 2, 2, "BCCDAB", null)]
    // No marks: the questions are still written, with no keys and the warning.
    [InlineData("Câu", ":", 'A', false, 6, 0, 0, "", "đáp án")]
    [InlineData("Question", ".", 'A', true, 6, 0, 0, "BCCDAB", null)]
    public void Convert_DetectsStyleTitleAndMissingKeys(string title, string sep, char a, bool marked, int count, int requested, int style, string keys, string? warning)
    {
        // The output path is reused by each theory case, within its own folder.
        string output = Path.Combine(_dir, "out.docx");

        // requested is the answer style asked for; style is the one the converter is expected to
        // report.
        var result = QuestionConverter.Convert(Docx("raw", Questions(title, sep, a, marked, count)), output, "CH", requested);

        Assert.True(result.Success, result.Error);
        // The number of keys found equals the length of the expected key string.
        Assert.Equal((count, keys.Length, style), (result.QuestionCount, result.AnswerCount, result.DetectedAnswerStyle));
        Assert.Equal(keys, string.Concat(TableRows(output).Skip(1).Select(r => r[3])));
        // Every question cell holds options written "A." to "D." with two spaces, even when the
        // input used lower-case letters.
        Assert.True(TableRows(output).Skip(1).All(r => r[2].Contains("|A.  ") && r[2].Contains("|D.  ")));
        if (warning is null) Assert.Empty(result.Warnings);
        else Assert.Contains(warning, Assert.Single(result.Warnings));
    }

    [Theory]
    [InlineData("<g2> PHẦN II. Đúng sai", "<g4> PHẦN III. Tự luận")]
    [InlineData("PHẦN II. ĐÚNG SAI", "PHẦN III. TỰ LUẬN")]   // plain headings, typed by their words
    public void Convert_TrueFalseAndEssayParts_GivePartRowsTypesAndTrueFalseKey(string trueFalse, string essay)
    {
        // A true/false question whose items a) and c) are underlined, and an essay question, each
        // under its part heading.
        string raw = Docx("raw", [
            [R(trueFalse)],
            [R("Câu 1: Xét tính đúng sai:")],
            [R("a) 2 là số chẵn", "u")], [R("b) 3 là số chẵn")], [R("c) 5 là số lẻ", "u")], [R("d) 1 là số nguyên tố")],
            [R(essay)],
            [R("Câu 2: Chứng minh 2 + 2 = 4.")]]);
        string output = Path.Combine(_dir, "out.docx");

        // Called with only the two paths, so the default prefix and style apply.
        var result = QuestionConverter.Convert(raw, output);

        Assert.True(result.Success, result.Error);
        // The two heading rows add to the two questions, and neither question is multiple choice.
        Assert.Equal((4, 0), (result.QuestionCount, result.MultipleChoiceQuestionCount));   // the part rows count as rows
        Assert.Empty(result.Warnings);
        var rows = TableRows(output);
        // Both headings get type "GR", the true/false question gets key "ĐSĐS" and type "ĐS", and
        // the essay gets "TL".
        Assert.Equal(("GR", "ĐSĐS", "ĐS", "GR", "TL"), (rows[1][4], rows[2][3], rows[2][4], rows[3][4], rows[4][4]));
    }

    [Fact]
    public void Convert_TagFormat_GivesQuestionRowsWithKeys()
    {
        // <1> and <2> start questions and <$> marks an option, with the underlined one as the key.
        // On the true/false items, <Đ> and <T> give Đ while <S> and <F> give S.
        string raw = Docx("raw", [
            [R("<1> Thủ đô của Việt Nam là?")],
            [R("<$> Huế")], [R("<$> Hà Nội", "u")], [R("<$> Đà Nẵng")], [R("<$> Sài Gòn")],
            [R("<2> Xét tính đúng sai:")],
            [R("<Đ> 2 là số chẵn")], [R("<S> 3 là số chẵn")], [R("<T> 5 là số lẻ")], [R("<F> 1 là số nguyên tố")]]);
        string output = Path.Combine(_dir, "out.docx");

        var result = QuestionConverter.Convert(raw, output);

        Assert.True(result.Success, result.Error);
        var rows = TableRows(output);
        // One header row plus the two questions.
        Assert.Equal(3, rows.Count);
        // The multiple-choice row's type cell is empty.
        Assert.Equal(("B", "", "ĐSĐS", "ĐS"), (rows[1][3], rows[1][4], rows[2][3], rows[2][4]));
        Assert.Equal("Thủ đô của Việt Nam là?|A.  Huế|B.  Hà Nội|C.  Đà Nẵng|D.  Sài Gòn", rows[1][2]);
    }

    [Fact]
    public void Convert_HashFormat_LongStemParagraphStaysInItsQuestion()
    {
        // The same six "#" questions twice. The long paragraph goes at index 1, right after the
        // first question's heading.
        var paragraphs = Questions("#").Concat(Questions("#")).ToList();   // twelve "# n: …" questions
        paragraphs.Insert(1, [R(string.Concat(Enumerable.Repeat("Đoạn dẫn dài của câu hỏi. ", 15)))]);
        string output = Path.Combine(_dir, "out.docx");

        var result = QuestionConverter.Convert(Docx("raw", paragraphs), output);

        Assert.True(result.Success, result.Error);
        // The long paragraph does not start a question of its own: there are still twelve
        // questions, each with a key.
        Assert.Equal((12, 12), (result.QuestionCount, result.AnswerCount));
        // The long paragraph ends up in question 1's content cell as a separate paragraph, which
        // is why "|" comes before it.
        Assert.Contains("|Đoạn dẫn dài", TableRows(output)[1][2]);
    }

    [Fact]
    public void Convert_MissingInput_FailsWithMessage()
    {
        // This path is never created.
        string missing = Path.Combine(_dir, "none.docx");

        var result = QuestionConverter.Convert(missing, Path.Combine(_dir, "out.docx"));

        Assert.False(result.Success);
        Assert.Contains(missing, result.Error);
        // A failed conversion leaves no output file behind.
        Assert.False(File.Exists(Path.Combine(_dir, "out.docx")));
    }

    [Fact]
    public void Count_LoaiCH1SkipsKeyRows_SkillsFromColumn5_MissingFileFails()
    {
        string output = Path.Combine(_dir, "out.docx");
        // A fresh table of six questions to edit.
        Assert.True(QuestionConverter.Convert(Docx("raw", Questions()), output).Success);
        using (var doc = WordprocessingDocument.Open(output, true))
        {
            // Row 0 is the header, so rows 1 to 6 are the questions.
            var rows = doc.MainDocumentPart!.Document.Body!.Descendants<Table>().First().Elements<TableRow>().ToList();
            // Replaces a cell's runs in its first paragraph with a single run of the new text.
            void Set(int row, int col, string text)
            {
                var p = rows[row].Elements<TableCell>().ElementAt(col).Elements<Paragraph>().First();
                p.RemoveAllChildren<Run>();
                p.Append(new Run(new Text(text) { Space = SpaceProcessingModeValues.Preserve }));
            }
            // Marks question 2 as an answer-key row through its type column.
            Set(2, 4, "1");       // an answer-key row
            Set(3, 5, "NB ");     // skills are lower-cased and trimmed
            Set(4, 5, "nb");
        }

        // Mode 0 counts all rows, and mode 1 skips the key row. The missing file must fail with a
        // message.
        var all = QuestionCounter.Count(output, 0);
        var questions = QuestionCounter.Count(output, 1);
        var missing = QuestionCounter.Count(Path.Combine(_dir, "none.docx"), 0);

        Assert.Equal(6, all.Total);
        // Six rows: four keep level "1", and the two edited rows fold into "nb".
        Assert.Equal(new Dictionary<string, int> { ["1"] = 4, ["nb"] = 2 }, all.BySkill);
        Assert.Equal(5, questions.Total);
        // Without the key row, five rows remain, three of them level "1".
        Assert.Equal(new Dictionary<string, int> { ["1"] = 3, ["nb"] = 2 }, questions.BySkill);
        Assert.False(missing.Success);
        Assert.StartsWith("File not found: ", missing.Error);
    }

    [Fact]
    public void DataSetAdapter_GivesTablesInEngineOrderWithSkillColumns()
    {
        // Puts the migrated bank's XML where BankStore reads it.
        File.WriteAllText(BankStore.FilePath(_dir), CoreServicesTests.MigratedBank);

        var ds = TestBankDataSetAdapter.ToDataSet(BankStore.Load(_dir));

        // Row counts of the six tables, in the order the engine expects them.
        Assert.Equal([2, 1, 1, 2, 2, 1], ds.Tables.Cast<System.Data.DataTable>().Select(t => t.Rows.Count));
        var parts = ds.Tables[0];
        // One "MTN_" column per skill, named after the upper-case skill code.
        Assert.Equal(["MTN_NB", "MTN_TH"], parts.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName).Where(n => n.StartsWith("MTN_")));
        Assert.Equal((6, 4), ((int)parts.Rows[0]["MTN_NB"], (int)parts.Rows[0]["MTN_TH"]));
        // A part without a count for a skill holds DBNull rather than zero.
        Assert.Equal(DBNull.Value, parts.Rows[1]["MTN_NB"]);
        Assert.Equal(("P1.docx", 1), ((string)parts.Rows[0]["TenTep"], (int)parts.Rows[0]["LoaiCH"]));
        Assert.Equal("Đề 15'", TestBankDataSetAdapter.FindStructureRow(ds, "S1")!["Ten"]);
        // An unknown structure code gives null rather than throwing.
        Assert.Null(TestBankDataSetAdapter.FindStructureRow(ds, "S9"));
        // Phan is passed through unchanged.
        Assert.Equal("P1^nb^4", ds.Tables[2].Rows[0]["Phan"]);
        Assert.StartsWith("{\\rtf", (string)ds.Tables[2].Rows[0]["NoiDung"]);   // plain text back to RTF for the engine
        Assert.Equal(("MonThi", "Toán"), ((string)ds.Tables[3].Rows[0]["Name"], (string)ds.Tables[3].Rows[0]["Value"]));
        Assert.Equal(("TH", "Thông hiểu"), ((string)ds.Tables[4].Rows[1]["Ma"], (string)ds.Tables[4].Rows[1]["Ten"]));
        // Group rows keep their code and TT order number.
        Assert.Equal(("G1", 1), ((string)ds.Tables[5].Rows[0]["Ma"], (int)ds.Tables[5].Rows[0]["TT"]));
    }
}
