/*
 * Builds the question table from a raw Word test by running ConvertHelper.ConvertDeThi with up to
 * four answer-label styles, starting with the caller's clamped preference. Each try reloads the
 * input, counts rows of the first table in the result and optionally rewrites the code column.
 * IsBetter keeps the best successful try, and the loop stops once HasEnoughMultipleChoiceAnswers
 * holds for the latest one. Only the chosen document is saved. Warnings flag no questions, no
 * correct answers, or a style other than the one asked for, and the errors of failed tries are
 * joined when none succeed.
 */
using PelbeTec.Core.DocumentEngine.Legacy;
using PelbeTec.Core.Services;
using PelbeTec.Words;
using PelbeTec.Words.Tables;

namespace PelbeTec.Core.DocumentEngine;

// Wrapper over the legacy ConvertHelper.ConvertDeThi transformation that turns a raw
// Word document (paragraph-based stems + multiple choice answers, or QR-coded
// "#" stems) into the QR-decodable Table grid that QuestionCounter and
// LegacyTestGenerator understand.
//
// Used for files that came straight from a teacher's source and don't yet
// have the QR template's table layout.
public static class QuestionConverter
{
    public class Result
    {
        public bool Success { get; init; }
        public string? Error { get; init; }
        public string OutputPath { get; init; } = "";
        public int QuestionCount { get; init; }
        public int AnswerCount { get; init; }
        public int MultipleChoiceQuestionCount { get; init; }
        /// <summary>
        /// A value from 0 to 3 matching AnswerStyleLabel.
        /// </summary>
        public int DetectedAnswerStyle { get; init; }
        public List<string> Warnings { get; init; } = [];
        // Diagnostic lines from ConvertHelper.ConvertDeThi for the chosen attempt.
        public List<string> Trace { get; init; } = [];
    }

    /// <summary>
    /// Holds the converted document in memory; it is written to disk only if Convert picks this
    /// attempt.
    /// </summary>
    private sealed class ConvertAttempt
    {
        public bool Success { get; init; }
        public string? Error { get; init; }
        public Document? OutputDocument { get; init; }
        public int QuestionCount { get; init; }
        public int AnswerCount { get; init; }
        public int MultipleChoiceQuestionCount { get; init; }
        public int AnswerStyle { get; init; }
        public List<string> Trace { get; init; } = [];
    }

    // Synchronous entry — call from a background task in the GUI.
    public static Result Convert(
        string inputPath,
        string outputPath,
        string codePrefix = "CH",
        int kieuDapAn = 0)
    {
        if (!File.Exists(inputPath))
        {
            return new Result { Success = false, Error = $"Không tìm thấy tệp đầu vào: {inputPath}" };
        }

        var warnings = new List<string>();
        var failures = new List<string>();
        ConvertAttempt? chosen = null;

        // With kieuDapAn 2 the styles tried are 2, 0, 3, 1.
        foreach (int answerStyle in AnswerStyleOrder(kieuDapAn))
        {
            var attempt = TryConvert(inputPath, codePrefix, answerStyle);
            // A failed attempt with an empty error message is skipped silently and is missing from
            // the final error text.
            if (!attempt.Success)
            {
                if (!string.IsNullOrEmpty(attempt.Error))
                {
                    failures.Add($"{AnswerStyleLabel(answerStyle)}: {attempt.Error}");
                }
                continue;
            }

            // The first success is always kept; later ones replace it only when strictly better,
            // so ties keep the earlier, preferred style.
            if (chosen is null || IsBetter(attempt, chosen))
            {
                chosen = attempt;
            }

            // The stop test looks at this attempt, not at the chosen one.
            if (HasEnoughMultipleChoiceAnswers(attempt))
            {
                break;
            }
        }

        // Only null when every attempt failed, since each success sets OutputDocument.
        if (chosen?.OutputDocument is null)
        {
            string error = failures.Count > 0
                ? string.Join(Environment.NewLine, failures)
                : "Không chuyển đổi được tệp.";
            return new Result { Success = false, Error = error, Warnings = warnings };
        }

        // Save is not wrapped here, so a write failure propagates to the caller as an exception.
        chosen.OutputDocument.Save(outputPath);

        if (chosen.QuestionCount == 0)
        {
            warnings.Add("Không phát hiện được câu hỏi nào (mong đợi paragraph bắt đầu \"Câu N\" hoặc dạng PelbeTec \"#\").");
        }
        if (chosen.MultipleChoiceQuestionCount > 0 && chosen.AnswerCount == 0)
        {
            warnings.Add("Đã tách được câu hỏi nhưng chưa phát hiện được đáp án đúng; vui lòng kiểm tra định dạng đáp án trong tệp gốc.");
        }
        // Compared with the clamped request, so kieuDapAn 9 that resolves to style 3 gives no
        // warning.
        if (chosen.AnswerStyle != Math.Clamp(kieuDapAn, 0, 3))
        {
            warnings.Add($"Tự động nhận dạng kiểu đáp án đầu vào: {AnswerStyleLabel(chosen.AnswerStyle)}.");
        }

        return new Result
        {
            Success = true,
            OutputPath = outputPath,
            QuestionCount = chosen.QuestionCount,
            AnswerCount = chosen.AnswerCount,
            MultipleChoiceQuestionCount = chosen.MultipleChoiceQuestionCount,
            DetectedAnswerStyle = chosen.AnswerStyle,
            Warnings = warnings,
            Trace = chosen.Trace,
        };
    }

