/*
 * Table-driven tests for the static WordKeywords rules: question titles and references, answer and
 * solution lines, part headings and part numbers, and options that must keep their position. Each
 * theory row pairs a sample line with the expected capture, and null stands for "no match". Some
 * rules come back as raw pattern strings that the tests compile themselves. Others are ready Regex
 * objects or bool helpers that are called directly.
 */
using System.Text.RegularExpressions;
using PelbeTec.ExamKeywords;
using Xunit;

namespace PelbeTec.Core.Tests;

/// <summary>The keyword rules the converter and the mixers read a teacher's test with.</summary>
public sealed class WordKeywordsTests
{
    /// <summary>
    /// Applied when the tests compile the raw pattern strings, so casing such as "CÂU" or "câu hỏi"
    /// still matches.
    /// </summary>
    private const RegexOptions Opt = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    // ---- Question titles ----

    [Theory]
    [InlineData("Câu", "Câu 12: Nội dung", "12")]
    [InlineData("Câu", "CÂU 3. Nội dung", "3")]
    [InlineData("Câu", "Cau 5: Nội dung", "5")]
    [InlineData("Câu hỏi", "câu hỏi 7:", "7")]
    [InlineData("Question", "Question No. 4.", "4")]
    [InlineData("Câu", "Câu hỏi 1:", null)]
    [InlineData("Câu", "Cầu 1 bắc qua sông", null)]
    public void TitleNumberPattern_MatchesTitleAndCapturesNumber(string word, string line, string? number)
    {
        // The "^" anchor forces the title to open the line, and group 1 is the number. Unaccented
        // "Cau" counts for "Câu". "Câu hỏi 1:" does not match the word "Câu", and neither does
        // "Cầu".
        Match m = new Regex("^" + WordKeywords.TitleNumberPattern(word), Opt).Match(line);
        Assert.Equal(number, m.Success ? m.Groups[1].Value : null);
    }

    [Fact]
    public void TitleWordPattern_GivesTheWordAsWritten()
    {
        // Wrapping the pattern in a group recovers the word as spelled in the text, uppercase
        // kept.
        Match m = Regex.Match("CÂU HỎI 3: x", "^(" + WordKeywords.TitleWordPattern("Câu hỏi") + ")", Opt);
        Assert.Equal("CÂU HỎI", m.Groups[1].Value);
        // "Câu hỏi" is the first entry in QuestionWordsOrdered that starts with "Câu", so it comes
        // before the shorter "Câu".
        Assert.Equal("Câu hỏi", WordKeywords.QuestionWordsOrdered.First(w => w.StartsWith("Câu")));
    }

    [Theory]
    [InlineData("Câu", false, true)]
    [InlineData("Question", false, false)]
    [InlineData("CÂU", true, true)]
    [InlineData("QUESTION", true, false)]
    [InlineData("Exercise", true, false)]
    [InlineData("Chương", false, false)]
    public void QuestionTitle_NewAndVietnamese(string title, bool isNew, bool isVietnamese)
    {
        // The rows separate the two tests. "Câu" is Vietnamese but not new, "Exercise" is new but
        // not Vietnamese, and "Chương" is neither.
        Assert.Equal(isNew, WordKeywords.IsNewQuestionTitle(title));
        Assert.Equal(isVietnamese, WordKeywords.IsVietnameseQuestionTitle(title));
    }

    [Fact]
    public void QuestionReference_GivesWordAsWrittenAndNumber()
    {
        // The reference word is captured as written, case kept. "câu13", with no space before the
        // number, yields no match.
        var refs = WordKeywords.QuestionReference.Matches("Đọc đoạn văn, trả lời câu 3 và Câu hỏi 12; Question 5, câu13.")
            .Select(m => m.Groups[1].Value + "|" + m.Groups[2].Value);
        Assert.Equal(new[] { "câu|3", "Câu hỏi|12", "Question|5" }, refs);
    }

    // ---- Answer and solution lines ----

    [Theory]
    [InlineData("Đáp án: B", "B")]
    [InlineData("ĐÁP ÁN : A và C", "A và C")]
    [InlineData("Chọn C.", "C")]
    [InlineData("Chọn đáp án D", "D")]
    [InlineData("Đáp án đúng là b, d", "b, d")]
    [InlineData("Đáp án B là sai vì x", null)]
    [InlineData("Answer: bad", null)]
    [InlineData("B. Hà Nội", null)]
    public void McqAnswerLine_CapturesTheLetters(string line, string? letters)
    {
        // Group 1 holds the letters exactly as written, e.g. "A và C" or "b, d". A lead phrase
        // followed by prose, a non-letter word after "Answer:", or a bare option line gives no
        // match.
        Match m = WordKeywords.McqAnswerLine.Match(line);
        Assert.Equal(letters, m.Success ? m.Groups[1].Value : null);
    }

