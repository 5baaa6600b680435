using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using PelbeTec.Core.DocumentEngine.Legacy;

namespace PelbeTec.ExamKeywords
{
    /// <summary>
    /// The keyword rules the document engine uses to read a teacher's test: question titles,
    /// answer and solution lines, part headings and fixed-position options. The words come from
    /// WordKeywords.json (embedded next to this class), one LanguageKeywords per language; the
    /// first one (Vietnamese) is the default language. Every rule accepts the words of all
    /// languages, since a document's language is not known in advance.
    /// </summary>
    public static class WordKeywords
    {
        private static readonly LanguageKeywords[] Languages = Load();

        // The titles that TestHelper.DoIt and QuestionConverter try literally before any keyword
        // lookup; written exactly like this they keep the engine's case-sensitive title pattern.
        private static readonly string[] LiteralTitles = { "Câu", "Câu hỏi", "Question" };

        private static LanguageKeywords[] Load()
        {
            const string name = "PelbeTec.ExamKeywords.WordKeywords.json";
            using Stream stream = typeof(WordKeywords).Assembly.GetManifestResourceStream(name)
                ?? throw new InvalidOperationException("Embedded resource " + name + " is missing.");
            return JsonSerializer.Deserialize<LanguageKeywords[]>(stream, new JsonSerializerOptions { IncludeFields = true });
        }

        private static IEnumerable<string> All(Func<LanguageKeywords, string[]> list) =>
            Languages.SelectMany(list).Distinct();

        // Longest first, so an alternation tries "Câu hỏi" before "Câu".
        private static string Alternation(IEnumerable<string> words) =>
            string.Join("|", words.OrderByDescending(w => w.Length).Select(WordPattern));

        private static string CompactAlternation(IEnumerable<string> words) =>
            string.Join("|", words.Select(Compact).Distinct().OrderByDescending(w => w.Length).Select(Regex.Escape));

        /// <summary>
        /// One keyword as a pattern: every letter also matches its folded form ("Câu" matches
        /// "Cau"), and a space matches any run of whitespace. Case is left to the caller's
        /// RegexOptions.IgnoreCase.
        /// </summary>
        private static string WordPattern(string word)
        {
            var sb = new StringBuilder();
            bool space = false;
            foreach (char ch in word.Trim().Normalize(NormalizationForm.FormC))
            {
                if (char.IsWhiteSpace(ch))
                {
                    if (!space) sb.Append(@"\s+");
                    space = true;
                    continue;
                }
                space = false;
                char lower = char.ToLowerInvariant(ch);
                string folded = Fold(lower.ToString());
                if (folded.Length == 1 && folded[0] != lower && char.IsLetter(folded[0]))
                    sb.Append('[').Append(lower).Append(folded).Append(']');
                else
                    sb.Append(Regex.Escape(lower.ToString()));
            }
            return sb.ToString();
        }

        /// <summary>Lower-cased text without diacritics ("Câu Hỏi" gives "cau hoi", "Đúng" gives "dung").</summary>
        public static string Fold(string text) => LegacyShims.ConvertAsc(text).ToLowerInvariant();

        // The form ConvertHelper gives its part-keyword text: folded, without spaces, hyphens,
        // en dashes and slashes ("Đúng / Sai" gives "dungsai").
        private static string Compact(string text) =>
            Fold(text).Replace(" ", "").Replace("-", "").Replace("–", "").Replace("/", "");

        // ---- Question titles ----

        /// <summary>
        /// Question words of every language, Vietnamese first and the longest first within a
        /// language, then the exercise words as the last fallback.
        /// </summary>
        public static IReadOnlyList<string> QuestionWordsOrdered { get; } =
            Languages.SelectMany(lk => lk.QuestionWords.OrderByDescending(w => w.Length))
                .Concat(Languages.SelectMany(lk => lk.ExerciseWords))
                .Distinct().ToArray();

        /// <summary>The title word alone, for a regex built with IgnoreCase.</summary>
        public static string TitleWordPattern(string word) => WordPattern(word);

        /// <summary>
        /// The title word, optional whitespace, an optional number word ("No.", "number", "số")
        /// and the question number, captured in the pattern's only group: "Câu 12", "CAU12",
        /// "Question No. 3". Nothing after the digits, so callers append their own separator.
        /// </summary>
        public static string TitleNumberPattern(string word) =>
            WordPattern(word) + @"\s*(?:(?:no\.?|number|số)\s*)?([0-9]+)";

