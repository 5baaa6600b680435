using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;



namespace PelbeTec.ExamKeywords
{
    // ---- Language keyword set (one per supported language) ----
    public sealed class LanguageKeywords
    {
        /// <summary>
        /// Code, and the word lists declared after it up to NotPartLeads, have no initializer and
        /// stay null until assigned, unlike the lists further down.
        /// </summary>
        public string Code;
        public string[] QuestionWords;
        public string[] PartWords;
        public string[] AnswerWords;
        public string[] SolutionWords;
        public string[] TrueWords;
        public string[] FalseWords;
        /// <summary>
        /// Matched case-sensitively, unlike the comma-split Anywhere tokens, which are compared
        /// case-insensitively.
        /// </summary>
        public string[] NotPartLeads;    // case-sensitive phrase leads that mark "Part" as a non-structural word (e.g. Korean honorifics)
        /// <summary>
        /// Empty by default, so any language that does not set these words simply gets no fallback
        /// context.
        /// </summary>
        public string[] ExerciseWords = new string[0];  // English-only: used as fallback context when Question/Part are missing. Default empty.
        public string[] ReplyWords = new string[0];     // Korean teacher's comment words; default empty for other languages.

        // Choice-label keywords (inline lines stripped as option labels in multiple-choice blocks).
        public string[] ChoiceLineWords = new string[0];

        // Solution-cluster markers for line-level "remove contiguous block" detection:
        // solution lines don't always carry a keyword match; these words widen the matched block.
        public string[] SolutionMarkerExtra = new string[0];

        // Result-section keywords (English: "results" heading is post-review).
        public string[] ResultWords = new string[0];
        // Per-type label keywords (default empty).
        public PartTypeKeys TrueFalse = new PartTypeKeys();
        /// <summary>
        /// Each per-type set is a separate instance, so filling one type's lists leaves the others
        /// empty.
        /// </summary>
        public PartTypeKeys ShortAnswer = new PartTypeKeys();
        public PartTypeKeys Essay = new PartTypeKeys();
        public PartTypeKeys Choice = new PartTypeKeys();

        // Short-answer Anywhere tokens (one word per label).
        public string[] ShortAnswerRaw = new string[0];
        // Keyword family when a question refers to a word that sits unchanged in the text — either just before the blank line or just after.
        public string[] NounsAfter = new string[0];
        public string[] NounsBefore = new string[0];
        public string[] Connectors = new string[0];         // Korean case markers (을/를, 이/가) stripped when extracting a noun after a connector.
        public string[] MatchingPhrases = new string[0];    // matching-style question phrase; trailing comma-term list parsed as left-side options.
        /// <summary>
        /// Holds the phrases before deduplication so the containment check still sees every entry,
        /// while MatchingPhrases may hold fewer.
        /// </summary>
        public string[] MatchingPhrasesRaw = new string[0]; // pre-dedupe for the hasPhrase ⊇ check.
        /// <summary>
        /// The comma-separated terms that follow one of these phrases are read as the options.
        /// </summary>
        public string[] FixedOptionPhrases = new string[0]; // fixed option structure; trailing comma-term list = options.
        public string[] LetterLeads = new string[0];        // single-letter token classification
        public string[] LetterConnectors = new string[0];   // multi-letter split connectors
        public string[] EssayTypeTokens = new string[0];    // question-token markers for the Essay classifier (e.g. English "essay","narrative"; empty elsewhere)
        // Matching-rule columns so EXAM keywords, PARTTYPE
        // headings, and the matchers can be configured per language without rebuilding.
        public string[] ContentHeaders   = new string[0]; // ExamKeywords → between-bundle content boundaries
        public string[] TypeHeaders      = new string[0]; // PartTypeKeys matched patterns (colon, header, or label words)
        /// <summary>
        /// Each entry is one comma-separated label set, so a single string holds a whole ordered
        /// run of labels.
        /// </summary>
        public string[] CodeHeaders      = new string[0]; // 지시문 code sets (e.g. "a,b,c,d", "ㄱ,ㄴ,ㄷ,ㄹ")
        public string[] KeyHeaders       = new string[0]; // Key section keywords
        public string[] FixedHeaders     = new string[0]; // Fixed heading keywords
        public string[] MatchingHeaders  = new string[0]; // Matching heading keywords
    }
}