    [Theory]
    [InlineData("Lời giải: Ta có x = 2", true)]
    [InlineData("Đáp án: B", true)]
    [InlineData("Chọn C", true)]
    [InlineData("Answer the questions below.", false)]
    [InlineData("Chọn câu đúng nhất", false)]
    public void AnswerOrSolutionLead_RawAndCompact(string line, bool expected)
    {
        // The rows show that a line which only begins with "Answer" or "Chọn" does not count as a
        // lead.
        Assert.Equal(expected, WordKeywords.SolutionLead.IsMatch(line));
        // ConvertHelper's form: folded, no spaces, hyphens or slashes.
        string compact = WordKeywords.Fold(line).Replace(" ", "");
        // Both the raw and the compact forms must give the same verdict for every row.
        Assert.Equal(expected, WordKeywords.StartsWithAnswerOrSolution(compact));
    }

    [Theory]
    [InlineData(" Lời giải: 12,5", "12,5")]
    [InlineData("HƯỚNG DẪN GIẢI : x = 1", "x = 1")]
    public void RemoveSolutionLabels_DropsLabelsAndColons(string text, string expected) =>
        Assert.Equal(expected, WordKeywords.RemoveSolutionLabels(text).Trim());

    [Fact]
    public void AnswerLabelsAndCellMarkers()
    {
        Assert.Contains("Correct answer", WordKeywords.AnswerLabelTexts(true));

        // Answer markers (line kept) come before the solution headings (line dropped).
        var markers = WordKeywords.QuestionCellMarkers();
        // SkipWhile drops the leading kept-line markers; if none appears after that, every kept
        // marker precedes every dropped heading.
        Assert.Equal(new KeyValuePair<string, bool>("Đáp án", true), markers[0]);
        Assert.Contains(new KeyValuePair<string, bool>("Lời giải", false), markers);
        Assert.DoesNotContain(markers.SkipWhile(m => m.Value), m => m.Value);
        Assert.DoesNotContain(markers, m => m.Key == "Answer");
    }

    // ---- Parts ----

    [Theory]
    [InlineData("PHẦN I. TRẮC NGHIỆM", PartKind.Choice, true)]
    [InlineData("PHẦN I. TRẮC NGHIỆM", PartKind.TrueFalse, false)]
    [InlineData("phanii.cautracnghiemdungsai.thisinhtraloitucau1dencau4", PartKind.TrueFalse, true)]
    [InlineData("PHẦN III. Câu trắc nghiệm trả lời ngắn", PartKind.ShortAnswer, true)]
    [InlineData("II. TỰ LUẬN (3,0 điểm)", PartKind.Essay, true)]
    [InlineData("B. Phần tự luận:", PartKind.Essay, true)]
    [InlineData("Hãy chọn đúng sai cho mỗi ý", PartKind.TrueFalse, false)]
    public void IsPartOfKind_ReadsHeadings(string text, PartKind kind, bool expected) =>
        Assert.Equal(expected, WordKeywords.IsPartOfKind(text, kind, false));

    [Theory]
    [InlineData("PHẦN II. Đúng sai", "ii")]
    [InlineData("Phần 2: Tự luận", "2")]
    [InlineData("Phần lớn học sinh", null)]
    [InlineData("Partial 1", null)]
    [InlineData("Phần II1", null)]
    public void TryReadPartNumberToken_ReadsDigitsOrRoman(string text, string? token)
    {
        // A Roman numeral comes back lowercased ("ii"). A word that merely starts with "Phần" or
        // "Part", or digits glued to a numeral, fail. On failure the out value is an empty string,
        // not null.
        bool ok = WordKeywords.TryReadPartNumberToken(text, out string t);
        Assert.Equal(token, ok ? t : null);
        if (!ok) Assert.Equal("", t);
    }

    // ---- Fixed-position options ----

    [Theory]
    [InlineData(" A. Cả A và B đều đúng", true, new[] { 0, 1 })]
    [InlineData("D. Tất cả các đáp án trên", true, new int[0])]
    [InlineData("#D. Không có phương án nào đúng", true, new int[0])]
    [InlineData("B. Con cá vàng", false, new int[0])]
    [InlineData("A. All cats are grey", false, new int[0])]
    public void IsFixedPositionOption_PinsAndNamesOptions(string option, bool expected, int[] named)
    {
        // marks collects the zero-based indexes of the options that the text names, e.g. "Cả A và
        // B" adds 0 and 1. Order() sorts them before the compare.
        var marks = new List<int>();
        Assert.Equal(expected, WordKeywords.IsFixedPositionOption(option, marks));
        Assert.Equal(named, marks.Order());
    }
}