    /// <summary>
    /// The token only stops the task from starting; a running conversion is not interrupted.
    /// </summary>
    public static Task<Result> ConvertAsync(
        string inputPath,
        string outputPath,
        string codePrefix = "CH",
        int kieuDapAn = 0,
        CancellationToken ct = default)
        => Task.Run(() => Convert(inputPath, outputPath, codePrefix, kieuDapAn), ct);

    // ConvertDeThi calls ConvertBulletToText (and a few other in-place mutators) on
    // its source, so each attempt loads the source fresh.
    private static ConvertAttempt TryConvert(string inputPath, string codePrefix, int kieuDapAn)
    {
        Document src;
        // Opening happens per attempt, so an unreadable file yields one identical error for each
        // of the four styles.
        try { src = new Document(inputPath); }
        catch (Exception ex) { return new ConvertAttempt { Success = false, Error = $"Lỗi mở tệp: {ex.Message}", AnswerStyle = kieuDapAn }; }

        try
        {
            ConvertHelper.ConvertBulletToText(src);

            // Styles 2 and 3 use lowercase letters; odd styles use ")" after the label.
            int loaiChuCai = kieuDapAn >= 2 ? 1 : 0;
            // Style 1 gives loaiChuCai 0 and ")", matching the label "A)"; style 2 gives 1 and
            // ".", matching "a.".
            string ngan = (kieuDapAn % 2 == 1) ? ")" : ".";
            // Falls back to "vi" when LanguageData.Instance or its code is null.
            string lang = LanguageData.Instance?.LanguageCode ?? "vi";

            // ConvertDeThi expects the question prefix, so infer the actual
            // first question marker here instead of hardcoding "Câu".
            string txtTieuDeCau = DetectQuestionTitle(src);

            var helper = new ConvertHelper();
            Document converted = helper.ConvertDeThi(src, txtTieuDeCau, loaiChuCai, ngan, lang);

            int questionCount = 0;
            int answerCount = 0;
            int multipleChoiceQuestionCount = 0;
            // Only the first table found anywhere in the document is counted; with no table the
            // attempt still succeeds with zero counts.
            if (converted.GetChild(NodeType.Table, 0, true) is PelbeTec.Words.Tables.Table grid)
            {
                // Row 0 is the header, so a 31-row grid means 30 questions.
                questionCount = Math.Max(0, grid.Rows.Count - 1);
                (multipleChoiceQuestionCount, answerCount) = CountMultipleChoiceAnswers(grid);
            }

            // An empty codePrefix leaves the code column as produced.
            if (!string.IsNullOrEmpty(codePrefix))
            {
                RewriteCodes(converted, codePrefix);
            }

            return new ConvertAttempt
            {
                Success = true,
                OutputDocument = converted,
                QuestionCount = questionCount,
                AnswerCount = answerCount,
                MultipleChoiceQuestionCount = multipleChoiceQuestionCount,
                AnswerStyle = kieuDapAn,
                Trace = helper.logs,
            };
        }
        catch (Exception ex)
        {
            return new ConvertAttempt { Success = false, Error = ex.Message, AnswerStyle = kieuDapAn };
        }
    }

    /// <summary>
    /// When neither has multiple-choice rows, more questions wins; otherwise answers decide first,
    /// then multiple-choice count, then questions. A candidate with 20 answers beats one with 15
    /// even with fewer questions.
    /// </summary>
    private static bool IsBetter(ConvertAttempt candidate, ConvertAttempt current)
    {
        if (candidate.MultipleChoiceQuestionCount == 0 && current.MultipleChoiceQuestionCount == 0)
        {
            return candidate.QuestionCount > current.QuestionCount;
        }

        if (candidate.AnswerCount != current.AnswerCount)
        {
            return candidate.AnswerCount > current.AnswerCount;
        }

        if (candidate.MultipleChoiceQuestionCount != current.MultipleChoiceQuestionCount)
        {
            return candidate.MultipleChoiceQuestionCount > current.MultipleChoiceQuestionCount;
        }

        return candidate.QuestionCount > current.QuestionCount;
    }