        private static bool IsTitleOf(string title, IEnumerable<string> words)
        {
            string t = (title ?? "").Trim();
            return t.Length > 0 && words.Any(w =>
                Regex.IsMatch(t, "^(?:" + WordPattern(w) + ")$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));
        }

        /// <summary>
        /// True for a known question word in any other spelling than the three literal titles
        /// ("CÂU", "câu hỏi", "Cau", "Bài", "Problem"...): such titles are matched through
        /// TitleNumberPattern, ignoring case.
        /// </summary>
        public static bool IsNewQuestionTitle(string title) =>
            !LiteralTitles.Contains((title ?? "").Trim(), StringComparer.Ordinal)
            && IsTitleOf(title, QuestionWordsOrdered);

        /// <summary>True when the title is a Vietnamese question word in any spelling.</summary>
        public static bool IsVietnameseQuestionTitle(string title) =>
            IsTitleOf(title, Languages.Where(lk => lk.Code == "vi").SelectMany(lk => lk.QuestionWords));

        /// <summary>
        /// A reference such as "câu 3" or "Question 12" inside a text: group 1 is the word as
        /// written, group 2 the number; the two are separated by exactly one space, as the
        /// renumbering writes them back.
        /// </summary>
        public static Regex QuestionReference { get; } = new Regex(
            @"(?<![\p{L}\p{Nd}])(" + Alternation(All(lk => lk.QuestionWords)) + @") ([0-9]+)(?![0-9])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // ---- Answer and solution lines ----

        private static readonly string AnswerLead =
            "(?:(?:" + Alternation(All(lk => lk.ChoiceLineWords)) + @")(?:\s*(?:" + Alternation(All(lk => lk.AnswerWords)) + "))?"
            + "|(?:" + Alternation(All(lk => lk.AnswerWords)) + "))";

        /// <summary>
        /// A whole answer line of a multiple-choice question: an answer or choice word, an
        /// optional colon and the letters, separated by spaces or connectors ("Đáp án: B",
        /// "Chọn C.", "Đáp án đúng là b, d", "Answer: A and C"). Group 1 holds the letters part.
        /// </summary>
        public static Regex McqAnswerLine { get; } = new Regex(
            @"^\s*" + AnswerLead + @"\s*[:：]?\s*([A-F](?:(?:\s*(?:" + string.Join("|", All(lk => lk.LetterConnectors).Select(Regex.Escape)) + @")\s*|\s+)[A-F])*)\s*[.。]?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// The start of a solution: a solution word ("Lời giải", "Hướng dẫn giải", "Solution")
        /// as a whole word, or an answer line lead ("Đáp án: B", "Chọn C"). "Answer the
        /// questions" or "Chọn câu đúng" do not count: after an answer word only a non-letter
        /// or a single letter may follow.
        /// </summary>
        public static Regex SolutionLead { get; } = new Regex(
            @"^\s*(?:(?:" + Alternation(All(lk => lk.SolutionWords)) + @")(?!\p{L})|" + AnswerLead
            + @"(?=\s*(?:$|[^\p{L}\s]|[A-F](?!\p{L}))))",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly Regex CompactAnswerOrSolution = new Regex(
            "^(?:(?:" + CompactAlternation(All(lk => lk.SolutionWords)) + ")"
            + "|(?:(?:" + CompactAlternation(All(lk => lk.ChoiceLineWords)) + ")(?:" + CompactAlternation(All(lk => lk.AnswerWords)) + ")?"
            + "|(?:" + CompactAlternation(All(lk => lk.AnswerWords)) + @"))(?:$|[^\p{L}]|[a-f](?!\p{L})))");

        /// <summary>
        /// The same rule as SolutionLead for ConvertHelper's compact keyword text ("dapan:b",
        /// "loigiai", "chonc."); raw text is compacted first.
        /// </summary>
        public static bool StartsWithAnswerOrSolution(string text) =>
            CompactAnswerOrSolution.IsMatch(Compact(text ?? ""));

        /// <summary>
        /// Answer label words ("Đáp án đúng", "Correct answer"...) of every language, longest first
        /// within a language. Its one caller asks for all languages (allLanguages true).
        /// </summary>
        public static IEnumerable<string> AnswerLabelTexts(bool allLanguages) =>
            Languages.SelectMany(lk => lk.AnswerWords.OrderByDescending(w => w.Length)).Distinct().ToArray();

        private static readonly Regex SolutionLabel = new Regex(
            @"(?<!\p{L})(?:" + Alternation(All(lk => lk.SolutionWords)) + @")(?!\p{L})\s*[:：]?",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>Removes every solution label, with its colon, from the text.</summary>
        public static string RemoveSolutionLabels(string text) => SolutionLabel.Replace(text ?? "", "");

        /// <summary>
        /// Where the answer part of a question cell starts, in priority order: the answer markers
        /// first (true: their line states the answer and stays), then the solution headings
        /// (false: their line is dropped, the solution follows it).
        /// </summary>
        public static IReadOnlyList<KeyValuePair<string, bool>> QuestionCellMarkers() =>
            All(lk => lk.KeyHeaders).Select(k => new KeyValuePair<string, bool>(k, true))
                .Concat(All(lk => lk.SolutionWords).Select(k => new KeyValuePair<string, bool>(k, false)))
                .ToList();

        // ---- Parts ----

        private static readonly Regex PartNumber = new Regex(
            @"^\s*(?:" + Alternation(All(lk => lk.PartWords)) + @")\s*([0-9]+|[ivx]+)(?![\p{L}\p{Nd}])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Reads the number of a part heading "Phần 2", "PHẦN II.", "Part iv:": digits, or a Roman
        /// numeral in lower case. False, with an empty token, for any other text.
        /// </summary>
        public static bool TryReadPartNumberToken(string text, out string token)
        {
            Match m = PartNumber.Match(text ?? "");
            token = m.Success ? m.Groups[1].Value.ToLowerInvariant() : "";
            return m.Success;
        }

        // A numbering lead of a compact heading ("phanii.", "i.", "b.phan", "part2:") and a
        // trailing score or punctuation ("(3,0diem)", ":").
        private static readonly Regex PartLead = new Regex(
            @"^(?:(?:[0-9]+|[ivx]+|[a-f])[.:)]+)?(?:(?:" + CompactAlternation(All(lk => lk.PartWords)) + @")(?:[0-9]+|[ivx]+)?)?[.:)]*");
        private static readonly Regex PartTrail = new Regex(@"(?:\([^()]*\)|[.:：;])+$");

        private static PartTypeKeys KeysOf(LanguageKeywords lk, PartKind kind) => kind switch
        {
            PartKind.TrueFalse => lk.TrueFalse,
            PartKind.ShortAnswer => lk.ShortAnswer,
            PartKind.Essay => lk.Essay,
            _ => lk.Choice,
        };

        /// <summary>
        /// True when a part heading is of the kind: after its numbering and score, the heading
        /// is one of the kind's HeadingOnly labels ("PHẦN I. TRẮC NGHIỆM", "II. Tự luận (3
        /// điểm)"), or a comma-separated piece of it holds one of its Anywhere tokens ("PHẦN II.
        /// Câu trắc nghiệm đúng sai."). Raw or compact text both work. Every caller passes
        /// scanWords false, so the kind's Words lists are not scanned. A paragraph mark or other
        /// white space at either end is ignored.
        /// </summary>
        public static bool IsPartOfKind(string text, PartKind kind, bool scanWords)
        {
            string compact = Compact(text ?? "").Trim();
            string heading = PartTrail.Replace(PartLead.Replace(compact, "", 1), "");
            foreach (var lk in Languages)
            {
                PartTypeKeys keys = KeysOf(lk, kind);
                if (heading.Length > 0 && keys.HeadingOnly.Any(h => Compact(h).TrimEnd(':') == heading)) return true;
                string[] pieces = compact.Split(',');
                if (keys.Anywhere.Any(a => pieces.Any(p => p.Contains(Compact(a))))) return true;
            }
            return false;
        }

        // ---- Options ----

        private static readonly Regex OptionLabel = new Regex(@"^\s*#?[A-Ma-m]\s*[.)]");
        private static readonly Regex WordToken = new Regex(@"[\p{L}\p{Nd}]+");

        /// <summary>
        /// True when the option text holds a fixed-option phrase ("Cả A và B", "Tất cả đều
        /// đúng", "None of the above", "Both A and C"), so the option keeps its place; the 0-based
        /// indexes of the options it names by letter (A–M, own label excluded) are added to marks.
        /// </summary>
        public static bool IsFixedPositionOption(string optionText, List<int> marks)
        {
            string text = OptionLabel.Replace((optionText ?? "").Normalize(NormalizationForm.FormC), "", 1);
            string[] tokens = WordToken.Matches(text).Select(m => m.Value.ToLower(CultureInfo.InvariantCulture)).ToArray();
            bool found = All(lk => lk.FixedOptionPhrases).Any(phrase =>
            {
                string[] words = WordToken.Matches(phrase.Normalize(NormalizationForm.FormC).ToLower(CultureInfo.InvariantCulture))
                    .Select(m => m.Value).ToArray();
                for (int i = 0; words.Length > 0 && i + words.Length <= tokens.Length; i++)
                    if (words.SequenceEqual(tokens.Skip(i).Take(words.Length))) return true;
                return false;
            });
            if (!found) return false;
            foreach (string t in tokens)
            {
                if (t.Length == 1 && t[0] >= 'a' && t[0] <= 'm' && !marks.Contains(t[0] - 'a'))
                    marks.Add(t[0] - 'a');
            }
            return true;
        }
    }
}