    /// <summary>
    /// With 40 multiple-choice rows and 0 answers this is false, so the next style is tried.
    /// </summary>
    private static bool HasEnoughMultipleChoiceAnswers(ConvertAttempt attempt)
    {
        // Some imports intentionally contain zero A-D answer keys but many
        // question rows. Stop retrying those as soon as we have questions.
        return attempt.QuestionCount > 0 && (attempt.MultipleChoiceQuestionCount == 0 || attempt.AnswerCount > 0);
    }

    /// <summary>
    /// Always yields four distinct styles: the clamped preference, then the rest of 0, 3, 2, 1 in
    /// that order.
    /// </summary>
    private static IEnumerable<int> AnswerStyleOrder(int preferred)
    {
        preferred = Math.Clamp(preferred, 0, 3);
        yield return preferred;
        foreach (int style in new[] { 0, 3, 2, 1 })
        {
            if (style != preferred)
            {
                yield return style;
            }
        }
    }

    /// <summary>
    /// Any value outside 1 to 3 maps to "A.", matching the clamp applied elsewhere.
    /// </summary>
    private static string AnswerStyleLabel(int kieuDapAn) => kieuDapAn switch
    {
        1 => "A)",
        2 => "a.",
        3 => "a)",
        _ => "A.",
    };

    /// <summary>
    /// Skips the header and rows of four or fewer cells. A row is multiple choice when cell 4 is
    /// blank after trimming, and it counts as answered when cell 3 is not; '\x07' is Word's
    /// end-of-cell mark.
    /// </summary>
    private static (int MultipleChoice, int WithAnswer) CountMultipleChoiceAnswers(PelbeTec.Words.Tables.Table table)
    {
        int multipleChoice = 0;
        int withAnswer = 0;
        char[] markers = { '\x07', '\r', '\n', ' ', '\t' };
        for (int i = 1; i < table.Rows.Count; i++)
        {
            PelbeTec.Words.Tables.Row row = table.Rows[i];
            if (row.Cells.Count <= 4) continue;

            string questionType = row.Cells[4].GetText().Trim(markers);
            if (questionType.Length > 0) continue;

            multipleChoice++;
            string correctAnswer = row.Cells[3].GetText().Trim(markers);
            if (correctAnswer.Length > 0)
            {
                withAnswer++;
            }
        }
        return (multipleChoice, withAnswer);
    }

    /// <summary>
    /// Titles are tried in order and anchored at the start, followed by separators and a digit.
    /// "Câu hỏi 1" fails "Câu" because a letter follows the space, and it matches the second title
    /// instead. If none match, FindOtherQuestionTitle decides, else "".
    /// </summary>
    private static string DetectQuestionTitle(PelbeTec.Words.Document src)
    {
        const string boundary = "[ | |\\s|\t]+[0-9]";
        foreach (string title in new[] { "Câu", "Câu hỏi", "Question" })
        {
            var regex = new System.Text.RegularExpressions.Regex(
                "^" + System.Text.RegularExpressions.Regex.Escape(title) + boundary);
            if (PelbeTec.Core.DocumentEngine.Legacy.TestHelper.FindRange(src, regex) is not null)
            {
                return title;
            }
        }

        return PelbeTec.Core.DocumentEngine.Legacy.TestHelper.FindOtherQuestionTitle(src) ?? "";
    }

    // Replaces the per-question code column with `<prefix>.<NNNN>` where NNNN
    // is the source code's last 4 digits.
    private static void RewriteCodes(Document doc, string prefix)
    {
        if (doc.GetChild(NodeType.Table, 0, true) is not PelbeTec.Words.Tables.Table grid) return;
        // The code must end in "." plus exactly four digits. With prefix "TA", "CH.0123" becomes
        // "TA.0123", while "X.12345" is left unchanged.
        var fourDigits = new System.Text.RegularExpressions.Regex(@"^[A-Za-z0-9._-]+\.(\d{4})$");
        for (int r = 1; r < grid.Rows.Count; r++)
        {
            PelbeTec.Words.Tables.Row row = grid.Rows[r];
            // Rows without a second cell have no code column and are left alone.
            if (row.Cells.Count <= 1) continue;
            PelbeTec.Words.Tables.Cell codeCell = row.Cells[1];
            string txt = codeCell.GetText().Trim('\x07', '\r', '\n', ' ', '\t');
            var m = fourDigits.Match(txt);
            if (!m.Success) continue;
            string newCode = prefix + "." + m.Groups[1].Value;

            // Replace cell content with a single paragraph holding the new code.
            codeCell.GetChildNodes(NodeType.Paragraph, false).Clear();
            var p = new Paragraph(doc);
            codeCell.AppendChild(p);
            p.AppendChild(new Run(doc, newCode));
        }
    }
}
