/*
 * Builds shuffled multiple-choice test variants and their answer keys from a source document of
 * questions. DoIt first brings the source into one form: a document without a usable question
 * table is converted into one by ConvertHelper, and an existing table has its option markers
 * normalized; it then calls MixTestInTable. That method reads the table rows (column 1 question
 * code, 2 content, 3 key or score, 4 type) and groups them into parts and blocks. It writes an
 * original test, a solution document and a key document, then for each variant reorders questions
 * and options and maps every key through a mix-rule table saved as a spreadsheet. Progress and
 * cancellation go through shared fields (statusText, step, max, isStop, onReport), and dicParts,
 * filled by CalculateQuestionCount, sets how many questions each part takes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using PelbeTec.Words;
using PelbeTec.Words.Drawing;
using PelbeTec.Words.Math;
using PelbeTec.Words.Replacing;
using PelbeTec.Words.Tables;
using PelbeTec.Core;
using PelbeTec.ExamKeywords;

namespace PelbeTec.Core.DocumentEngine.Legacy
{
    /// <summary>
    /// One instance holds the state of a run: the progress fields read by onReport handlers, the
    /// stop flag, dicParts and the result file lists. The static members use none of that state and
    /// work on any document.
    /// </summary>
    public class TestHelper
    {
        /// <summary>
        /// Column index that CalculateQuestionCount reads into strMaMon; that method only handles
        /// tables whose first row has more than five cells, so index 5 exists there.
        /// </summary>
        private int cotMTN = 5;
        /// <summary>
        /// Type column for CalculateQuestionCount. MixTestInTable reads the type from column 4
        /// directly, so a change here must be matched there or the part counts and the part
        /// grouping stop agreeing.
        /// </summary>
        private int cotLoai = 4;
        /// <summary>
        /// Set by Stop and cleared when MixTestInTable starts. The long loops poll it and break,
        /// and while it is set the final spreadsheets, the one-file merge and the success message
        /// are skipped.
        /// </summary>
        private bool isStop = false;
        /// <summary>
        /// Progress text for onReport handlers; it is also reused for the translated error message
        /// when a run fails.
        /// </summary>
        public string statusText = "";
        /// <summary>
        /// step counts the sub-questions written in the current variant; max is the expected total
        /// for the stage: the number of parts while picking questions, the number of key entries
        /// while mixing.
        /// </summary>
        public int step = 0;
        public int max = 0;
        /// <summary>
        /// Part index → number of question rows in that part, filled by CalculateQuestionCount.
        /// MixTestInTable clears it first, folds parts that got no entries into the closest lower
        /// part, and uses each count as that part's quota; an empty dictionary makes rdmText true.
        /// </summary>
        private Dictionary<int, int> dicParts = new Dictionary<int, int>();
        /// <summary>
        /// Set back to true when MixTestInTable starts and to false by its catch block; together
        /// with isStop it decides whether the success message is reported.
        /// </summary>
        public bool isSuccessed = true;
        /// <summary>
        /// MixTestInTable sets it to false when a run starts.
        /// </summary>
        public bool isFinished = true;
        /// <summary>
        /// Stage labels appended as work proceeds; DoIt hands this same list to ConvertHelper, so
        /// the converter's entries appear among these.
        /// </summary>
        public List<string> logs = new List<string>();
        /// <summary>
        /// Cleared when MixTestInTable starts and filled through the alias lsTest; with one-file
        /// output each variant file is added here and, unless the run is stopped, merged into one
        /// document and deleted.
        /// </summary>
        public List<string> ResultTestFiles = new List<string>();
        /// <summary>
        /// Cleared when MixTestInTable starts and filled through the alias lsTestAns, which only
        /// the special-export branch adds to.
        /// </summary>
        public List<string> ResultAnswerFiles = new List<string>();
        /// <summary>
        /// Raised with this instance as sender when the progress fields change; every call site
        /// checks for null first, so running without a handler is allowed.
        /// </summary>
        public EventHandler onReport;
        /// <summary>
        /// Passage codes whose sub-questions are reordered too: "MPR" or "DVT" after trimming,
        /// uppercasing and LegacyShims.ConvertAsc. Blocks with these codes get mixChildren set, and
        /// each variant gives their members a shuffled order.
        /// </summary>
        private static bool IsMixedPrCode(string code)
        {
            string c = LegacyShims.ConvertAsc(code.Trim().ToUpper());
            return c == "MPR" || c == "DVT";
        }

        /// <summary>
        /// Passage codes: "PR" or either mixed form. Unlike IsGroupCode, the input is trimmed and
        /// uppercased before the comparison, so " pr " also counts.
        /// </summary>
        private static bool IsPrCode(string code)
        {
            return LegacyShims.ConvertAsc(code.Trim().ToUpper()) == "PR" || IsMixedPrCode(code);
        }

        /// <summary>
        /// Exact, case-sensitive test for "GR" or "FGR". Most callers pass uppercased codes; the
        /// member scan in MixTestInTable passes trimmed text as written, so a lowercase "gr" there
        /// does not count as a group.
        /// </summary>
        private static bool IsGroupCode(string code)
        {
            return code == "GR" || code == "FGR";
        }

        /// <summary>
        /// Fisher–Yates shuffle of 0..n-1: walking down from the last slot, each slot swaps with a
        /// random slot at or below it. For n = 3, k = 2 draws r from 0..2 and k = 1 draws from
        /// 0..1, so there are 3 × 2 = 6 outcomes, one for each order. With n of 0 or 1 the range
        /// comes back unchanged.
        /// </summary>
        private static int[] ShuffledOrder(int n, Random rand)
        {
            var order = Enumerable.Range(0, n).ToArray();
            for (int k = n - 1; k > 0; k--)
            {
                int r = rand.Next(k + 1);
                int tmp = order[k]; order[k] = order[r]; order[r] = tmp;
            }
            return order;
        }

        /// <summary>
        /// Returns the text without control characters and without the character 0xF02D, or "" for
        /// null. Callers trim the result and compare it with type codes, so a code such as "NH"
        /// followed by control characters from Range.Text still compares equal.
        /// </summary>
        private string RemoveControlChar(string ma)
        {
            if (ma == null) return "";
            char[] chs = ma.ToCharArray();
            string result = "";
            for (int i = 0; i < chs.Length; i++)
            {
                if (!char.IsControl(chs[i]) && chs[i] != (char)0xf02d)
                {
                    result += chs[i];
                }
            }
            return result;
        }

        /// <summary>
        /// Counts the question rows in the first table of doc1 and adds each one to dicParts under
        /// its part index; the return value is the total. Row 0 is taken as the header. With no
        /// table, or a first row of five cells or fewer, nothing is added. dicParts is not cleared
        /// here, so callers clear it first.
        /// </summary>
        private int CalculateQuestionCount(Document doc1)
        {
            int questionCount = 0;
            Node tableList = doc1.GetChild(NodeType.Table, 0, true);
            if (tableList != null)
            {
                var tblSys = (Table)tableList;
                int rowCount = tblSys.Rows.Count;
                // l is the current part. It starts at -1 so that the first header row opens part
                // 0, and a question before any header is placed in part 0 by the check below.
                // isCurPr records whether the latest header was GR or FGR.
                int l = -1;
                bool isCurPr = false;
                if (tblSys.FirstRow.Cells.Count > 5)
                {
                    for (int i = 1; i < rowCount; i++)
                    {
                        var curRow = tblSys.Rows[i];
                        string strMaMon = RemoveControlChar(curRow.Cells[cotMTN].Range.Text).ToLower().Trim();
                        string strLoai = RemoveControlChar(curRow.Cells[cotLoai].Range.Text).ToLower().Trim();
                        // Header types open a new part. Example: rows Q, Q, NH, Q, Q give dicParts
                        // {0: 2, 1: 2} and return 4; rows NH, Q, NH, Q give {0: 1, 1: 1}.
                        if (strLoai == "1" || strLoai == "nh" || strLoai == "gr" || strLoai == "fgr")
                        {
                            l++;
                            isCurPr = strLoai == "gr" || strLoai == "fgr";
                        }
                        else if (strLoai == "pr")
                        {
                            if (!isCurPr)
                            {
                                l++;
                            }
                        }
                        else
                        {
                            questionCount++;
                            if (l < 0)
                            {
                                l = 0;
                            }
                            if (!dicParts.ContainsKey(l))
                            {
                                dicParts.Add(l, 1);
                            }
                            else
                            {
                                dicParts[l] += 1;
                            }
                        }
                    }
                }
            }
            return questionCount;
        }

        /// <summary>
        /// Generates test variants from the source document.
        /// </summary>
        /// <param name="src">The source document containing questions.</param>
        /// <param name="removeTable">Whether to remove tables in output.</param>
        /// <param name="folder">Output folder path.</param>
        /// <param name="templateFile">Template file for tests.</param>
        /// <param name="templateAnswerFile">Template file for answers.</param>
        /// <param name="manageOrg">Managing organization name.</param>
        /// <param name="org">Organization name.</param>
        /// <param name="examTitle">Exam title.</param>
        /// <param name="subject">Subject name.</param>
        /// <param name="duration">Test duration in minutes.</param>
        /// <param name="isOneFileOutput">Whether to output one file.</param>
        /// <param name="resetAtNewSection">Whether question numbering restarts at each section.</param>
        /// <param name="qsTitle">Question title prefix.</param>
        /// <param name="qsSign">Question sign/symbol.</param>
        /// <param name="spaceQ">Space after question number.</param>
        /// <param name="spaceA">Space after answer letter.</param>
        /// <param name="indentA">Indent before answer.</param>
        /// <param name="lineHeight">Line height multiplier.</param>
        /// <param name="testCount">Number of test variants to generate.</param>
        /// <param name="lang">Language code (vi/en).</param>
        /// <param name="testCodes">List of test codes for variants.</param>
        public void DoIt(Document src, bool removeTable, string folder, string templateFile, string templateAnswerFile, string manageOrg, string org, string examTitle, string subject, int duration, bool isOneFileOutput, bool resetAtNewSection, string qsTitle, string qsSign, double spaceQ, double spaceA, double indentA, int lineHeight, int testCount, string lang, List<string> testCodes)
        {
            // ConvertHelper.ConvertBulletToText runs on src before the table and title detection
            // below, so both work on its result.
            logs.Add("convert-bullet");
            ConvertHelper.ConvertBulletToText(src);

            logs.Add("detect-table");
            // resetIndex starts from the caller's choice and is forced on below when several
            // questions numbered 1 are found.
            bool resetIndex = resetAtNewSection;
            string detectedLang = lang;
            // Only the first table anywhere in the document is considered; the two walks below
            // count the nodes around it to decide whether it is used.
            Node tableChild = src.GetChild(NodeType.Table, 0, true);
            if (tableChild != null)
            {
                // The first walk climbs from the table to the root and counts each previous
                // sibling on the way; the second does the same with next siblings. Each walk also
                // adds 1 for its final step. Example: a body holding three paragraphs, the table
                // and two paragraphs, with no siblings above the body, gives 3 + 1 + 2 + 1 = 7.
                int depth = 0;
                Node navCursor = tableChild;
                while (navCursor != null)
                {
                    if (navCursor.PreviousSibling == null && navCursor.ParentNode != null)
                    {
                        navCursor = navCursor.ParentNode;
                    }
                    else
                    {
                        navCursor = navCursor.PreviousSibling;
                        depth++;
                    }
                }
                navCursor = tableChild;
                while (navCursor != null)
                {
                    if (navCursor.NextSibling == null && navCursor.ParentNode != null)
                    {
                        navCursor = navCursor.ParentNode;
                    }
                    else
                    {
                        navCursor = navCursor.NextSibling;
                        depth++;
                    }
                }
                // Above 20 the table is dropped and the plain-text path below runs, the same as
                // for a document without a table.
                if (depth > 20)
                {
                    tableChild = null;
                }
            }
            // The plain-text path also runs for a table whose first row has fewer than five cells,
            // since MixTestInTable reads cells up to index 4.
            if (tableChild == null || ((Table)tableChild).FirstRow.Cells.Count < 5)
            {
                // The title word is chosen by trying candidates in order: "Câu", "Câu hỏi",
                // "Question", the words known to WordKeywords, then an empty title. Each pattern
                // needs the word at the start of a trimmed paragraph, then one or more spaces,
                // non-breaking spaces, tabs or '|' characters, then a digit.
                string question = "Câu";
                string titleMatch = "[ |\u00A0|\\s|\t]+[0-9]";
                Regex tmpReg = new Regex("^" + question + titleMatch);
                Paragraph para = FindRange(src, tmpReg);
                if (para == null)
                {
                    // "Câu hỏi 1" fails the first pattern because 'h' follows "Câu ", so the
                    // longer word needs its own try.
                    question = "Câu hỏi";
                    tmpReg = new Regex("^" + question + titleMatch);
                    para = FindRange(src, tmpReg);
                }
                // detectedLang becomes "vi" when one of the first two words matched and "en"
                // otherwise, including when "Question" is not found either.
                if (para == null)
                {
                    question = "Question";
                    tmpReg = new Regex("^" + question + titleMatch);
                    para = FindRange(src, tmpReg);
                    detectedLang = "en";
                }
                else
                {
                    detectedLang = "vi";
                }
                // The detected language replaces lang only when lang is empty, "vi" or "en". Any
                // other code from the caller is kept for the translations, while detectedLang is
                // still passed on as contentLang to pick the option patterns.
                if (string.IsNullOrEmpty(lang) || lang == "vi" || lang == "en")
                {
                    lang = detectedLang;
                }
                if (para == null)
                {
                    // FindOtherQuestionTitle returns the word as it is spelled in the document, so
                    // the conversion and the count below use that spelling.
                    string alt = FindOtherQuestionTitle(src);
                    if (alt != null)
                    {
                        question = alt;
                        para = FindRange(src, new Regex("^" + WordKeywords.TitleNumberPattern(alt), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));
                    }
                }
                if (para == null)
                {
                    question = "";
                    tmpReg = new Regex("^" + question + titleMatch);
                    para = FindRange(src, tmpReg);
                }
                else
                {
                    // More than one question numbered 1 under the chosen title means the numbering
                    // restarts within the document, so resetIndex is forced on whatever
                    // resetAtNewSection said.
                    if (CountFirstQuestions(src, question) > 1)
                    {
                        resetIndex = true;
                    }
                }
                logs.Add("convert to table");
                // src is rebound to the document that ConvertDeThi returns, so MixTestInTable
                // reads the generated table; the converter shares the logs list.
                src = new ConvertHelper { logs = logs }.ConvertDeThi(src, question, 0, ".", lang);
            }
            else
            {
                logs.Add("replace enter table");
                // An existing table of five or more columns is used as it is; only the option
                // markers in column 2 of each data row are rewritten, row 0 being the header.
                var tbl = (Table)tableChild;
                for (int i = 1; i < tbl.Rows.Count; i++)
                {
                    Cell cell = tbl.Rows[i].Cells[2];
                    // For each letter A to E, every spelling of a marker made of "&l" or "&p", an
                    // optional tab or one to three spaces, an optional '#', and "X." is rewritten
                    // to the compact "&pX." or "&p#X.", matching case.
                    for (char c = 'A'; c <= 'E'; c++)
                    {
                        cell.Range.Replace($"&l{c}.", $"&p{c}.", new FindReplaceOptions { MatchCase = true });
                        cell.Range.Replace($"&l\t{c}.", $"&p{c}.", new FindReplaceOptions { MatchCase = true });
                        cell.Range.Replace($"&p\t{c}.", $"&p{c}.", new FindReplaceOptions { MatchCase = true });
                        cell.Range.Replace($"&p {c}.", $"&p{c}.", new FindReplaceOptions { MatchCase = true });
                        cell.Range.Replace($"&p  {c}.", $"&p{c}.", new FindReplaceOptions { MatchCase = true });
                        cell.Range.Replace($"&p   {c}.", $"&p{c}.", new FindReplaceOptions { MatchCase = true });
                        cell.Range.Replace($"&l#{c}.", $"&p#{c}.", new FindReplaceOptions { MatchCase = true });
                        cell.Range.Replace($"&l\t#{c}.", $"&p#{c}.", new FindReplaceOptions { MatchCase = true });
                        cell.Range.Replace($"&p\t#{c}.", $"&p#{c}.", new FindReplaceOptions { MatchCase = true });
                        cell.Range.Replace($"&p #{c}.", $"&p#{c}.", new FindReplaceOptions { MatchCase = true });
                        cell.Range.Replace($"&p  #{c}.", $"&p#{c}.", new FindReplaceOptions { MatchCase = true });
                        cell.Range.Replace($"&p   #{c}.", $"&p#{c}.", new FindReplaceOptions { MatchCase = true });
                    }
                    // Options B to E that follow a tab plus at most one whitespace character, or
                    // exactly three spaces, get "&p" put in front; the '#' forms further down are
                    // treated the same way. A has no rule of this kind.
                    cell.Range.Replace(new Regex("\t\\s?B\\."), "&pB.", new FindReplaceOptions { MatchCase = true });
                    cell.Range.Replace(new Regex("\t\\s?C\\."), "&pC.", new FindReplaceOptions { MatchCase = true });
                    cell.Range.Replace(new Regex("\t\\s?D\\."), "&pD.", new FindReplaceOptions { MatchCase = true });
                    cell.Range.Replace(new Regex("\t\\s?E\\."), "&pE.", new FindReplaceOptions { MatchCase = true });
                    cell.Range.Replace(new Regex("   B\\."), "&pB.", new FindReplaceOptions { MatchCase = true });
                    cell.Range.Replace(new Regex("   C\\."), "&pC.", new FindReplaceOptions { MatchCase = true });
                    cell.Range.Replace(new Regex("   D\\."), "&pD.", new FindReplaceOptions { MatchCase = true });
                    cell.Range.Replace(new Regex("   E\\."), "&pE.", new FindReplaceOptions { MatchCase = true });
                    cell.Range.Replace(new Regex("\t\\s?#B\\."), "&p#B.", new FindReplaceOptions { MatchCase = true });
                    cell.Range.Replace(new Regex("\t\\s?#C\\."), "&p#C.", new FindReplaceOptions { MatchCase = true });
                    cell.Range.Replace(new Regex("\t\\s?#D\\."), "&p#D.", new FindReplaceOptions { MatchCase = true });
                    cell.Range.Replace(new Regex("\t\\s?#E\\."), "&p#E.", new FindReplaceOptions { MatchCase = true });
                    cell.Range.Replace(new Regex("   #B\\."), "&p#B.", new FindReplaceOptions { MatchCase = true });
                    cell.Range.Replace(new Regex("   #C\\."), "&p#C.", new FindReplaceOptions { MatchCase = true });
                    cell.Range.Replace(new Regex("   #D\\."), "&p#D.", new FindReplaceOptions { MatchCase = true });
                    cell.Range.Replace(new Regex("   #E\\."), "&p#E.", new FindReplaceOptions { MatchCase = true });
                }
            }

            // In the table path detectedLang equals the caller's lang; in the text path it is the
            // language of the title that was found. Either way it becomes contentLang, which picks
            // the option patterns.
            MixTestInTable(src, removeTable, folder, templateFile, templateAnswerFile,
                manageOrg, org, examTitle, subject, duration, isOneFileOutput,
                qsTitle, qsSign,
                spaceQ, spaceA, indentA, lineHeight, testCount, resetIndex,
                lang, testCodes, detectedLang);
        }

        /// <summary>
        /// Stops the generation process.
        /// </summary>
        public void Stop()
        {
            // Only sets the flag, which the running generation reads at its loop checks; a
            // document call already in progress is not interrupted.
            isStop = true;
        }

        /// <summary>
        /// Mixes test questions in a table and creates variant documents.
        /// </summary>
        /// <param name="docSourceQuestions">Source document containing questions.</param>
        /// <param name="removeTable">Whether to remove tables in output.</param>
        /// <param name="folder">Output folder path.</param>
        /// <param name="templateFile">Template file for tests.</param>
        /// <param name="templateAnswerFile">Template file for answers.</param>
        /// <param name="manageOrg">Managing organization name.</param>
        /// <param name="org">Organization name.</param>
        /// <param name="examTitle">Exam title.</param>
        /// <param name="subject">Subject name.</param>
        /// <param name="duration">Test duration in minutes.</param>
        /// <param name="isOneFileOutput">Whether to output one file.</param>
        /// <param name="qsTitle">Question title.</param>
        /// <param name="qsSign">Question sign/symbol.</param>
        /// <param name="spaceQ">Space after question number in pixels.</param>
        /// <param name="spaceA">Space after answer.</param>
        /// <param name="indentA">Indent before answer.</param>
        /// <param name="lineHeight">Line height multiplier.</param>
        /// <param name="testCount">Number of test variants.</param>
        /// <param name="resetIndex">Whether to reset question index.</param>
        /// <param name="lang">Language code.</param>
        /// <param name="testCodes">List of test codes.</param>
        /// <param name="contentLang">Content language code.</param>
        public void MixTestInTable(Document docSourceQuestions, bool removeTable, string folder,
            string templateFile, string templateAnswerFile, string manageOrg, string org, string examTitle, string subject, int duration, bool isOneFileOutput,
            string qsTitle, string qsSign,
            double spaceQ, double spaceA, double indentA, int lineHeight, int testCount, bool resetIndex,
            string lang, List<string> testCodes, string contentLang = null)
        {
            // Works in three stages: source rows are grouped into parts and blocks; questions are
            // picked and written to the original test (docCur), the solution document (doc1) and
            // the key document (doc2); then testCount variants reorder the picks. i2 is 0, so
            // asciiStart below is 65, the code of 'A'.
            int i2 = 0;
            if (contentLang == null)
            {
                contentLang = lang;
            }
            // The flags are reset at the start, so a Stop set before this point is cleared.
            isStop = false;
            isSuccessed = true;
            isFinished = false;
            int testCode1 = 0;
            Document docCur = null;
            Document doc2 = null;
            Document docTest = null;
            Document doc1 = null;

            // The lists are cleared, then aliased as lsTest and lsTestAns; adding through an alias
            // adds to the public field, so callers see the same paths.
            ResultTestFiles.Clear();
            ResultAnswerFiles.Clear();
            List<string> lsTest = ResultTestFiles;
            List<string> lsTestAns = ResultAnswerFiles;

            int testIndex = 1;
            try
            {
                // dicParts is rebuilt from docSourceQuestions on every run; its counts become the
                // per-part quotas of the picking loop.
                dicParts.Clear();
                logs.Add("calculate question count");
                CalculateQuestionCount(docSourceQuestions);

                // The pattern is lowercased below, so the "[A-Z]" classes become "[a-z]". It
                // matches options such as "cả A và B", whose letters decide which options must
                // keep their position.
                string strMixPattern = contentLang == "vi"
                    ? "(cả|các|phương án|đáp án).+([A-Z])[ ,&].*?([A-Z])[ ,&]?.*?([A-Z]?)"
                    : "(all|answer).+([A-Z])[ ,&].*?([A-Z])[ ,&]?.*?([A-Z]?)";
                // Matches options that refer to all of the others; such an option keeps its
                // position when the options are shuffled.
                string strAllAnswer = contentLang == "vi"
                    ? "tất.*(phương|đáp)\\sán|các.*(phương|đáp)\\sán.*trên|cả.*(phương|đáp)\\sán|cả.*(phương|đáp)\\sán.*đều.*"
                    : "All.*(above|others)";
                // Only the mix pattern is lowercased; rgStringAllAnswer is used as written.
                var rgMixCharAnswer = new Regex(strMixPattern.ToLower());
                var rgStringAllAnswer = new Regex(strAllAnswer);
                string strQuestion = qsTitle;
                string strSign = qsSign;
                // A non-empty title gets one trailing space so the number stands apart: "Câu"
                // becomes "Câu " and the first number prints as "Câu 1". An empty title prints the
                // number alone.
                if (strQuestion.Trim().Length > 0 && strQuestion[strQuestion.Length - 1] != ' ')
                {
                    strQuestion += " ";
                }
                // numberingStyle 0 makes strAnswerSpace ".", so options are looked for as "A.",
                // "B." and so on. countQuest 1 makes start 1, so the loop over r below runs once,
                // with r = 1.
                int numberingStyle = 0;
                int asciiStart = i2 < 2 ? 65 : 97;
                int countCur = testCount;
                int countQuest = 1;
                string strAnswerSpace = numberingStyle % 2 == 0 ? "." : ")";
                // rdmText is true only when no parts were counted; then blocks stay whole and
                // every variant shuffles all entries across the whole test instead of within
                // parts.
                bool rdmText = dicParts.Count < 1;
                // Parts opened by an FGR header; their entries are picked in source order and are
                // not shuffled in any variant.
                HashSet<int> fgrParts = new HashSet<int>();
                bool isSpecialExport = false;
                int start = countQuest;

                Paragraph paraPosition;

                StringBuilder sbReport = new StringBuilder();
                List<string> lsHadReportItem = new List<string>();
                // HTML report of keys that could not be mapped: a table headed by question code
                // and error, one row per problem key. lsHadReportItem keeps the same key text from
                // being reported twice, and the closing tags are appended at the end only when a
                // row was added.
                sbReport.Append("<html><head><meta charset='utf-8'/><style>.cell-h-l{border:1px solid #000} .cell-h{border-top:1px solid #000;border-bottom:1px solid #000;border-right:1px solid #000} .cell-l{border-bottom:1px solid #000;border-right:1px solid #000;border-left:1px solid #000} .cell{border-bottom:1px solid #000;border-right:1px solid #000}</style></head><body><table style='width:100%'><tr><th class='cell-h-l'>" + LegacyShims.Translate("question_code", lang) + "</th><th class='cell-h'>" + LegacyShims.Translate("error", lang) + "</th></tr>");

                List<string> rdmDetailArr = new List<string>();
                List<string> rdmAnswerLevel = new List<string>();
                DataTable dtResultH = null;
                DataTable dtAnswerKeys = null;
                Dictionary<int, int> mapFgrStart = new Dictionary<int, int>();
                List<string> lsAllDiemDT = new List<string>();
                List<string> lsGroupDiem = new List<string>();
                List<string> lsAnwserDiem = new List<string>();

                // sectBreak, sectAnsContent, sectContent and sectRun are the nodes that followed
                // the content placeholder in docCur, doc1, doc2 and each variant. New content is
                // inserted before them; when the placeholder was the last node they are null, and
                // AddParagraph and ImportNode then append.
                Node sectBreak, sectContent, sectAnsContent, sectRun;
                int firstTest = 1;
                // Keys, the solution document and the spreadsheets go to a subfolder of folder,
                // named by the translated "answer_key" text and created when missing.
                string folderAnswerKeys = Path.Combine(folder.ToString(), LegacyShims.Translate("answer_key", lang));
                if (!Directory.Exists(folderAnswerKeys)) Directory.CreateDirectory(folderAnswerKeys);

                // Seeded from the millisecond part of the clock, a value from 0 to 999; every
                // random choice of the run (picks, question orders, option swaps) draws from this
                // one generator.
                Random rand = new Random(DateTime.Now.Millisecond);
                // Index into testCodes over all variants. When the caller's codes run out, codes
                // are made from testCode1: codes ["101", "102"] with testCount 3 give 101, 102 and
                // 003.
                int roundRobinIndex = 0;
                for (int r = firstTest; r < firstTest + start; r++)
                {
                    logs.Add("BatDau:" + r);
                    // One row per numbered question of each variant, the rows of all variants kept
                    // in order. After mixing, CAUTRON holds the question's position in the
                    // variant, CAUHOI its number in the original test, and TRONCLk the original
                    // letter of the option shown in slot k; the variant keys are derived from
                    // these rows.
                    DataTable dtMixRule = new DataTable();
                    dtMixRule.Columns.Add("MAMON").Caption = LegacyShims.Translate("subject_col", lang);
                    dtMixRule.Columns.Add("MADE").Caption = LegacyShims.Translate("test_col", lang);
                    dtMixRule.Columns.Add("CAUHOI").Caption = LegacyShims.Translate("mixed_question_col", lang);
                    dtMixRule.Columns.Add("CAUTRON").Caption = LegacyShims.Translate("question_col", lang);
                    dtMixRule.Columns.Add("TRONCL1").Caption = LegacyShims.Translate("mixed_answer_col1", lang);
                    dtMixRule.Columns.Add("TRONCL2").Caption = LegacyShims.Translate("mixed_answer_col2", lang);
                    dtMixRule.Columns.Add("TRONCL3").Caption = LegacyShims.Translate("mixed_answer_col3", lang);
                    dtMixRule.Columns.Add("TRONCL4").Caption = LegacyShims.Translate("mixed_answer_col4", lang);
                    dtMixRule.Columns.Add("TRONCL5").Caption = LegacyShims.Translate("mixed_answer_col5", lang);
                    dtMixRule.Columns.Add("TRONCL6").Caption = LegacyShims.Translate("mixed_answer_col6", lang);
                    dtMixRule.Columns.Add("TRONCL7").Caption = LegacyShims.Translate("mixed_answer_col7", lang);
                    dtMixRule.Columns.Add("TRONCL8").Caption = LegacyShims.Translate("mixed_answer_col8", lang);
                    // Key of the original test: one row per numbered question, numbered 1, 2, … in
                    // the order picked.
                    DataTable dtAnswerPerCode = new DataTable();
                    dtAnswerPerCode.Columns.Add("MAMON").Caption = LegacyShims.Translate("subject_col", lang);
                    dtAnswerPerCode.Columns.Add("CAUHOI").Caption = LegacyShims.Translate("question_col", lang);
                    dtAnswerPerCode.Columns.Add("DAPAN").Caption = LegacyShims.Translate("correct_col", lang);
                    List<string> sourceAnsSelected = new List<string>();

                    if (isStop)
                    {
                        break;
                    }

                    List<string> lsChucaiOneTest = new List<string>();
                    // The original test starts as a fresh copy of templateFile; an existing file
                    // is deleted first because File.Copy without overwrite throws when the target
                    // exists.
                    string strFileCur = Path.Combine(folder.ToString(), LegacyShims.Translate("original_test", lang) + r.ToString() + ".docx");
                    if (File.Exists(strFileCur))
                    {
                        File.Delete(strFileCur);
                    }
                    File.Copy(templateFile, strFileCur);

                    // docCur and doc1 are opened from the same copied file. docCur becomes the
                    // original test and doc1 becomes the solution document saved at the end of the test.
                    docCur = new Document(strFileCur);

                    doc1 = new Document(strFileCur);
                    // The key document is copied the same way from templateAnswerFile into
                    // folderAnswerKeys.
                    string strFileAnswerKeys = Path.Combine(folderAnswerKeys.ToString(), LegacyShims.Translate("original_test_key", lang) + r.ToString() + ".docx");
                    if (File.Exists(strFileAnswerKeys.ToString()))
                    {
                        File.Delete(strFileAnswerKeys.ToString());
                    }
                    File.Copy(templateAnswerFile, strFileAnswerKeys.ToString());

                    doc2 = new Document(strFileAnswerKeys);
                    if (isSpecialExport)
                    {
                        lsTest.Add(strFileCur);
                        lsTestAns.Add(strFileAnswerKeys.ToString());
                    }
                    // r = 1 gives the code "001": FixLength puts the prefix 0 and one padding zero
                    // before "1".
                    string strThisCode = FixLength(r.ToString(), 3, 0, new List<int>());
                    CompositeNode compositeNode = GetBody(docCur);
                    // Each value has two placeholder spellings, and isWholeStory also searches the
                    // first section's primary header and footer. docCur, doc1, doc2 and every
                    // variant receive the same set, each variant with its own code.
                    ReplaceAll(docCur, "{MADE}", strThisCode, true);
                    ReplaceAll(docCur, "{CODE}", strThisCode, true);
                    ReplaceAll(docCur, "{DURATION}", duration.ToString(), true);
                    ReplaceAll(docCur, "{THOI_GIAN}", duration.ToString(), true);
                    ReplaceAll(docCur, "{ORGANIZATION}", org, true);
                    ReplaceAll(docCur, "{PARENT_ORG}", manageOrg, true);
                    ReplaceAll(docCur, "{DON_VI}", org, true);
                    ReplaceAll(docCur, "{BO_QUAN_LY}", manageOrg, true);
                    ReplaceAll(docCur, "{SUBJECT}", subject, true);
                    ReplaceAll(docCur, "{MON_THI}", subject, true);
                    ReplaceAll(docCur, "{TITLE}", examTitle, true);
                    ReplaceAll(docCur, "{KY_THI}", examTitle, true);
                    // Content goes where the {NOIDUNG} or {CONTENT} paragraph was: its parent and
                    // next sibling are kept as insertion points, then the placeholder is removed.
                    // A template with neither leaves paraPosition null, the dereference throws,
                    // and the outer catch marks the run as failed.
                    paraPosition = GetParagraph(docCur, "{NOIDUNG}");
                    if (paraPosition == null) paraPosition = GetParagraph(docCur, "{CONTENT}");
                    compositeNode = paraPosition.ParentNode;
                    sectBreak = paraPosition.NextSibling;
                    paraPosition.Remove();

                    CompositeNode compositeNodeKey = GetBody(doc1);
                    ReplaceAll(doc1, "{MADE}", strThisCode, true);
                    ReplaceAll(doc1, "{CODE}", strThisCode, true);
                    ReplaceAll(doc1, "{DURATION}", duration.ToString(), true);
                    ReplaceAll(doc1, "{THOI_GIAN}", duration.ToString(), true);
                    ReplaceAll(doc1, "{ORGANIZATION}", org, true);
                    ReplaceAll(doc1, "{PARENT_ORG}", manageOrg, true);
                    ReplaceAll(doc1, "{DON_VI}", org, true);
                    ReplaceAll(doc1, "{BO_QUAN_LY}", manageOrg, true);
                    ReplaceAll(doc1, "{SUBJECT}", subject, true);
                    ReplaceAll(doc1, "{MON_THI}", subject, true);
                    ReplaceAll(doc1, "{TITLE}", examTitle, true);
                    ReplaceAll(doc1, "{KY_THI}", examTitle, true);

                    paraPosition = GetParagraph(doc1, "{NOIDUNG}");
                    if (paraPosition == null) paraPosition = GetParagraph(doc1, "{CONTENT}");
                    compositeNodeKey = paraPosition.ParentNode;
                    sectAnsContent = paraPosition.NextSibling;
                    paraPosition.Remove();



                    // Part → entries picked for the original test, in the order picked; every
                    // variant copies and reorders these lists.
                    Dictionary<int, List<QuestionRange>> rdmAnswerIndex = new Dictionary<int, List<QuestionRange>>();
                    int id = 0;
                    // questionIndex counts the numbered questions written to the original test;
                    // their printed number is questionIndex + testIndex - 1.
                    int questionIndex = 0;
                    statusText = string.Format(LegacyShims.Translate("select_question_test", lang), r.ToString());
                    step = 0;
                    // While questions are picked, max is the number of parts and step stays at 0.
                    max = dicParts.Count;
                    if (onReport != null) onReport(this, new EventArgs());

                    ReplaceAll(doc2, "{MADE}", strThisCode, true);
                    ReplaceAll(doc2, "{CODE}", strThisCode, true);
                    ReplaceAll(doc2, "{DURATION}", duration.ToString(), true);
                    ReplaceAll(doc2, "{THOI_GIAN}", duration.ToString(), true);
                    ReplaceAll(doc2, "{ORGANIZATION}", org, true);
                    ReplaceAll(doc2, "{PARENT_ORG}", manageOrg, true);
                    ReplaceAll(doc2, "{DON_VI}", org, true);
                    ReplaceAll(doc2, "{BO_QUAN_LY}", manageOrg, true);
                    ReplaceAll(doc2, "{SUBJECT}", subject, true);
                    ReplaceAll(doc2, "{MON_THI}", subject, true);
                    ReplaceAll(doc2, "{TITLE}", examTitle, true);
                    ReplaceAll(doc2, "{KY_THI}", examTitle, true);
                    paraPosition = GetParagraph(doc2, "{NOIDUNG}");
                    if (paraPosition == null) paraPosition = GetParagraph(doc2, "{CONTENT}");
                    CompositeNode docAnswerCom = paraPosition.ParentNode;
                    sectContent = paraPosition.NextSibling;
                    paraPosition.Remove();

                    // Key table in doc2: a bold, centred header row of three cells (number, key,
                    // score), then one row per source row of every picked entry. The first and
                    // third columns get width 40 and the table spans the full width.
                    Table tblB = new Table(doc2);
                    docAnswerCom.InsertBefore(tblB, sectContent);
                    var newRow = new Row(doc2);
                    tblB.Rows.Add(newRow);
                    AddCells(newRow, 3);

                    paraPosition = (Paragraph)newRow.Cells[0].FirstChild;
                    ((Run)paraPosition.FirstChild).Text = LegacyShims.Translate("question_col_index", lang);
                    paraPosition.ParagraphFormat.Style.Font.Bold = true;
                    paraPosition.ParagraphFormat.Alignment = ParagraphAlignment.Center;

                    paraPosition = (Paragraph)newRow.Cells[1].FirstChild;
                    ((Run)paraPosition.FirstChild).Text = LegacyShims.Translate("correct_col_label", lang);
                    paraPosition.ParagraphFormat.Style.Font.Bold = true;
                    paraPosition.ParagraphFormat.Alignment = ParagraphAlignment.Center;

                    paraPosition = (Paragraph)newRow.Cells[2].FirstChild;
                    ((Run)paraPosition.FirstChild).Text = LegacyShims.Translate("score", lang);
                    paraPosition.ParagraphFormat.Style.Font.Bold = true;
                    paraPosition.ParagraphFormat.Alignment = ParagraphAlignment.Center;

                    BorderCell(newRow.Cells[0]);
                    BorderCell(newRow.Cells[1]);
                    BorderCell(newRow.Cells[2]);

                    newRow.Cells[0].CellFormat.Width = 40;
                    newRow.Cells[2].CellFormat.Width = 40;
                    tblB.PreferredWidth = PreferredWidth.FromPercent(100);

                    List<string[]> ans = new List<string[]>();
                    Dictionary<string, List<string>> headAnswers = new Dictionary<string, List<string>>();
                    // questionIndex is still 0 here, so testIndex becomes 1, its value either way.
                    if (resetIndex)
                    {
                        testIndex = -questionIndex + 1;
                    }

                    List<string> rdmSaved = new List<string>();
                    // The first table of the source body; with no table no entries are gathered
                    // and no part has anything to pick.
                    Node sourceTable = GetBody(docSourceQuestions).GetChild(NodeType.Table, 0, true);// Nếu không có bảng thì để nguyên
                    // Part → entries, each an object array: [0] first row, [1] last row, [2]
                    // question code from column 1, [3] "1", [4] kytu (empty), [5] type code, and
                    // for blocks [6] the member types. A single question has [0] == [1]; a block
                    // spans its header through its last member or closing row.
                    Dictionary<int, List<object[]>> questions = new Dictionary<int, List<object[]>>();

                    Table tblMain = null;
                    int trueAnswerCount = 0;
                    int fillAnswerCount = 0;
                    int totalAnswers = 0;
                    logs.Add("Lay danh sach cau hoi");
                    // Part → score text from column 3 of the part's header row; a non-blank value
                    // overrides every per-question score in that part.
                    Dictionary<int, string> rdmScore = new Dictionary<int, string>();
                    if (sourceTable != null)
                    {
                        tblMain = (Table)sourceTable;
                        int rowCount1 = tblMain.Rows.Count;
                        int numberPart = -1;
                        for (int j = 1; j < rowCount1; j++)
                        {
                            Row drValues = tblMain.Rows[j];
                            if (isStop) break;
                            // Rows whose first cell continues a vertical merge belong to the row
                            // above; ParseQuestionContent adds their column 2 content to that
                            // question's answer part.
                            if (drValues.Cells[0].CellFormat.VerticalMerge == CellMerge.Previous)
                            {
                                continue;
                            }
                            string strMa = RemoveControlChar(drValues.Cells[1].Range.Text).Trim();
                            string strLoai = "";
                            string kytu = "";
                            // Types are compared after trimming, uppercasing and
                            // LegacyShims.ConvertAsc, so a lowercase "nh" in the table still opens
                            // a part.
                            strLoai = LegacyShims.ConvertAsc(RemoveControlChar(drValues.Cells[4].Range.Text).Trim().ToUpper());
                            // A header row opens a new part and stores its score text. That score
                            // overrides per-question scores.
                            if (strLoai == "1" || strLoai == "NH" || IsGroupCode(strLoai) || IsPrCode(strLoai))
                            {
                                numberPart++;
                                if (strLoai == "FGR")
                                {
                                    fgrParts.Add(numberPart);
                                }
                                rdmScore[numberPart] = RemoveControlChar(drValues.Cells[3].Range.Text).Trim();
                            }
                            else if (numberPart < 0)
                            {
                                numberPart = 0;
                            }

                            // DS/TF and DT/FILL counts feed the default score calculation below.
                            if (strLoai == "DS" || strLoai == "TF")
                            {
                                trueAnswerCount++;
                            }
                            else if (strLoai == "DT" || strLoai == "FILL")
                            {
                                fillAnswerCount++;
                            }

                            if (!questions.ContainsKey(numberPart))
                            {
                                questions.Add(numberPart, new List<object[]>());
                            }
                            if (strLoai != "0" && strLoai != "1" && strLoai != "NH" && !IsPrCode(strLoai) && strLoai != "KT" && !IsGroupCode(strLoai) && strLoai != "END")
                            {
                                // Normal question
                                questions[numberPart].Add(new object[] { j, j, strMa, "1", kytu, strLoai });
                                totalAnswers++;
                            }
                            else if (strLoai == "1" || strLoai == "NH" || IsGroupCode(strLoai) || IsPrCode(strLoai))
                            {
                                int nextRow = j + 1;
                                bool keepWhole = IsPrCode(strLoai);
                                var memberTypes = new List<string>();
                                for (; nextRow < tblMain.Rows.Count; nextRow++)
                                {
                                    drValues = tblMain.Rows[nextRow];
                                    string memberValue = RemoveControlChar(drValues.Cells[4].Range.Text).Trim();
                                    memberTypes.Add(LegacyShims.ConvertAsc(memberValue.Trim()));
                                    if (memberValue == "0" || memberValue == "KT" || memberValue == "END")
                                    {
                                        keepWhole = true;
                                        // A closing row is taken into the group. The nextRow++
                                        // then the nextRow-- after the loop leave nextRow on the
                                        // closing row itself.
                                        nextRow++;
                                        break;
                                    }
                                    if (memberValue == "1" || memberValue == "NH" || IsGroupCode(memberValue) || IsPrCode(memberValue))
                                    {
                                        // A following header is not part of this group, so
                                        // nextRow-- after the loop steps back to the last member.
                                        break;
                                    }
                                }
                                nextRow--;
                                if (keepWhole | rdmText)
                                {
                                    questions[numberPart].Add(new object[] { j, nextRow, strMa, "1", kytu, strLoai, memberTypes });
                                    totalAnswers += nextRow - j - 1;
                                }
                                else
                                {
                                    // Records the header row of the first unpacked group in each
                                    // part. The header text is printed above the part's questions.
                                    if (!mapFgrStart.ContainsKey(numberPart))
                                        mapFgrStart.Add(numberPart, j);
                                    for (int prIdx = j + 1; prIdx <= nextRow; prIdx++)
                                    {
                                        if (tblMain.Rows[prIdx].Cells[0].CellFormat.VerticalMerge == CellMerge.Previous) continue;
                                        strLoai = LegacyShims.ConvertAsc(RemoveControlChar(tblMain.Rows[prIdx].Cells[4].Range.Text).Trim().ToUpper());
                                        strMa = RemoveControlChar(tblMain.Rows[prIdx].Cells[1].Range.Text).Trim();
                                        questions[numberPart].Add(new object[] { prIdx, prIdx, strMa, "1", kytu, strLoai });
                                        totalAnswers++;
                                    }
                                    int nd = nextRow + 1;
                                    while (nd < tblMain.Rows.Count)
                                    {
                                        string ndType = LegacyShims.ConvertAsc(RemoveControlChar(tblMain.Rows[nd].Cells[4].Range.Text).Trim().ToUpper());
                                        if (!IsPrCode(ndType))
                                        {
                                            break;
                                        }
                                        string ndMa = RemoveControlChar(tblMain.Rows[nd].Cells[1].Range.Text).Trim();
                                        int ndEnd = nd + 1;
                                        var ndMemberTypes = new List<string>();
                                        while (ndEnd < tblMain.Rows.Count)
                                        {
                                            string ndMember = LegacyShims.ConvertAsc(RemoveControlChar(tblMain.Rows[ndEnd].Cells[4].Range.Text).Trim().ToUpper());
                                            if (ndMember == "1" || ndMember == "NH" || IsGroupCode(ndMember) || IsPrCode(ndMember))
                                            {
                                                break;
                                            }
                                            ndMemberTypes.Add(ndMember);
                                            ndEnd++;
                                            if (ndMember == "0" || ndMember == "KT" || ndMember == "END")
                                            {
                                                break;
                                            }
                                        }
                                        ndEnd--;
                                        questions[numberPart].Add(new object[] { nd, ndEnd, ndMa, "1", kytu, ndType, ndMemberTypes });
                                        totalAnswers += ndEnd - nd;
                                        nextRow = ndEnd;
                                        nd = ndEnd + 1;
                                    }
                                }
                                j = nextRow;
                            }
                            else
                            {
                                // Normal question with kind=0
                                strLoai = RemoveControlChar(drValues.Cells[4].Range.Text).Trim();
                                questions[numberPart].Add(new object[] { j, j, strMa, "1", kytu, strLoai });
                                totalAnswers++;
                            }
                        }
                    }
                    List<int> removeChilds = new List<int>();
                    foreach (int key in dicParts.Keys)
                    {
                        if (!questions.ContainsKey(key))
                        {
                            removeChilds.Add(key);
                        }
                    }
                    removeChilds.Sort();
                    foreach (int removedPart in removeChilds)
                    {
                        int ix = -1;
                        foreach (int key in dicParts.Keys)
                        {
                            if (key < removedPart && questions.ContainsKey(key))
                            {
                                ix = key;
                            }
                        }
                        if (ix >= 0)
                        {
                            dicParts[ix] = dicParts[ix] + dicParts[removedPart];
                        }
                        dicParts.Remove(removedPart);
                    }
                    string minScore = "1";
                    string validScores = "0 0.25 0.5 1";
                    string fillScore = "0.5";
                    if (trueAnswerCount > 0)
                    {
                        double avgTrueAnswers = trueAnswerCount + fillAnswerCount * 0.5;
                        if (avgTrueAnswers < 10)
                        {
                            double rate = (10 - avgTrueAnswers) / (totalAnswers - trueAnswerCount - fillAnswerCount);
                            minScore = rate.ToString();
                        }
                        else
                        {
                            minScore = "0.25";
                        }
                    }

                    // Scan question section
                    foreach (int cs in dicParts.Keys)
                    {
                        rdmAnswerIndex.Add(cs, new List<QuestionRange>());
                        statusText = string.Format(LegacyShims.Translate("select_part_question", lang), r.ToString(), (cs + 1).ToString());
                        logs.Add(statusText);
                        if (onReport != null) onReport(this, new EventArgs());
                        int maxQuestions = dicParts[cs];
                        int questionCount = 0;
                        if (questions.ContainsKey(cs))
                        {
                            foreach (object[] question in questions[cs])
                            {
                                int questionCount1 = (int)question[1] - (int)question[0] + 1;
                                if (questionCount1 > 1)
                                {
                                    questionCount1--;
                                }
                                questionCount += questionCount1;
                            }
                        }
                        List<int> indexLeft = new List<int>();
                        for (int l = 0; l < questions[cs].Count; l++)
                        {
                            indexLeft.Add(l);
                        }
                        List<int> saveQuestion = new List<int>();
                        List<int> detailQuestion = new List<int>();
                        List<int> detailDiem = new List<int>();
                        for (int l = 0; l < questions[cs].Count; l++)
                        {
                            object[] objQuestion = questions[cs][l];
                            if (objQuestion[3].ToString() == "FIXED")
                            {
                                saveQuestion.Add(l);
                                detailDiem.Add(saveQuestion.Count - 1);
                            }
                            else
                            {
                                string strMaChars = objQuestion[2].ToString().ToLower();
                                if (lsAllDiemDT.Contains(strMaChars))
                                {
                                    rdmSaved.Add(strMaChars);
                                }
                                // rdmDetailArr and rdmAnswerLevel only grow after the first test,
                                // and only one test is built. So normally nothing is added here,
                                // and the fallback below offers every question.
                                if (rdmDetailArr.Count > 0 && !rdmDetailArr.Contains(strMaChars) || rdmAnswerLevel.Count > 0 && !rdmAnswerLevel.Contains(strMaChars))
                                {
                                    detailQuestion.Add(l);
                                }
                                if (rdmSaved.Count > 0 && rdmSaved.Contains(strMaChars))
                                {
                                    saveQuestion.Add(l);
                                    detailDiem.Add(rdmSaved.IndexOf(strMaChars));
                                }
                            }
                        }
                        if (detailQuestion.Count == 0)
                        {
                            for (int l = 0; l < questions[cs].Count; l++)
                            {
                                object[] objQuestion = questions[cs][l];
                                string stMa = objQuestion[2].ToString().ToLower();
                                rdmDetailArr.RemoveAll(s => stMa.Equals(s));
                                detailQuestion.Add(l);
                            }
                        }
                        if (headAnswers.Count > 0)
                        {
                            List<int> checkClone = new List<int>(detailQuestion);
                            for (int l = 0; l < checkClone.Count; l++)
                            {
                                object[] objQuestion = questions[cs][checkClone[l]];
                                if (objQuestion[4].ToString() != "" && headAnswers.ContainsKey(objQuestion[4].ToString()))
                                {
                                    checkClone.RemoveAt(l);
                                    l--;
                                }
                            }
                            if (checkClone.Count > 0)
                            {
                                detailQuestion = checkClone;
                            }
                        }
                        logs.Add("Chon cau hoi");
                        for (int l = 0; l < detailDiem.Count - 1; l++)
                        {
                            if (isStop) break;
                            for (int j = l + 1; j < detailDiem.Count; j++)
                            {
                                if (isStop) break;
                                if (detailDiem[l] > detailDiem[j])
                                {
                                    int tmpI = detailDiem[l];
                                    detailDiem[l] = detailDiem[j];
                                    detailDiem[j] = tmpI;
                                    tmpI = saveQuestion[l];
                                    saveQuestion[l] = saveQuestion[j];
                                    saveQuestion[j] = tmpI;
                                }
                            }
                        }
                        bool keepSourceOrder = fgrParts.Contains(cs);
                        while (indexLeft.Count > 0 && questions[cs].Count > 0 && maxQuestions > 0)
                        {
                            if (isStop) break;
                            string strMa1 = "";
                            int state = 0;
                            int randIndex = keepSourceOrder ? 0 : rand.Next(indexLeft.Count);
                            state = indexLeft[randIndex];
                            if (saveQuestion.Count > 0)
                            {
                                state = saveQuestion[0];
                                strMa1 = questions[cs][state][2].ToString().Trim();
                                saveQuestion.Remove(state);
                                detailQuestion.Remove(state);
                                indexLeft.Remove(state);
                            }
                            else if (detailQuestion.Count > 0)
                            {
                                int nextIndex = keepSourceOrder ? 0 : rand.Next(detailQuestion.Count);
                                state = detailQuestion[nextIndex];
                                strMa1 = questions[cs][state][2].ToString().Trim();
                                detailQuestion.Remove(state);
                                indexLeft.Remove(state);
                            }
                            else
                            {
                                strMa1 = questions[cs][state][2].ToString().Trim();
                                indexLeft.Remove(state);
                            }
                            sourceAnsSelected.Add(strMa1);
                            strMa1 = questions[cs][state][2].ToString().Trim();
                            lsChucaiOneTest.Add(strMa1);
                            List<QuestionRangeContent> subQuestions = new List<QuestionRangeContent>();
                            if (!headAnswers.ContainsKey(questions[cs][state][4].ToString().Trim()))
                            {
                                headAnswers.Add(questions[cs][state][4].ToString().Trim(), new List<string>());
                            }
                            bool isMixedQuestion = IsGroupCode(questions[cs][state][5].ToString()) || questions[cs][state][5].ToString() == "NH" || (int)questions[cs][state][0] < (int)questions[cs][state][1];
                            int questionCount1 = 1;
                            if (isMixedQuestion)
                            {
                                questionCount1 = (int)questions[cs][state][1] - (int)questions[cs][state][0];
                            }
                            if (questionCount1 != 0)
                            {
                                int i1 = (int)questions[cs][state][0];
                                for (int j1 = i1; j1 <= (int)questions[cs][state][1]; j1++)
                                {
                                    if (isStop) break;
                                    QuestionRangeContent rs = new QuestionRangeContent();
                                    if (j1 > i1)
                                    {
                                        if (IsPrCode((string)questions[cs][state][5]) || (string)questions[cs][state][5] == "ĐV" || (string)questions[cs][state][5] == "DV")
                                        {
                                            rs.qtype = ((List<string>)questions[cs][state][6])[j1 - i1 - 1];
                                        }
                                        else
                                        {
                                            rs.qtype = (string)questions[cs][state][5];
                                        }
                                    }
                                    else
                                    {
                                        rs.qtype = (string)questions[cs][state][5];
                                    }
                                    subQuestions.Add(rs);
                                    newRow = new Row(tblB.Document);
                                    tblB.Rows.Add(newRow);
                                    AddCells(newRow, 3);
                                    Row drSource = tblMain.Rows[j1];
                                    string strDiem = "";
                                    if (rdmScore.ContainsKey(cs) && !string.IsNullOrWhiteSpace(rdmScore[cs]))
                                    {
                                        strDiem = rdmScore[cs];
                                    }
                                    else
                                    {
                                        strDiem = rs.qtype == "DS" || rs.qtype == "TF" ? validScores : rs.qtype == "DT" || rs.qtype == "FILL" ? fillScore : minScore;
                                        if (rs.qtype != "DS" && rs.qtype != "TF" && rs.qtype != "DT" && rs.qtype != "FILL")
                                        {
                                            double dblScore = GetScoreFromText(drSource.Cells[3].GetText().Trim());
                                            if (dblScore > 0)
                                            {
                                                strDiem = dblScore.ToString();
                                            }
                                        }
                                    }

                                    List<List<Node>> strConts = ParseQuestionContent(drSource.Cells[2]);
                                    if (!isMixedQuestion)
                                    {
                                        questionIndex++;
                                        paraPosition = newRow.Cells[0].FirstParagraph;
                                        paraPosition.Runs[0].Text=strQuestion + (questionIndex + testIndex - 1).ToString();
                                        paraPosition.Runs[0].Font.Bold = true;

                                        paraPosition = newRow.Cells[2].FirstParagraph;
                                        paraPosition.Runs[0].Text=strDiem;
                                        paraPosition.Runs[0].Font.Bold = true;

                                        BorderCell(newRow.Cells[0]);
                                        BorderCell(newRow.Cells[1]);
                                        BorderCell(newRow.Cells[2]);
                                        paraPosition = AddParagraph(compositeNode, strQuestion + (questionIndex + testIndex - 1).ToString() + strSign, sectBreak);
                                        paraPosition.Runs[0].Font.Bold = true;
                                        paraPosition = AddParagraph(compositeNodeKey, strQuestion + (questionIndex + testIndex - 1).ToString() + strSign, sectAnsContent);
                                        paraPosition.Runs[0].Font.Bold = true;
                                        paraPosition.ParagraphFormat.Alignment = ParagraphAlignment.Left;
                                    }

                                    List<Node> childsConts = new List<Node>();
                                    for (int m = 0; m < strConts[0].Count; m++)
                                    {
                                        Node node1 = strConts[0][m];
                                        Node node2 = ImportNode(compositeNode, node1, sectBreak);
                                        childsConts.Add(node2);
                                    }
                                    for (int n = 0; n < strConts[1].Count; n++)
                                    {
                                        Node node1 = strConts[1][n];
                                        ImportNode(compositeNodeKey, node1, sectAnsContent);
                                    }
                                    if (!isMixedQuestion || j1 != (int)questions[cs][state][0])
                                    {
                                        subQuestions[j1 - i1].answers = new List<AnswerContent>();
                                        int answerLine = FindAnswer(childsConts, asciiStart, strAnswerSpace, subQuestions[j1 - i1].answers);
                                        if (rs.qtype == "DS" || rs.qtype == "TF")
                                        {
                                            if (subQuestions[j1 - i1].answers.Count == 0 && asciiStart < 97)
                                            {
                                                answerLine = FindAnswer(childsConts, asciiStart + 32, ")", subQuestions[j1 - i1].answers);
                                                if (subQuestions[j1 - i1].answers.Count == 0)
                                                    answerLine = FindAnswer(childsConts, asciiStart + 32, ".", subQuestions[j1 - i1].answers);
                                            }
                                        }
                                        if (answerLine >= 0)
                                        {
                                            subQuestions[j1 - i1].contents = childsConts.GetRange(0, answerLine);
                                        }
                                        else
                                        {
                                            subQuestions[j1 - i1].contents = childsConts;
                                        }
                                    }
                                    else
                                    {
                                        subQuestions[j1 - i1].answers = new List<AnswerContent>();
                                        subQuestions[j1 - i1].contents = childsConts;
                                    }
                                    logs.Add("Chen dap an cho de goc");
                                    if (questions[cs][state][3].ToString() == "1" || questions[cs][state][3].ToString() == "FIXED")
                                    {
                                        newRow.Cells[1].GetChildNodes(NodeType.Any, false).Clear();
                                        foreach (Node node in drSource.Cells[2].GetChildNodes(NodeType.Any, false))
                                        {
                                            newRow.Cells[1].AppendChild(newRow.Document.ImportNode(node, true, ImportFormatMode.UseDestinationStyles));
                                        }
                                        AppendKeyLine(newRow.Cells[1], drSource.Cells[2], RemoveControlChar(drSource.Cells[3].Range.Text).Trim(), LegacyShims.Translate("correct_col_label", lang));
                                    }
                                    else
                                    {
                                        int re = 0;
                                        bool isRowGroup = true;
                                        for (; re + j1 < tblMain.Rows.Count; re++)
                                        {
                                            try
                                            {
                                                Row drX = tblMain.Rows[re + j1];
                                                if (drX.Cells[0].CellFormat.VerticalMerge == CellMerge.First && isRowGroup || drX.Cells[0].CellFormat.VerticalMerge == CellMerge.Previous)
                                                {
                                                    if (!isRowGroup)
                                                    {
                                                        newRow = new Row(tblB.Document);
                                                        tblB.Rows.Add(newRow);
                                                        AddCells(newRow, 3);
                                                        newRow.Cells[0].FirstParagraph.Runs[0].Text = re.ToString();
                                                    }
                                                    else
                                                    {
                                                        isRowGroup = false;
                                                        newRow = tblB.Rows[tblB.Rows.Count - 1];
                                                    }
                                                    newRow.Cells[1].GetChildNodes(NodeType.Any, false).Clear();
                                                    foreach (Node node in drX.Cells[2].GetChildNodes(NodeType.Any, false))
                                                    {
                                                        newRow.Cells[1].AppendChild(newRow.Document.ImportNode(node, true, ImportFormatMode.UseDestinationStyles));
                                                    }
                                                    newRow.Cells[2].FirstParagraph.Runs[0].Text=drX.Cells[3].Range.Text;
                                                }
                                                else break;
                                            }
                                            catch { }
                                        }
                                    }

                                    if (!isMixedQuestion)
                                    {
                                        string strCurLoai = rs.qtype.ToUpper();
                                        ans.Add(new string[] { RemoveControlChar(drSource.Cells[3].Range.Text).Trim(), strCurLoai, strDiem, rs.answers.Count.ToString() });
                                    }
                                    isMixedQuestion = false;
                                }
                            }
                            maxQuestions -= questionCount1;

                            rdmAnswerIndex[cs].Add(new QuestionRange { id = id, subQuestions = subQuestions, mixChildren = IsMixedPrCode((string)questions[cs][state][5]),
                                type = (string)questions[cs][state][3],
                                contents = questionCount1 == 0 ? tblMain.Rows[int.Parse(questions[cs][state][0].ToString())].Cells[2].GetChildNodes(NodeType.Any, false).ToList() : new List<Node>() });
                            id += questionCount1 + 5;
                        }
                    }
                    string strTotalTestCur = "";
                    if (!isSpecialExport)
                    {
                        if (rdmAnswerIndex.Count > 0)
                        {
                            if (dtResultH == null)
                            {
                                dtResultH = new DataTable();
                                dtResultH.Columns.Add("Câu hỏi").Caption = LegacyShims.Translate("question_col_label", lang);
                                for (int i = 0; i < ans.Count; i++)
                                {
                                    if (isStop) break;
                                    DataRow row = dtResultH.NewRow();
                                    row["Câu hỏi"] = i + (resetIndex ? 1 : testIndex);
                                    dtResultH.Rows.Add(row);
                                }
                                dtAnswerKeys = new DataTable();
                                dtAnswerKeys.Columns.Add("Mã đề").Caption = LegacyShims.Translate("test_code", lang);
                                dtAnswerKeys.Columns.Add("Câu hỏi").Caption = LegacyShims.Translate("question_col_label", lang);

                                dtAnswerKeys.Columns.Add("Đáp án").Caption = LegacyShims.Translate("correct_col_label", lang);
                                dtAnswerKeys.Columns.Add("Điểm").Caption = LegacyShims.Translate("score", lang);
                            }
                            // Random test versions
                            for (int i3 = 1; i3 <= countCur; i3++)
                            {
                                logs.Add("Tron de con:" + i3);
                                if (isStop) break;
                                testCode1++;
                                string strrMa = roundRobinIndex < testCodes.Count ? testCodes[roundRobinIndex] : FixLength(testCode1.ToString(), 3, 0, new List<int>());
                                roundRobinIndex++;
                                string strMaD = "Đề " + strrMa.ToString();
                                if (dtResultH.Columns.Contains(strMaD))
                                {
                                    strMaD = strMaD + "_" + i3;
                                }
                                dtResultH.Columns.Add(strMaD).Caption = strrMa;
                                bool isEmptyParagraph = false;
                                questionIndex = 1;
                                // A part header of the previous variant may have moved testIndex.
                                testIndex = 1;
                                strTotalTestCur = Path.Combine(folder.ToString(), r.ToString() + "." + i3 + "_" + strrMa.ToString() + ".docx");
                                if (File.Exists(strTotalTestCur.ToString())) File.Delete(strTotalTestCur.ToString());
                                File.Copy(templateFile, strTotalTestCur.ToString());
                                docTest = new Document(strTotalTestCur);
                                if (isOneFileOutput) lsTest.Add(strTotalTestCur.ToString());

                                ReplaceAll(docTest, "{MADE}", strrMa, true);
                                ReplaceAll(docTest, "{CODE}", strrMa, true);
                                ReplaceAll(docTest, "{DURATION}", duration.ToString(), true);
                                ReplaceAll(docTest, "{THOI_GIAN}", duration.ToString(), true);
                                ReplaceAll(docTest, "{ORGANIZATION}", org, true);
                                ReplaceAll(docTest, "{PARENT_ORG}", manageOrg, true);
                                ReplaceAll(docTest, "{DON_VI}", org, true);
                                ReplaceAll(docTest, "{BO_QUAN_LY}", manageOrg, true);
                                ReplaceAll(docTest, "{SUBJECT}", subject, true);
                                ReplaceAll(docTest, "{MON_THI}", subject, true);
                                ReplaceAll(docTest, "{TITLE}", examTitle, true);
                                ReplaceAll(docTest, "{KY_THI}", examTitle, true);
                                paraPosition = GetParagraph(docTest, "{NOIDUNG}");
                                if (paraPosition == null) paraPosition = GetParagraph(docTest, "{CONTENT}");
                                CompositeNode compositeNodeTest = paraPosition.ParentNode;
                                sectRun = paraPosition.NextSibling;
                                paraPosition.Remove();

                                List<QuestionRange> lsChoose = new List<QuestionRange>();
                                List<string> mixedAnswers = new List<string>();
                                mixedAnswers.AddRange(ans.Select(x => x[0]));

                                List<int> indexAns = new List<int>();
                                List<int> groupAns = new List<int>();

                                int countsAns = dtMixRule.Rows.Count;
                                List<DataRow> answerNumbers = new List<DataRow>();
                                int newQuestionIndex = 1;
                                Dictionary<int, int> idToShown = new Dictionary<int, int>();
                                Dictionary<int, int[]> composOrder = new Dictionary<int, int[]>();   // group id -> shuffled sub order
                                Dictionary<QuestionRange, int[]> pinMap = new Dictionary<QuestionRange, int[]>();
                                bool isUseSpace = true;
                                step = 0;
                                max = ans.Count;
                                statusText = string.Format(LegacyShims.Translate("mixing_test_number", lang), r.ToString() + " - " + i3.ToString() + ":" + strrMa.ToString());
                                logs.Add(statusText);
                                if (onReport != null) onReport(this, new EventArgs());
                                List<int> partKeys = new List<int>();
                                foreach (int key in dicParts.Keys)
                                {
                                    partKeys.Add(key);
                                }

                                foreach (int key in partKeys)
                                {
                                    if (isStop) break;
                                    List<QuestionRange> listPart = new List<QuestionRange>(rdmAnswerIndex[key]);
                                    List<int> dictPartQuestionIndex = new List<int>();
                                    // indexAns records the first shown number of each part. The
                                    // content loop uses it to detect the start of an FGR part.
                                    indexAns.Add(newQuestionIndex);
                                    for (int i2a = 0; i2a < listPart.Count; i2a++)
                                    {
                                        if (isStop) break;
                                        if (listPart[i2a].subQuestions.Count != 0)
                                        {
                                            dictPartQuestionIndex.Add(newQuestionIndex);
                                            int width = listPart[i2a].subQuestions.Count > 1 ? listPart[i2a].subQuestions.Count - 1 : 1;
                                            idToShown.Add(newQuestionIndex, width);
                                            // Mixed passages also shuffle their sub-questions.
                                            if (listPart[i2a].mixChildren && width > 1)
                                            {
                                                // The same order is used for the mix rule rows, the
                                                // content and the passage numbering below.
                                                int[] order = ShuffledOrder(width, rand);
                                                composOrder[newQuestionIndex] = order;
                                                pinMap[listPart[i2a]] = order;
                                            }
                                            // Mixing rule rows
                                            for (int qt = 0; qt < width; qt++)
                                            {
                                                if (isStop) break;
                                                DataRow drUpdate = dtMixRule.NewRow();
                                                dtMixRule.Rows.Add(drUpdate);
                                                drUpdate["MAMON"] = "TN";
                                                drUpdate["MADE"] = testCode1.ToString();
                                                drUpdate["CAUHOI"] = (newQuestionIndex + (resetIndex ? 0 : testIndex - 1)); // New question number after mixing
                                                drUpdate["CAUTRON"] = (newQuestionIndex + (resetIndex ? 0 : testIndex - 1));
                                                drUpdate["TRONCL1"] = "A";
                                                drUpdate["TRONCL2"] = "B";
                                                drUpdate["TRONCL3"] = "C";
                                                drUpdate["TRONCL4"] = "D";
                                                drUpdate["TRONCL5"] = "E";
                                                drUpdate["TRONCL6"] = "F";
                                                drUpdate["TRONCL7"] = "G";
                                                drUpdate["TRONCL8"] = "H";
                                                answerNumbers.Add(drUpdate);
                                                newQuestionIndex++;
                                            }
                                        }
                                    }
                                    // Shuffle questions within the section
                                    if (!rdmText && dictPartQuestionIndex.Count > 0 && !fgrParts.Contains(key))
                                    {
                                        List<QuestionRange> listTemp = new List<QuestionRange>();
                                        List<int> newSave = new List<int>(dictPartQuestionIndex);
                                        dictPartQuestionIndex = new List<int>();
                                        while (listPart.Count > 0)
                                        {
                                            int ipos = rand.Next(listPart.Count);
                                            listTemp.Add(listPart[ipos]);
                                            listPart.RemoveAt(ipos);
                                            dictPartQuestionIndex.Add(newSave[ipos]);
                                            newSave.RemoveAt(ipos);
                                        }
                                        listPart = listTemp;
                                    }
                                    lsChoose.AddRange(listPart); // Danh sách câu hỏi đã chọn random.
                                    groupAns.AddRange(dictPartQuestionIndex);
                                }
                                if (rdmText)
                                {
                                    // Mix questions across entire shuffled question list
                                    List<QuestionRange> tempPart = new List<QuestionRange>();
                                    List<int> tempIndices = new List<int>();
                                    while (lsChoose.Count > 0)
                                    {
                                        int pos = rand.Next(lsChoose.Count);
                                        tempPart.Add(lsChoose[pos]);
                                        lsChoose.RemoveAt(pos);
                                        tempIndices.Add(groupAns[pos]);
                                        groupAns.RemoveAt(pos);
                                    }
                                    groupAns = tempIndices;
                                    lsChoose = tempPart;
                                }
                                // Renumber the mixing rule rows in shuffled order
                                int rowCursor = countsAns;
                                for (int outputIndex = 0; outputIndex < groupAns.Count; outputIndex++)
                                {
                                    if (isStop) break;
                                    int shuffledQ = groupAns[outputIndex];
                                    int width = idToShown[shuffledQ];
                                    int[] slotOrder; composOrder.TryGetValue(shuffledQ, out slotOrder);
                                    for (int j1 = 0; j1 < width; j1++)
                                    {
                                        if (isStop) break;
                                        dtMixRule.Rows[rowCursor]["CAUHOI"] = shuffledQ + (slotOrder != null ? slotOrder[j1] : j1) + (resetIndex ? 0 : testIndex - 1);
                                        rowCursor++;
                                    }
                                }
                                for (int jx = 0; jx < lsChoose.Count; jx++)
                                {
                                    if (isStop) break;
                                    List<QuestionRangeContent> ddSub = lsChoose[jx].subQuestions;
                                    int[] pin;
                                    if (pinMap.TryGetValue(lsChoose[jx], out pin))
                                    {
                                        List<QuestionRangeContent> subs = ddSub;
                                        ddSub = new List<QuestionRangeContent> { subs[0] };
                                        ddSub.AddRange(pin.Select(o => subs[1 + o]));
                                    }
                                    if (!rdmText)
                                    {
                                        if (lsChoose[jx].subQuestions.Count == 0 && lsChoose[jx].contents.Count > 0)
                                        {
                                            // Single question
                                            foreach (Node nquest in lsChoose[jx].contents)
                                            {
                                                Node nnquest = ImportNode(compositeNodeTest, nquest, sectRun);
                                                if (nnquest.NodeType == NodeType.Paragraph)
                                                {
                                                    Paragraph pnnquest = (Paragraph)nnquest;
                                                    pnnquest.ParagraphFormat.LineSpacingRule = LineSpacingRule.Multiple;
                                                    pnnquest.ParagraphFormat.LineSpacing = (12 + lineHeight * 6);
                                                    pnnquest.ParagraphFormat.Alignment = ((Paragraph)nquest).ParagraphFormat.Alignment;
                                                }
                                            }
                                            continue;
                                        }
                                        else if (indexAns.Contains(questionIndex) && mapFgrStart.ContainsKey(indexAns.IndexOf(questionIndex)))
                                        {
                                            // Mixed question group (FGR)
                                            Row drMainX = tblMain.Rows[mapFgrStart[indexAns.IndexOf(questionIndex)]];
                                            if (drMainX.Cells[2].GetText().Trim().Length > 2)
                                            {
                                                foreach (Node nquest in drMainX.Cells[2].GetChildNodes(NodeType.Any, false))
                                                {
                                                    Node nnquest = ImportNode(compositeNodeTest, nquest, sectRun);
                                                    if (nnquest.NodeType == NodeType.Paragraph)
                                                    {
                                                        Paragraph pnnquest = (Paragraph)nnquest;
                                                        pnnquest.ParagraphFormat.LineSpacingRule = LineSpacingRule.Multiple;
                                                        pnnquest.ParagraphFormat.LineSpacing = (12 + lineHeight * 6);
                                                        pnnquest.ParagraphFormat.Alignment = ((Paragraph)nquest).ParagraphFormat.Alignment;
                                                    }
                                                }
                                            }
                                            if (resetIndex)
                                            {
                                                testIndex = -questionIndex + 2;
                                            }
                                        }
                                    }

                                    int countGroup = ddSub.Count >= 1 ? ddSub.Count : 0;
                                    int answerStart = 0;
                                    if (countGroup > 1)
                                    {
                                        answerStart = 1;

                                        AddParagraph(compositeNodeTest, "", sectRun);
                                        var allAnswerNodes = new List<Node>();
                                        foreach (Node node in ddSub[0].contents)
                                        {
                                            Node impNode = ImportNode(compositeNodeTest, node, sectRun);
                                            if (impNode.NodeType == NodeType.Paragraph)
                                            {
                                                Paragraph pnnquest = (Paragraph)impNode;
                                                pnnquest.ParagraphFormat.LineSpacingRule = LineSpacingRule.Multiple;
                                                pnnquest.ParagraphFormat.LineSpacing = (12 + lineHeight * 6);
                                                pnnquest.ParagraphFormat.Alignment = ((Paragraph)node).ParagraphFormat.Alignment;
                                            }
                                            allAnswerNodes.Add(impNode);
                                        }
                                        // Renumber question references in the passage
                                        string fullText = "";
                                        foreach (Node n in allAnswerNodes)
                                        {
                                            fullText += n.Range.Text;
                                        }
                                        if (pin != null)
                                        {
                                            RenumberMixedPassage(allAnswerNodes, fullText, pin, questionIndex + testIndex - 1);
                                        }
                                        else
                                        {
                                            MatchCollection mcRef = WordKeywords.QuestionReference.Matches(fullText);
                                            List<string> marks = mcRef.Cast<Match>().Select(mt => mt.Groups[1].Value).Distinct().ToList();
                                            var markList = new List<string>();
                                            var posList = new List<string>();
                                            for (int mi = 0; mi < mcRef.Count && mi < countGroup - 1; mi++)
                                            {
                                                string mk = mcRef[mi].Groups[2].Value;
                                                string ps = (questionIndex + mi + testIndex - 1).ToString();
                                                markList.Add(mk);
                                                posList.Add(ps);
                                            }
                                            for (int mi = 0; mi < markList.Count - 1; mi++)
                                            {
                                                for (int mj = mi + 1; mj < markList.Count; mj++)
                                                {
                                                    int ma, mb;
                                                    if (int.TryParse(markList[mi], out ma) && int.TryParse(markList[mj], out mb) && ma > mb)
                                                    {
                                                        string tmp = markList[mi];
                                                        markList[mi] = markList[mj]; markList[mj] = tmp;
                                                        tmp = posList[mi];
                                                        posList[mi] = posList[mj]; posList[mj] = tmp;
                                                    }
                                                }
                                            }
                                            for (int mi = 0; mi < markList.Count; mi++)
                                            {
                                                foreach (string mk in marks)
                                                {
                                                    ReplaceTextInNodes(allAnswerNodes, mk + " " + markList[mi], mk + " " + posList[mi]);
                                                }
                                            }
                                        }
                                    }
                                    for (int i4 = answerStart; i4 < countGroup; i4++)
                                    {
                                        if (isStop) break;
                                        {
                                            statusText = string.Format(LegacyShims.Translate("mix_test_number", lang), r, i3, strrMa, questionIndex);
                                            logs.Add(statusText);
                                            step++;
                                            if (onReport != null) onReport(this, new EventArgs());
                                            double dblScoreMd = 1;
                                            bool questionCreated = ddSub[i4].contents.Count > 0;
                                            Table layoutTable = null;
                                            Table tbl1 = null;
                                            if (ddSub[i4].contents.Count == 1)
                                            {
                                                if (ddSub[i4].contents[0] is Table)
                                                {
                                                    tbl1 = (Table)ddSub[i4].contents[0];
                                                    if (tbl1.FirstRow.Cells.Count == 1 || tbl1.FirstRow.Cells.Count == 2)
                                                    {
                                                        layoutTable = tbl1;
                                                    }
                                                }
                                                else if (ddSub[i4].contents[0] is CompositeNode)
                                                {
                                                    var container = (CompositeNode)ddSub[i4].contents[0];
                                                    if (container.FirstChild is Table)
                                                    {
                                                        var innerTable = (Table)container.FirstChild;
                                                        if (innerTable.FirstRow.Cells.Count == 1 || innerTable.FirstRow.Cells.Count == 2)
                                                        {
                                                            layoutTable = innerTable;
                                                        }
                                                    }
                                                }
                                            }
                                            bool isFirstContent = true;
                                            if (isEmptyParagraph && questionCreated && layoutTable != null)
                                            {
                                                AddParagraph(compositeNodeTest, "", sectRun);
                                            }
                                            if (questionCreated)
                                            {
                                                if (countGroup > 1 && i4 == answerStart)
                                                {
                                                    AddParagraph(compositeNodeTest, "", sectRun); // Bổ sung khi ghép đôi mà tách thì cần giãn cái dòng tiêu đề
                                                }
                                                if (layoutTable == null)
                                                {
                                                    paraPosition = AddParagraph(compositeNodeTest, strQuestion + (questionIndex + testIndex - 1).ToString() + strSign, sectRun);
                                                    paraPosition.ParagraphFormat.SpaceBefore = (float)spaceQ;
                                                    paraPosition.ParagraphFormat.LineSpacingRule = LineSpacingRule.Multiple;
                                                    paraPosition.ParagraphFormat.LineSpacing = (12 + lineHeight * 6);
                                                    paraPosition.ParagraphFormat.LeftIndent = 0;
                                                    paraPosition.ParagraphFormat.Style.Font.Bold = false;
                                                    paraPosition.Runs[0].Font.Bold = true;
                                                    paraPosition.Runs[0].Font.Size = 12; // Nguyên nhân do số thứ tự đầu câu hỏi tô đậm to ra làm giãn dòng
                                                    paraPosition.Runs[0].Font.Name = "Times New Roman";
                                                }
                                                else
                                                {
                                                    paraPosition = AddParagraph(compositeNodeTest, strQuestion + (questionIndex + testIndex - 1).ToString() + strSign, sectRun);
                                                    paraPosition.ParagraphFormat.SpaceBefore = (float)spaceQ;
                                                    paraPosition.ParagraphFormat.LineSpacingRule = LineSpacingRule.Multiple;
                                                    paraPosition.ParagraphFormat.LineSpacing = (12 + lineHeight * 6);
                                                }
                                                Paragraph pNewQ;
                                                foreach (Node node1 in ddSub[i4].contents)
                                                {
                                                    if (isFirstContent && node1 is Paragraph)
                                                    {
                                                        pNewQ = (Paragraph)node1;
                                                        paraPosition.ParagraphFormat.Alignment = pNewQ.ParagraphFormat.Alignment;
                                                        foreach (Node node2 in pNewQ.GetChildNodes(NodeType.Any, false))
                                                        {
                                                            ImportNode(paraPosition, node2);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        ImportNode(compositeNodeTest, node1, sectRun);
                                                    }
                                                    isFirstContent = false;
                                                }
                                            }
                                            logs.Add("Dan dap an");
                                            if (ddSub[i4].qtype.ToUpper() == "DT" || ddSub[i4].qtype.ToUpper() == "CAL")
                                            {
                                                // Dien text thay cho dap an
                                                var asString = new List<string>();
                                                foreach (AnswerContent ac in ddSub[i4].answers)
                                                {
                                                    foreach (Node node in ac.contents)
                                                    {
                                                        asString.Add(node.Range.Text);
                                                    }
                                                }
                                                for (int asi = 0; asi < ddSub[i4].answers.Count; asi++)
                                                {
                                                    if (isStop) break;
                                                    if (!dtMixRule.Columns.Contains("TRONCL" + (asi + 1)))
                                                    {
                                                        dtMixRule.Columns.Add("TRONCL" + (asi + 1));
                                                    }
                                                    dtMixRule.Rows[countsAns + questionIndex - 1]["TRONCL" + (asi + 1)] = ((char)(asciiStart + asi)).ToString();
                                                }
                                            }
                                            else
                                            {
                                                List<AnswerContent> answerList = ddSub[i4].answers;
                                                float maxSize = 0;
                                                float avgSize = 0;
                                                int columnMin = 1;
                                                if (ddSub[i4].qtype != "DS")
                                                {
                                                    for (int j2 = 0; j2 < answerList.Count; j2++)
                                                    {
                                                        if (isStop) break;
                                                        float size = 0;
                                                        foreach (Node node in answerList[j2].contents)
                                                        {
                                                            var rects = new List<RectangleF>();
                                                            GetShapes(node, rects);
                                                            foreach (RectangleF rect in rects)
                                                            {
                                                                size += (int)(rect.Width / 6);
                                                            }
                                                            if (node is Paragraph)
                                                            {
                                                                foreach (Run run in ((Paragraph)node).Runs)
                                                                {
                                                                    size += run.GetText().Length;
                                                                }
                                                            }
                                                            else
                                                            {
                                                                size += node.Range.Text.Trim().Length;
                                                            }
                                                        }
                                                        maxSize = Math.Max(size, maxSize);
                                                        avgSize = size + avgSize;
                                                    }
                                                    if (answerList.Count > 0)
                                                    {
                                                        avgSize = avgSize / answerList.Count;
                                                        isEmptyParagraph = false;
                                                    }
                                                    else
                                                    {
                                                        isEmptyParagraph = true;
                                                    }
                                                    if (avgSize < 10)
                                                    {
                                                        avgSize = 10;
                                                    }
                                                    if (avgSize > 0)
                                                    {
                                                        columnMin = (int)Math.Ceiling((80 * dblScoreMd - indentA) / avgSize);
                                                        if (columnMin == 3)
                                                        {
                                                            columnMin = 2;
                                                        }
                                                    }
                                                    if (maxSize > 44 * dblScoreMd - indentA)
                                                    {
                                                        columnMin = 1;
                                                    }
                                                    else if (maxSize >= 22 * dblScoreMd - indentA / 2 && columnMin > 2)
                                                    {
                                                        columnMin = 2;
                                                    }
                                                    if (columnMin > answerList.Count)
                                                    {
                                                        columnMin = answerList.Count;
                                                    }
                                                }
                                                int asciiAnswerCounter = 65;
                                                int colCounter = 0;
                                                int current = 0;
                                                var dtOrder = new List<int>();
                                                var selectedOrder = new List<int>();
                                                for (int i5 = 0; i5 < answerList.Count; i5++)
                                                {
                                                    dtOrder.Add(i5);
                                                }
                                                if (answerList.Count > 0)
                                                {
                                                    Table tblAns = null;
                                                    int rowAns = (int)Math.Ceiling((float)answerList.Count / (float)columnMin);
                                                    if (!questionCreated)
                                                    {
                                                        columnMin++;
                                                        colCounter = 1;
                                                    }
                                                    tblAns = new Table(compositeNodeTest.Document);
                                                    if (ddSub[i4].qtype != "GC" && ddSub[i4].qtype != "UD")
                                                    {
                                                        if (sectRun != null)
                                                        {
                                                            compositeNodeTest.InsertBefore(tblAns, sectRun);
                                                        }
                                                        else
                                                        {
                                                            compositeNodeTest.AppendChild(tblAns);
                                                        }
                                                    }
                                                    for (int rowCell2 = 0; rowCell2 < rowAns; rowCell2++)
                                                    {
                                                        Row rowtbl = new Row(compositeNodeTest.Document);
                                                        tblAns.Rows.Add(rowtbl);
                                                        AddCells(rowtbl, columnMin);
                                                        foreach (Cell td in rowtbl.Cells)
                                                        {
                                                            td.CellFormat.Borders.LineStyle = LineStyle.None;
                                                            td.CellFormat.SetPaddings(2f, 0f, 0f, 0f);
                                                            td.CellFormat.VerticalAlignment = CellVerticalAlignment.Center;
                                                        }
                                                    }
                                                    if (Math.Abs(indentA) > 0.01)
                                                    {
                                                        tblAns.LeftIndent = indentA;
                                                        tblAns.PreferredWidth = PreferredWidth.FromPercent(100 - 100 * indentA / 525);
                                                    }
                                                    else
                                                    {
                                                        tblAns.PreferredWidth = PreferredWidth.FromPercent(100);
                                                    }
                                                    if (!questionCreated)
                                                    {
                                                        tblAns.Rows[0].Cells[0].GetChildNodes(NodeType.Any, false).Clear();
                                                        tblAns.Rows[0].Cells[0].CellFormat.PreferredWidth = PreferredWidth.FromPoints(40 + strQuestion.Length * 5);
                                                        paraPosition = AddParagraph(tblAns.Rows[0].Cells[0], strQuestion + (questionIndex + testIndex - 1).ToString() + strSign);
                                                        paraPosition.Runs[0].Font.Bold = true;
                                                    }
                                                    var newAnswerList = new List<AnswerContent>(answerList.ToArray());
                                                    var fixedList = new List<int>();
                                                    var shuffledList = new List<int>();
                                                    for (int j3 = 0; j3 < newAnswerList.Count; j3++)
                                                    {
                                                        if (newAnswerList[j3].isFixed || ddSub[i4].qtype == "GC" || ddSub[i4].qtype == "UD")
                                                        {
                                                            fixedList.Add(j3); // dua so thu tu
                                                        }
                                                        else if (ddSub[i4].qtype != "DS")
                                                        {
                                                            string ansText = "";
                                                            foreach (Node node in newAnswerList[j3].contents)
                                                            {
                                                                ansText = ansText + " " + node.GetText();
                                                            }
                                                            string ansUnmodified = ansText;
                                                            string[] tokens = ansText.ToLower().Split(' ');
                                                            for (int j5 = 0; j5 < tokens.Length; j5++)
                                                            {
                                                                if (tokens[j5].Length == 1 && tokens[j5][0] >= 'a' && tokens[j5][0] <= 'm')
                                                                {
                                                                    tokens[j5] = tokens[j5].ToUpper();
                                                                }
                                                            }
                                                            ansText = string.Join(" ", tokens).Trim().TrimStart((char)(j3 + 97)).TrimStart('.'); // Bỏ bớt phần thừa nếu text: a Chọn a hay a.Chọn a
                                                            var marks = new List<int>();
                                                            if (WordKeywords.IsFixedPositionOption(ansUnmodified, marks))
                                                            {
                                                                fixedList.Add(j3);
                                                                fixedList.AddRange(marks);
                                                            }
                                                            else
                                                            {
                                                                Match mc = rgMixCharAnswer.Match(ansText);
                                                                if (mc.Success)
                                                                {
                                                                    if (mc.Groups.Count >= 2)
                                                                        for (int i2a = 0; i2a < mc.Groups.Count; i2a++)
                                                                        {
                                                                            if (mc.Groups[i2a].Value.Length == 1 && mc.Groups[i2a].Value[0] >= 'a' && mc.Groups[i2a].Value[0] <= 'm')
                                                                            {
                                                                                fixedList.Add(mc.Groups[i2a].Value[0] - 97);
                                                                                fixedList.Add(j3);
                                                                            }
                                                                        }
                                                                }
                                                                else
                                                                {
                                                                    mc = rgStringAllAnswer.Match(ansText);
                                                                    if (mc.Success)
                                                                    {
                                                                        fixedList.Add(j3);
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                    for (int j4 = 0; j4 < newAnswerList.Count; j4++) // Loại bỏ phần tử không vào diện trộn
                                                    {
                                                        if (!fixedList.Contains(j4))
                                                        {
                                                            shuffledList.Add(j4);
                                                        }
                                                    }
                                                    logs.Add("Tron dap an");
                                                    // Bắt đầu trộn đáp án
                                                    for (int j5 = 0; j5 < shuffledList.Count; j5++)
                                                    {
                                                        if (isStop) break;
                                                        int oneIndex = shuffledList[j5];
                                                        int rdmIndex = rand.Next(shuffledList.Count);
                                                        int rID = shuffledList[rdmIndex];
                                                        if (oneIndex != rID && oneIndex < dtOrder.Count && rID < dtOrder.Count)
                                                        {
                                                            AnswerContent tempV = newAnswerList[oneIndex];
                                                            newAnswerList[oneIndex] = newAnswerList[rID];
                                                            newAnswerList[rID] = tempV;
                                                            int tmpI = dtOrder[oneIndex];
                                                            dtOrder[oneIndex] = dtOrder[rID];
                                                            dtOrder[rID] = tmpI;
                                                        }
                                                    }
                                                    for (int j6 = 0; j6 < newAnswerList.Count; j6++) // Bắt đầu ghi đáp án
                                                    {
                                                        if (isStop) break;
                                                        int originalIndex = dtOrder[j6];
                                                        selectedOrder.Add(originalIndex);
                                                        if (colCounter >= columnMin)
                                                        {
                                                            colCounter = (!questionCreated ? 1 : 0);
                                                            current++;
                                                            if (!questionCreated && (current < tblAns.Rows.Count))
                                                            {
                                                                tblAns.Rows[current].Cells[0].CellFormat.PreferredWidth = PreferredWidth.FromPoints(40);
                                                            }
                                                        }
                                                        tblAns.Rows[current].Cells[colCounter].CellFormat.VerticalAlignment = CellVerticalAlignment.Center;
                                                        if (!questionCreated)
                                                        {
                                                            tblAns.Rows[current].Cells[colCounter].CellFormat.PreferredWidth = PreferredWidth.FromPercent((97 - strQuestion.Length * 2) / (columnMin - 1));
                                                        }
                                                        else
                                                        {
                                                            tblAns.Rows[current].Cells[colCounter].CellFormat.PreferredWidth = PreferredWidth.FromPercent(100 / columnMin);
                                                        }
                                                        logs.Add("Dan noi dung da");
                                                        tblAns.Rows[current].Cells[colCounter].GetChildNodes(NodeType.Any, false).Clear();
                                                        paraPosition = AddParagraph(tblAns.Rows[current].Cells[colCounter]);
                                                        paraPosition.ParagraphFormat.SpaceBefore = (float)spaceA;
                                                        paraPosition.ParagraphFormat.LineSpacing = (12 + lineHeight * 6);
                                                        paraPosition.ParagraphFormat.LineSpacingRule = LineSpacingRule.Multiple;
                                                        var list = new List<Node>();
                                                        foreach (Node node1 in newAnswerList[j6].contents)
                                                        {
                                                            if (node1 is Paragraph)
                                                            {
                                                                Paragraph pC = (Paragraph)node1;
                                                                paraPosition.ParagraphFormat.Alignment = pC.ParagraphFormat.Alignment;
                                                                foreach (Node node2 in pC)
                                                                {
                                                                    Node impNode = paraPosition.Document.ImportNode(node2, true, ImportFormatMode.UseDestinationStyles);
                                                                    paraPosition.AppendChild(impNode);
                                                                    list.Add(impNode);
                                                                }
                                                            }
                                                            else
                                                            {
                                                                Node impNode = paraPosition.Document.ImportNode(node1, true, ImportFormatMode.UseDestinationStyles);
                                                                tblAns.Rows[current].Cells[colCounter].AppendChild(impNode);
                                                                list.Add(impNode);
                                                            }
                                                        }
                                                        if (!ConvertHelper.RemoveFirstText(paraPosition, new Regex("^\\s?" + (char)(65 + originalIndex) + "\\."), true))
                                                        {
                                                            ConvertHelper.RemoveFirstText(paraPosition, new Regex("^\\s?#" + (char)(65 + originalIndex) + "\\."), true);
                                                        }
                                                        if (ddSub[i4].qtype == "DS")
                                                        {
                                                            if (!ConvertHelper.RemoveFirstText(paraPosition, new Regex("^\\s?" + (char)(97 + originalIndex) + "\\)"), true))
                                                            {
                                                                if (!ConvertHelper.RemoveFirstText(paraPosition, new Regex("^\\s?" + (char)(97 + originalIndex) + "\\."), true))
                                                                {
                                                                    if (!ConvertHelper.RemoveFirstText(paraPosition, new Regex("^\\s?#" + (char)(97 + originalIndex) + "\\)"), true))
                                                                    {
                                                                        ConvertHelper.RemoveFirstText(paraPosition, new Regex("^\\s?#" + (char)(97 + originalIndex) + "\\."), true);
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        Run letterRun = new Run(paraPosition.Document);
                                                        string letterText = (ddSub[i4].qtype == "DS" ? (char)(asciiAnswerCounter + (asciiAnswerCounter >= 97 ? 0 : 32)) + ") " : (char)asciiAnswerCounter + ". ");
                                                        letterRun.Text=letterText;
                                                        letterRun.Font.Bold = true;
                                                        paraPosition.GetChildNodes(NodeType.Any, false).Insert(0, letterRun);
                                                        while (list.Count > 0)
                                                        {
                                                            if (list[list.Count - 1] is Run)
                                                            {
                                                                Run r1 = (Run)list[list.Count - 1];
                                                                if (r1.Text.Trim().Length == 0 && !r1.HasShape)
                                                                {
                                                                    list[list.Count - 1].Remove();
                                                                    list.RemoveAt(list.Count - 1);
                                                                }
                                                                else
                                                                {
                                                                    break;
                                                                }
                                                            }
                                                            else if (list[list.Count - 1] is CompositeNode)
                                                            {
                                                                list = ((CompositeNode)list[list.Count - 1]).GetChildNodes(NodeType.Any, false).ToList();
                                                            }
                                                            else
                                                            {
                                                                break;
                                                            }
                                                        }
                                                        asciiAnswerCounter++;
                                                        colCounter++;
                                                    }
                                                    // Clear whitespace from tables
                                                    foreach (Row r2 in tblAns.Rows)
                                                    {
                                                        foreach (Cell c1 in r2.Cells)
                                                        {
                                                            while (c1.GetChildNodes(NodeType.Any, false).Count > 0 && c1.GetChildNodes(NodeType.Any, false)[c1.GetChildNodes(NodeType.Any, false).Count - 1].NodeType == NodeType.Paragraph)
                                                            {
                                                                Paragraph para1 = (Paragraph)c1.GetChildNodes(NodeType.Any, false)[c1.GetChildNodes(NodeType.Any, false).Count - 1];
                                                                while (para1.GetChildNodes(NodeType.Any, false).Count > 0 && para1.GetChildNodes(NodeType.Any, false)[para1.GetChildNodes(NodeType.Any, false).Count - 1].NodeType == NodeType.Run)
                                                                {
                                                                    Run r3 = (Run)para1.GetChildNodes(NodeType.Any, false)[para1.GetChildNodes(NodeType.Any, false).Count - 1];
                                                                    if (r3.HasShape)
                                                                    {
                                                                        break;
                                                                    }
                                                                    r3.Text = r3.Text.TrimEnd();
                                                                    if (r3.Text.Length > 0)
                                                                    {
                                                                        break;
                                                                    }
                                                                    r3.Remove();
                                                                }
                                                                if (para1.GetChildNodes(NodeType.Any, false).Count != 0)
                                                                {
                                                                    break;
                                                                }
                                                                para1.Remove();
                                                            }
                                                        }
                                                    }
                                                    if (removeTable && tblAns.ParentNode != null)
                                                    {
                                                        foreach (Row ansRow in tblAns.Rows)
                                                        {
                                                            Paragraph para1 = new Paragraph(tblAns.Document);
                                                            para1.ParagraphFormat.SpaceAfter = spaceA;
                                                            para1.ParagraphFormat.SpaceBefore = spaceA;
                                                            para1.ParagraphFormat.LeftIndent = indentA;
                                                            para1.ParagraphFormat.LineSpacingRule = LineSpacingRule.Multiple;
                                                            para1.ParagraphFormat.LineSpacing = (12 + lineHeight * 6);
                                                            if (ansRow.Cells.Count > 1)
                                                            {
                                                                Section sect = docTest.FirstSection;
                                                                double dblWidthPage = sect.PageSetup.PageWidth - (sect.PageSetup.LeftMargin + sect.PageSetup.RightMargin);
                                                                int totalCell1 = ansRow.Cells.Count;
                                                                double cellPage = dblWidthPage / totalCell1;
                                                                for (int k5 = 1; k5 < ansRow.Cells.Count; k5++)
                                                                {
                                                                    para1.ParagraphFormat.TabStops.Add(cellPage * k5, TabAlignment.Left, TabLeader.None);
                                                                }
                                                            }
                                                            tblAns.ParentNode.InsertBefore(para1, tblAns);
                                                            Node endPara = para1;
                                                            int countWhiteSpace = 0;
                                                            foreach (Cell cellAns in ansRow.Cells)
                                                            {
                                                                Node[] rem = cellAns.GetChildNodes(NodeType.Any, false).ToArray();
                                                                for (int m1 = 0; m1 < rem.Length; m1++)
                                                                {
                                                                    Node node = rem[m1];
                                                                    if (node.NodeType == NodeType.Paragraph)
                                                                    {
                                                                        para1.ParagraphFormat.Alignment = ((Paragraph)node).ParagraphFormat.Alignment;
                                                                        foreach (Node n in ((Paragraph)node).GetChildNodes(NodeType.Any, false).ToArray())
                                                                        {
                                                                            para1.GetChildNodes(NodeType.Any, false).Add(n.Clone(true));
                                                                        }
                                                                    }
                                                                    else if (node.NodeType == NodeType.Table)
                                                                    {
                                                                        Node tb1 = node.Clone(true);
                                                                        endPara.ParentNode.InsertAfter(tb1, endPara);
                                                                        endPara = tb1;
                                                                        var newParagraph = new Paragraph(tblAns.Document);
                                                                        newParagraph.ParagraphFormat.SpaceAfter = para1.ParagraphFormat.SpaceAfter;
                                                                        newParagraph.ParagraphFormat.SpaceBefore = para1.ParagraphFormat.SpaceBefore;
                                                                        newParagraph.ParagraphFormat.LeftIndent = para1.ParagraphFormat.LeftIndent;
                                                                        newParagraph.ParagraphFormat.LineSpacingRule = para1.ParagraphFormat.LineSpacingRule;
                                                                        newParagraph.ParagraphFormat.LineSpacing = para1.ParagraphFormat.LineSpacing;
                                                                        newParagraph.ParagraphFormat.Alignment = para1.ParagraphFormat.Alignment;
                                                                        endPara.ParentNode.InsertAfter(newParagraph, endPara);
                                                                        endPara = newParagraph;
                                                                        para1 = newParagraph;
                                                                    }
                                                                    else
                                                                    {
                                                                        try
                                                                        {
                                                                            para1.GetChildNodes(NodeType.Any, false).Add(node.Clone(true));
                                                                        }
                                                                        catch (Exception exNodeClone)
                                                                        {
                                                                            string snapshot = node.ToString(SaveFormat.PlainText).Trim();
                                                                            if (!string.IsNullOrEmpty(snapshot))
                                                                            {
                                                                                para1.GetChildNodes(NodeType.Any, false).Add(new Run(tblAns.Document) { Text = snapshot });
                                                                            }
                                                                            LegacyShims.LogError($"[TableToText] Unexpected NodeType: {node.NodeType} | Text: '{snapshot}' | {exNodeClone.Message}");
                                                                        }
                                                                    }
                                                                }
                                                                countWhiteSpace++;
                                                                if (ansRow.Cells.Count > 1 && countWhiteSpace != ansRow.Cells.Count)
                                                                {
                                                                    para1.GetChildNodes(NodeType.Any, false).Add(new Run(tblAns.Document) { Text = "\t" });
                                                                }
                                                            }
                                                        }
                                                        tblAns.Remove();
                                                    }
                                                    else if (Math.Abs(indentA) > 0.01)
                                                    {
                                                        tblAns.LeftIndent = indentA;
                                                        tblAns.PreferredWidth = PreferredWidth.FromPercent(100 - 100 * indentA / 525);
                                                    }
                                                    else
                                                    {
                                                        tblAns.PreferredWidth = PreferredWidth.FromPercent(100);
                                                    }
                                                    if (layoutTable == null || layoutTable.Rows[0].Cells.Count == 1)
                                                    {
                                                        isUseSpace = questionCreated;
                                                    }
                                                    else
                                                    {
                                                        isUseSpace = true;
                                                    }
                                                }
                                                for (int k5 = 0; k5 < selectedOrder.Count; k5++)
                                                {
                                                    if (isStop) break;
                                                    if (!dtMixRule.Columns.Contains("TRONCL" + (k5 + 1)))
                                                    {
                                                        dtMixRule.Columns.Add("TRONCL" + (k5 + 1));
                                                    }
                                                    dtMixRule.Rows[countsAns + questionIndex - 1]["TRONCL" + (k5 + 1)] = ((char)(asciiStart + selectedOrder[k5])).ToString();
                                                }
                                            }
                                            questionIndex++;
                                        }
                                    }
                                    if (lsChoose[jx].type == "0")
                                    {
                                        AddParagraph(compositeNodeTest, "", sectRun);
                                    }
                                }
                                for (int i4 = 0; i4 < answerNumbers.Count; i4++)
                                {
                                    if (isStop) break;
                                    DataRow mixRow = answerNumbers[i4];
                                    int j2 = int.Parse(mixRow["CAUHOI"].ToString());
                                    int j3 = int.Parse(mixRow["CAUTRON"].ToString());
                                    int newIndex = resetIndex ? 1 : testIndex;
                                    string[] keyEntry = ans[j2 - newIndex];
                                    if (LegacyShims.ConvertAsc(keyEntry[1]).ToUpper() == "DT" || LegacyShims.ConvertAsc(keyEntry[1]).ToUpper() == "CAL")
                                    {
                                        mixedAnswers[j3 - newIndex] = keyEntry[0];
                                        dtResultH.Rows[j3 - newIndex][strMaD] = keyEntry[0];
                                    }
                                    else
                                    {
                                        string strTmp = LegacyShims.ConvertAsc(keyEntry[0]).ToUpper().Trim();
                                        bool isTrueFalseKey = false;
                                        if (strTmp.Length > 1)
                                        {
                                            int ic = 0;
                                            foreach (char cU in strTmp)
                                                if (cU == 'T' || cU == 'F' || cU == 'D' || cU == 'S') ic++;
                                            isTrueFalseKey = (ic == strTmp.Length);
                                        }
                                        if (isTrueFalseKey || LegacyShims.ConvertAsc(keyEntry[1]).ToUpper() == "DS" || LegacyShims.ConvertAsc(keyEntry[1]).ToUpper() == "TF")
                                        {
                                            char[] keyLetters = (LegacyShims.ConvertAsc(keyEntry[0]).ToUpper()).ToCharArray().Where(x => x == 'D' || x == 'S' || x == 'T' || x == 'F').ToArray();
                                            char[] mixedLetters = new char[keyLetters.Length];
                                            for (int j5 = 1; j5 <= keyLetters.Length; j5++)
                                            {
                                                if (!dtMixRule.Columns.Contains("TRONCL" + (j5)))
                                                {
                                                    dtMixRule.Columns.Add("TRONCL" + (j5));
                                                }
                                                string rdmAns = mixRow["TRONCL" + j5].ToString();
                                                int index = rdmAns.Length > 0 ? (int)rdmAns[0] - 65 : j5 - 1;
                                                if (index < 0 || index >= keyLetters.Length)
                                                {
                                                    index = j5 - 1;
                                                    if (!lsHadReportItem.Contains(keyEntry[0]))
                                                    {
                                                        lsHadReportItem.Add(keyEntry[0]);
                                                        sbReport.Append("<tr><td class='cell-l'>");
                                                        sbReport.Append(j2.ToString());
                                                        sbReport.Append("</td><td class='cell'>");
                                                        sbReport.Append(string.Format(LegacyShims.Translate("answer_no_score", lang), j2));
                                                        sbReport.Append("</td></tr>");
                                                    }
                                                }
                                                mixedLetters[j5 - 1] = keyLetters[index];
                                            }
                                            string rdmAnsNew = new string(mixedLetters);
                                            rdmAnsNew = rdmAnsNew.Replace("D", "Đ");
                                            mixedAnswers[j3 - newIndex] = rdmAnsNew;
                                            dtResultH.Rows[j3 - newIndex][strMaD] = rdmAnsNew;
                                        }
                                        else
                                        {
                                            List<string> lsCharAns = new List<string>();
                                            int sizeAns = int.Parse(keyEntry[3]);
                                            if (sizeAns < 5)
                                            {
                                                sizeAns = 5;
                                            }
                                            for (int j4 = 1; j4 <= sizeAns; j4++)
                                            {
                                                if (isStop) break;
                                                if (!dtMixRule.Columns.Contains("TRONCL" + (j4)))
                                                {
                                                    dtMixRule.Columns.Add("TRONCL" + (j4));
                                                }
                                                if (keyEntry[0].Contains(mixRow["TRONCL" + j4].ToString()))
                                                {
                                                    lsCharAns.Add(((char)(j4 + 64)).ToString());
                                                }
                                            }
                                            mixedAnswers[j3 - newIndex] = lsCharAns.Count > 0 ? lsCharAns[0].ToString() : "";
                                            dtResultH.Rows[j3 - newIndex][strMaD] = mixedAnswers[j3 - newIndex];
                                        }
                                    }
                                    DataRow drk = dtAnswerKeys.NewRow();
                                    drk["Mã đề"] = strrMa;
                                    drk["Câu hỏi"] = j3;
                                    drk["Đáp án"] = mixedAnswers[j3 - newIndex];
                                    if (string.IsNullOrEmpty(keyEntry[2]))
                                    {
                                        drk["Điểm"] = 1;
                                    }
                                    else
                                    {
                                        drk["Điểm"] = keyEntry[2];
                                    }
                                    dtAnswerKeys.Rows.Add(drk);
                                }
                                docTest.UpdateFields();
                                docTest.Save(strTotalTestCur);
                                docTest = null;
                            }
                            logs.Add("Luu file");

                            docCur.UpdateFields();
                            docCur.Save(strFileCur);

                            doc1.UpdateFields();
                            string fileSaveName = Path.Combine(Path.GetDirectoryName(strFileAnswerKeys), LegacyShims.Translate("solution_file", lang) + "-" + strThisCode + ".docx");

                            EnsureCellsEndWithParagraph(doc1);
                            doc1.Save(fileSaveName);
                            lsGroupDiem.Add(strThisCode + string.Join("", ans.Select(x => x[0]).ToArray()));
                            lsAnwserDiem.Add(strThisCode + string.Join(",", lsChucaiOneTest.ToArray()));
                            foreach (string stChar in lsChucaiOneTest)
                            {
                                if (isStop) break;
                                // Questions used in this test become the candidate filter for any
                                // later test.
                                rdmDetailArr.Add(stChar.ToLower());
                            }
                            for (int i6 = 0; i6 < ans.Count; i6++)
                            {
                                if (isStop) break;
                                DataRow drUpdate = dtAnswerPerCode.NewRow();
                                drUpdate["MAMON"] = "TN";
                                drUpdate["CAUHOI"] = i6 + (resetIndex ? 1 : testIndex);
                                drUpdate["DAPAN"] = ans[i6][0];
                                dtAnswerPerCode.Rows.Add(drUpdate);
                            }
                            doc2.UpdateFields();
                            EnsureCellsEndWithParagraph(doc2);
                            doc2.Save(strFileAnswerKeys);
                            if (dtMixRule.Rows.Count > 0)
                            {
                                dtMixRule.TableName = LegacyShims.Translate("mix_rule", lang);
                                ExcelHelper.SaveExcel(System.IO.Path.Combine(folderAnswerKeys.ToString(), LegacyShims.Translate("mix_rule", lang) + "_" + r.ToString() + ".xlsx"), dtMixRule);
                            }
                            if (dtAnswerPerCode.Rows.Count > 0)
                            {
                                dtAnswerPerCode.TableName = LegacyShims.Translate("answer_key", lang);
                                ExcelHelper.SaveExcel(System.IO.Path.Combine(folderAnswerKeys.ToString(), LegacyShims.Translate("answer_key", lang) + "_" + r.ToString() + ".xlsx"), dtAnswerPerCode);
                            }
                            docCur = null;
                            doc2 = null;
                            compositeNode = null;
                        }
                    }
                    else
                    {
                        foreach (string stChar in lsChucaiOneTest) // Special export
                        {
                            if (isStop) break;
                            rdmDetailArr.Add(stChar.ToLower());
                        }

                        int retry = 4;
                        while (retry > 0)
                        {
                            try
                            {
                                docCur.Save(strFileCur);
                                break;
                            }
                            catch
                            {
                                retry--;
                                System.Threading.Thread.Sleep(1000);
                            }
                        }

                        retry = 4;
                        EnsureCellsEndWithParagraph(doc2);
                        while (retry > 0)
                        {
                            try
                            {
                                doc2.Save(strFileAnswerKeys);
                                break;
                            }
                            catch
                            {
                                retry--;
                                System.Threading.Thread.Sleep(1000);
                            }
                        }

                        docCur = null;
                        compositeNode = null;
                    }
                }
                if (!isStop)
                {
                    if (!isSpecialExport)
                    {
                        if (dtResultH!=null && !isStop)
                        {
                            dtResultH.TableName = LegacyShims.Translate("answer_key", lang);
                            ExcelHelper.SaveExcel(Path.Combine(folderAnswerKeys, LegacyShims.Translate("horizontal_answer_key", lang) + ".xlsx"), dtResultH);
                        }
                        if (dtAnswerKeys!=null && !isStop)
                        {
                            dtAnswerKeys.TableName = LegacyShims.Translate("answer_key", lang);
                            ExcelHelper.SaveExcel(Path.Combine(folderAnswerKeys, LegacyShims.Translate("vertical_answer_key", lang) + ".xlsx"), dtAnswerKeys);

                            List<string> lsMaDeExport = new List<string>();
                            foreach (DataRow dr in dtAnswerKeys.Rows)
                            {
                                if (!lsMaDeExport.Contains(dr["Mã đề"].ToString()))
                                {
                                    lsMaDeExport.Add(dr["Mã đề"].ToString());
                                }
                            }
                            int maxSoCot = (int)Math.Max(1, Math.Ceiling(dtAnswerKeys.Rows.Count / 120.0));
                            maxSoCot = lsMaDeExport.Count / maxSoCot;
                            if (maxSoCot <= 0)
                            {
                                maxSoCot = 1;
                            }
                            for (int maxCode = 0; maxCode < lsMaDeExport.Count;)
                            {
                                List<string> listCodeOne = new List<string>();
                                List<string> codeAnswers = new List<string>();
                                for (int i4 = 0; i4 < maxSoCot; i4++)
                                {
                                    if (maxCode + i4 >= lsMaDeExport.Count)
                                    {
                                        break;
                                    }
                                    string codeCur = lsMaDeExport[maxCode + i4];
                                    listCodeOne.Add(codeCur);
                                    List<DataRow> subQuestionsCur = dtAnswerKeys.Select("[Mã đề]='" + codeCur.Replace("'", "''") + "'").ToList();
                                    List<string> listAnswer = new List<string>();
                                    foreach (DataRow dr in subQuestionsCur)
                                    {
                                        string answer = dr["Đáp án"].ToString();
                                        if (answer.Length == 0)
                                        {
                                            listAnswer.Add(" ");
                                        }
                                        else if (answer.Length > 1)
                                        {
                                            listAnswer.Add("|" + answer + "|");
                                        }
                                        else
                                        {
                                            listAnswer.Add(answer);
                                        }
                                    }
                                    // Builds "code":"answers", where multi-letter answers are
                                    // wrapped in "|" and a blank stands for an empty key.
                                    // codeAnswers is not used after the loop.
                                    codeAnswers.Add("\"" + codeCur + "\":\"" + string.Join("", listAnswer.ToArray()).Replace("||", "|").TrimStart('|').TrimEnd('|') + "\"");
                                }
                                maxCode = maxCode + maxSoCot;
                            }
                        }
                    }

                    if (lsHadReportItem.Count > 0)
                    {
                        sbReport.Append(@"</table></body>");
                    }
                    if (isOneFileOutput && lsTest.Count > 0 && !isStop)
                    {
                        string fileTest = System.IO.Path.Combine(folder, LegacyShims.Translate("tests", lang) + Path.GetExtension(lsTest[0]));// Main document file path
                        if (File.Exists(fileTest)) File.Delete(fileTest);
                        File.Move(lsTest[0], fileTest);
                        Document docTarget = new Document(fileTest);
                        MergeDocs(docTarget, lsTest);
                        docTarget.Save(fileTest);

                        if (lsTestAns.Count > 0)
                        {
                            fileTest = System.IO.Path.Combine(folderAnswerKeys, LegacyShims.Translate("answer_key", lang) + Path.GetExtension(lsTestAns[0]));// Main document file path
                            if (File.Exists(fileTest)) File.Delete(fileTest);
                            File.Move(lsTestAns[0], fileTest);
                            Document ansTarget = new Document(fileTest);
                            MergeDocs(ansTarget, lsTestAns);
                            ansTarget.Save(fileTest);
                        }

                        foreach (string fTmp in lsTest)
                        {
                            try
                            {
                                if (File.Exists(fTmp)) File.Delete(fTmp);
                            }
                            catch (Exception) { }
                        }
                        foreach (string fTmp in lsTestAns)
                        {
                            try
                            {
                                if (File.Exists(fTmp)) File.Delete(fTmp);
                            }
                            catch (Exception) { }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                isSuccessed = false;
                LegacyShims.LogError(ex.ToString());
                logs.Add("Lỗi trộn: " + ex.Message);
                statusText = string.Format(LegacyShims.Translate("error_message", lang), ex.Message);
                if (onReport != null) onReport(this, new EventArgs());
            }
            if (isSuccessed && !isStop)
            {
                statusText = LegacyShims.Translate("generate_test_success_message", lang);
                if (onReport != null) onReport(this, new EventArgs());
            }
        }

        /// <summary>
        /// Applies a single border to a table cell.
        /// </summary>
        /// <param name="cell">The cell to modify.</param>
        public static void BorderCell(Cell cell)
        {
            cell.CellFormat.Borders.LineStyle = LineStyle.Single;
            cell.CellFormat.Borders.LineWidth = 0.5;
        }

        /// <summary>
        /// Extracts a decimal score value from text.
        /// </summary>
        /// <param name="st">The text containing the score.</param>
        /// <returns>The extracted score or 0 if not found.</returns>
        public static double GetScoreFromText(string st) // Hàm lấy điểm từ chuỗi
        {
            st = st.Replace(" ", "").Replace(",", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator).Replace(".", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator);
            int firstDigitPos = -1;
            int decimalCountStart = -1;
            for (int z = 0; z < st.Length; z++)
            {
                if (firstDigitPos < 0)
                {
                    if (char.IsDigit(st[z]))
                    {
                        firstDigitPos = z;
                    }
                }
                else
                {
                    if (st[z] == System.Globalization.CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator[0])
                    {
                        decimalCountStart += 1;
                    }
                    else if (!char.IsDigit(st[z]) || (st[z] < '0' || st[z] > '9'))
                    {
                        return double.Parse(st.Substring(firstDigitPos, z - firstDigitPos));
                    }
                }
            }

            if (firstDigitPos >= st.Length || firstDigitPos < 0)
            {
                return 0;
            }

            return double.Parse(st.Substring(firstDigitPos));
        }

        /// <summary>
        /// Multiplies a score value found in text by a factor.
        /// </summary>
        /// <param name="st">The text containing the score.</param>
        /// <param name="factor">The multiplication factor.</param>
        /// <returns>Text with the score multiplied.</returns>
        public static string MultipleScoreInText(string st, double factor) // Hàm nhân điểm trong chuối
        {
            if (string.IsNullOrEmpty(st)) { return st; }
            int beginScore = -1;
            for (int i = 0; i < st.Length; i++)
            {
                if (beginScore < 0)
                {
                    if (char.IsDigit(st[i]))
                    {
                        beginScore = i;
                    }
                }
                else if (!char.IsDigit(st[i]) && st[i] != ',' && st[i] != '.')
                {
                    double dblTmp = 0;
                    double.TryParse(st.Substring(beginScore, i - beginScore).Replace(",", "."), out dblTmp);
                    return st.Substring(0, beginScore) + Math.Round(dblTmp * factor, 2).ToString() + st.Substring(i);
                }
            }
            if (beginScore >= 0)
            {
                double tmpDblDiem = 0;
                // A number at the very end is not rounded.
                double.TryParse(st.Substring(beginScore).Replace(",", "."), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out tmpDblDiem);
                return (beginScore > 0 ? st.Substring(0, beginScore) : "") + (tmpDblDiem * factor);
            }
            return st;
        }

        /// <summary>
        /// Renumbers question references inside a mixed passage so each
        /// referenced question points at its new position after the sub-questions are shuffled.
        /// </summary>
        private void RenumberMixedPassage(List<Node> nodes, string text, int[] childOrder, int firstNumber)
        {
            var matches = WordKeywords.QuestionReference.Matches(text).Cast<Match>().ToList();
            var referencedQuestions = matches.Select(m => m.Groups[1].Value).Distinct().ToList();
            var referencedNumbers = matches.Select(m => { int n; return int.TryParse(m.Groups[2].Value, out n) ? n : -1; })
                                           .Where(n => n >= 0).Distinct().OrderBy(n => n).ToList();
            if (referencedNumbers.Count == 0)
            {
                return;
            }
            int width = childOrder.Length;
            var position = new int[width];
            for (int i = 0; i < width; i++) position[childOrder[i]] = i;
            var newNumber = new int[referencedNumbers.Count];
            for (int r = 0; r < referencedNumbers.Count; r++)
            {
                newNumber[r] = firstNumber + (referencedNumbers.Count == width ? position[r]
                             : (r > 0 && r == referencedNumbers.Count - 1 ? width - 1 : Math.Min(r, width - 1)));
            }
            for (int r = referencedNumbers.Count - 1; r >= 0; r--)
            {
                foreach (string prefix in referencedQuestions)
                {
                    ReplaceTextInNodes(nodes, prefix + " " + referencedNumbers[r], prefix + " #MPR" + r + "#");
                }
            }
            for (int r = 0; r < referencedNumbers.Count; r++)
            {
                foreach (string prefix in referencedQuestions)
                {
                    ReplaceTextInNodes(nodes, prefix + " #MPR" + r + "#", prefix + " " + newNumber[r]);
                }
            }
        }

        private void ReplaceTextInNodes(List<Node> nodes, string oldText, string newText)
        {
            foreach (Node nd in nodes)
            {
                var listParagraphs = nd is Paragraph ? new List<Paragraph> { (Paragraph)nd }
                                     : ((CompositeNode)nd).GetChildNodes(NodeType.Paragraph, true).Cast<Paragraph>().ToList();
                foreach (var para in listParagraphs)
                {
                    ReplaceInParagraph(para, oldText, newText);
                }
            }
        }

        private void ReplaceInParagraph(Paragraph paragraph, string oldText, string newText)
        {
            var runs = paragraph.Runs.Cast<Run>().ToList();
            if (runs.Count == 0)
            {
                return;
            }
            string full = string.Concat(runs.Select(r => r.Text));
            if (!full.Contains(oldText))
            {
                return;
            }
            string updated = full.Replace(oldText, newText);
            runs[0].Text=updated;
            for (int i = 1; i < runs.Count; i++)
            {
                runs[i].Remove();
            }
        }

        /// <summary>
        /// Merges multiple documents together.
        /// </summary>
        /// <param name="mainDoc">The main document to append to.</param>
        /// <param name="listFiles">List of files to merge.</param>
        public static void MergeDocs(Document mainDoc, List<string> listFiles)
        {
            for (int k = 1; k < listFiles.Count; k++)
            {
                Document docAppend = new Document(listFiles[k]);
                docAppend.FirstSection.HeadersFooters.LinkToPrevious(HeaderFooterType.HeaderPrimary, false);
                docAppend.FirstSection.HeadersFooters.LinkToPrevious(HeaderFooterType.FooterPrimary, false);
                docAppend.FirstSection.PageSetup.RestartPageNumbering = true;
                mainDoc.AppendDocument(docAppend, ImportFormatMode.UseDestinationStyles);
                mainDoc.LastSection.HeadersFooters.LinkToPrevious(HeaderFooterType.HeaderPrimary, false);
                mainDoc.LastSection.HeadersFooters.LinkToPrevious(HeaderFooterType.FooterPrimary, false);
            }
        }

        /// <summary>
        /// Gets the body of a document.
        /// </summary>
        /// <param name="doc">The document.</param>
        public static CompositeNode GetBody(Document doc)
        {
            return (CompositeNode)doc.GetChild(NodeType.Body, 0, true);
        }

        /// <summary>
        /// Inserts RTF content into a document.
        /// </summary>
        /// <param name="parent">The parent node.</param>
        /// <param name="rtfString">The RTF string to insert.</param>
        /// <param name="beforeThisNode">Node to insert before.</param>
        /// <param name="lineHeight">Line height index (12 + 6 × index pt) for the inserted paragraphs; below 0 keeps theirs.</param>
        public static void InsertRTFIntoDocument(CompositeNode parent, string rtfString, Node beforeThisNode, int lineHeight = -1)
        {
            MemoryStream stream = new MemoryStream(new UTF8Encoding().GetBytes(rtfString));
            if (FileFormatUtil.DetectFileFormat(stream).LoadFormat == LoadFormat.Rtf)
            {
                foreach (Node node in GetBody(new Document(stream)).GetChildNodes(NodeType.Any, false))
                {
                    if (lineHeight >= 0 && node is Paragraph p)
                    {
                        p.ParagraphFormat.LineSpacingRule = LineSpacingRule.Exactly;
                        p.ParagraphFormat.LineSpacing = 12 + 6 * lineHeight;
                    }
                    if (beforeThisNode != null)
                    {
                        parent.InsertBefore(parent.Document.ImportNode(node, true, ImportFormatMode.UseDestinationStyles), beforeThisNode);
                    }
                    else
                    {
                        parent.AppendChild(parent.Document.ImportNode(node, true, ImportFormatMode.UseDestinationStyles));
                    }
                }
            }
        }

        /// <summary>
        /// Adds a new paragraph to a parent node.
        /// </summary>
        /// <param name="node">Parent node.</param>
        /// <param name="text">Optional text for paragraph.</param>
        /// <param name="insertBeforeThis">Optional node to insert before.</param>
        public static Paragraph AddParagraph(CompositeNode node, string text = "", Node insertBeforeThis = null)
        {
            Paragraph paragraph = new Paragraph(node.Document);
            if (insertBeforeThis == null)
            {
                node.AppendChild(paragraph);
            }
            else
            {
                node.InsertBefore(paragraph, insertBeforeThis);
            }
            if (!string.IsNullOrEmpty(text))
            {
                paragraph.AppendChild(new Run(node.Document, text));
            }
            return paragraph;
        }

        /// <summary>
        /// Imports a node to another composite node.
        /// </summary>
        /// <param name="parent">Parent node.</param>
        /// <param name="node">Node to import.</param>
        /// <param name="insertBeforeThis">Node to insert before.</param>
        public static Node ImportNode(CompositeNode parent, Node node, Node insertBeforeThis = null)
        {
            Node impNode = parent.Document.ImportNode(node, true, ImportFormatMode.UseDestinationStyles);
            if (insertBeforeThis == null)
            {
                parent.AppendChild(impNode);
            }
            else
            {
                parent.InsertBefore(impNode, insertBeforeThis);
            }
            return impNode;
        }

        /// <summary>
        /// Adds cells to a row.
        /// </summary>
        /// <param name="node">The row.</param>
        /// <param name="count">Number of cells to add.</param>
        /// <param name="addParagraph">Whether to add paragraph in cell.</param>
        /// <param name="addRun">Whether to add run in paragraph.</param>
        public static void AddCells(Row node, int count, bool addParagraph = true, bool addRun = true)
        {
            for (int i = 0; i < count; i++)
            {
                Cell cell = new Cell(node.Document);
                node.Cells.Add(cell);
                if (addParagraph || addRun)
                {
                    Paragraph paragraph = new Paragraph(node.Document);
                    cell.AppendChild(paragraph);
                    if (addRun)
                    {
                        Run run = new Run(node.Document);
                        paragraph.AppendChild(run);
                    }
                }
            }
        }

        /// <summary>
        /// Ensures no cell in the document is empty or ends with a table.
        /// </summary>
        /// <param name="doc">The document.</param>
        public static void EnsureCellsEndWithParagraph(Document doc)
        {
            foreach (Cell cell in doc.GetChildNodes(NodeType.Cell, true))
            {
                Node node = cell.LastChild;
                if (node == null || node.NodeType == NodeType.Table)
                {
                    cell.AppendChild(new Paragraph(doc));
                }
            }
        }

        /// <summary>
        /// Appends an answer-key line ("label: key") to the key cell unless the
        /// source cell already carries an answer line.
        /// </summary>
        public static void AppendKeyLine(Cell keyCell, Cell sourceContent, string keyText, string label)
        {
            if (string.IsNullOrWhiteSpace(keyText) || HasAnswerLine(sourceContent))
            {
                return;
            }
            var doc = keyCell.Document;
            Paragraph paragraph = new Paragraph(doc);
            Run run = new Run(doc, label + ": " + keyText);
            run.Font.Bold = true;
            paragraph.AppendChild(run);
            keyCell.AppendChild(paragraph);
        }

        /// <summary>
        /// True when a paragraph of the cell starts with one of the answer-section
        /// markers whose line is kept in the content.
        /// </summary>
        public static bool HasAnswerLine(Cell contentCell)
        {
            List<string> stampPrefixes = WordKeywords.QuestionCellMarkers()
                .Where(m => m.Value).Select(m => m.Key).ToList();
            foreach (Paragraph para in contentCell.GetChildNodes(NodeType.Paragraph, true))
            {
                string text = para.GetText().Trim();
                if (stampPrefixes.Any(m => text.StartsWith(m, StringComparison.CurrentCultureIgnoreCase)))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Finds count of paragraphs starting with text.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <param name="text">The text to find.</param>
        public static int FindCount(CompositeNode node, string text)
        {
            int count = 0;
            foreach (Node node2 in node.GetChildNodes(NodeType.Any, false))
            {
                if (node2 is Paragraph)
                {
                    if (((Paragraph)node2).GetText().Trim().StartsWith(text))
                    {
                        count++;
                    }
                }
                else if (node2 is CompositeNode)
                {
                    count += FindCount((CompositeNode)node2, text);
                }
            }
            return count;
        }

        /// <summary>
        /// Looks for a paragraph starting with one of the known question words followed by a
        /// number and returns the word as it is written in the document.
        /// </summary>
        public static string FindOtherQuestionTitle(CompositeNode src)
        {
            foreach (string word in WordKeywords.QuestionWordsOrdered)
            {
                Paragraph found = FindRange(src, new Regex("^" + WordKeywords.TitleNumberPattern(word),
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));
                if (found == null) continue;
                Match wordMatch = Regex.Match(found.GetText().Trim(),
                    "^(" + WordKeywords.TitleWordPattern(word) + ")", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                return wordMatch.Success ? wordMatch.Groups[1].Value : word;
            }
            return null;
        }

        /// <summary>
        /// Counts the paragraphs that start question number 1 with the given title.
        /// </summary>
        public static int CountFirstQuestions(CompositeNode src, string title)
        {
            if (WordKeywords.IsNewQuestionTitle(title))
            {
                var regex = new Regex("^" + WordKeywords.TitleWordPattern(title) + @"[ \u00A0\s\t]*(?:\s*(?:n\s*[°º˚]|n\.\s*[°º˚]?|nr\.?|no\.?|nomor|n[uú]m(?:ero|\.)?)\s*)?0*1(?![0-9])[ \u00A0]?[:：|.]",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                return CountMatching(src, regex);
            }
            int n = FindCount(src, title + " 1:");
            if (n <= 1) n += FindCount(src, title + " 1.");
            if (n <= 1) n += FindCount(src, title + " 1 :") + FindCount(src, title + " 1\u00A0:") + FindCount(src, title + " 1：");
            return n;
        }

        private static int CountMatching(CompositeNode node, Regex regex)
        {
            int count = 0;
            foreach (Node node2 in node.GetChildNodes(NodeType.Any, false))
            {
                if (node2 is Paragraph)
                {
                    if (regex.IsMatch(((Paragraph)node2).GetText().Trim()))
                    {
                        count++;
                    }
                }
                else if (node2 is CompositeNode)
                {
                    count += CountMatching((CompositeNode)node2, regex);
                }
            }
            return count;
        }

        /// <summary>
        /// Finds a paragraph starting with text.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <param name="text">The text to find.</param>
        /// <param name="isCaseSensitive">Whether to match case.</param>
        public static Paragraph FindRange(CompositeNode node, string text, bool isCaseSensitive = true)
        {
            foreach (Node node2 in node.GetChildNodes(NodeType.Any, false))
            {
                if (node2 is Paragraph)
                {
                    Paragraph paragraph = (Paragraph)node2;
                    if (!paragraph.GetText().Trim().StartsWith(text, isCaseSensitive ? StringComparison.Ordinal : StringComparison.CurrentCultureIgnoreCase))
                    {
                        continue;
                    }
                    return paragraph;
                }
                else if (node2 is CompositeNode)
                {
                    Paragraph paragraph = FindRange((CompositeNode)node2, text, isCaseSensitive);
                    if (paragraph != null)
                    {
                        return paragraph;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Finds a paragraph matching a regex.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <param name="regex">The regex to match.</param>
        public static Paragraph FindRange(CompositeNode node, Regex regex)
        {
            foreach (Node node2 in node.GetChildNodes(NodeType.Any, false))
            {
                if (node2 is Paragraph)
                {
                    Paragraph paragraph = (Paragraph)node2;
                    if (!regex.IsMatch(paragraph.GetText().Trim()))
                    {
                        continue;
                    }
                    return paragraph;
                }
                else if (node2 is CompositeNode)
                {
                    Paragraph paragraph = FindRange((CompositeNode)node2, regex);
                    if (paragraph != null)
                    {
                        return paragraph;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Parses question content cell into question sections and answer sections.
        /// </summary>
        /// <param name="contentCell">The cell containing question content.</param>
        public static List<List<Node>> ParseQuestionContent(Cell contentCell)
        {
            List<List<Node>> result = new List<List<Node>>();
            result.Add(new List<Node>());// Dãy nội dung câu hỏi
            result.Add(new List<Node>());// Dãy nội dung đáp án

            // Xác định nội dung phần đáp án: có thể là Đáp án, Phần tự luận, hoặc không có
            string answerIntent = null;
            bool explicitFlag = false;
            foreach (var marker in WordKeywords.QuestionCellMarkers())
            {
                if (FindRange(contentCell, marker.Key, false) != null)
                {
                    answerIntent = marker.Key;
                    explicitFlag = marker.Value;
                    break;
                }
            }

            bool isAnswerSection = false;

            foreach (Node node1 in contentCell.GetChildNodes(NodeType.Any, false))
            {
                if (!isAnswerSection && answerIntent != null)
                {
                    if (node1 is Paragraph)
                    {
                        Paragraph paragraph = (Paragraph)node1;
                        if (paragraph.GetText().Trim().StartsWith(answerIntent, StringComparison.CurrentCultureIgnoreCase))
                        {
                            isAnswerSection = true;
                            if (!explicitFlag)
                            {
                                continue;
                            }
                        }
                    }
                }

                if (isAnswerSection)
                {
                    result[1].Add(node1);
                }
                else
                {
                    result[0].Add(node1);
                }
            }

            // Vertically merged continuation rows add to the answer part
            if (contentCell.ParentRow != null && contentCell.ParentRow.NextSibling != null
                && contentCell.ParentRow.NextSibling is Row
                && ((Row)contentCell.ParentRow.NextSibling).FirstCell.CellFormat.VerticalMerge == CellMerge.Previous)
            {
                Row curRow = contentCell.ParentRow;
                do
                {
                    curRow = (Row)curRow.NextSibling;
                    result[1].AddRange(curRow.Cells[2].GetChildNodes(NodeType.Any, false).ToArray());
                }
                while (curRow.NextSibling != null && curRow.NextSibling is Row
                    && ((Row)curRow.NextSibling).FirstCell.CellFormat.VerticalMerge == CellMerge.Previous);
            }

            return result;
        }

        /// <summary>
        /// Finds an answer table in a list of nodes.
        /// </summary>
        /// <param name="nodes">The nodes.</param>
        public static Table FindAnswerTable(List<Node> nodes)
        {
            foreach (Node contentNode in nodes)
            {
                if (contentNode is Table)
                {
                    return (Table)contentNode;
                }
                if (contentNode is CompositeNode)
                {
                    Table tbl = FindAnswerTable(new List<Node>(((CompositeNode)contentNode).GetChildNodes(NodeType.Any, false).ToArray()));
                    if (tbl != null)
                    {
                        return tbl;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Gets all shapes in a node.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <param name="shapes">List of shape rectangles.</param>
        public static void GetShapes(Node node, List<RectangleF> shapes)
        {
            if (node is CompositeNode)
            {
                CompositeNode origCompositeNode = (CompositeNode)node;
                foreach (Node node2 in origCompositeNode.GetChildNodes(NodeType.Shape, true))
                {
                    Shape shape = (Shape)node2;
                    shapes.Add(shape.BoundsInPoints);
                }
                foreach (Node node3 in origCompositeNode.GetChildNodes(NodeType.OfficeMath, true))
                {
                    OfficeMath math2 = (OfficeMath)node3;
                    shapes.Add(math2.GetMathRenderer().BoundsInPoints);
                }
            }
        }

        /// <summary>
        /// Pads a string to a length with zeros behind a given leading number, e.g. "7", len 3 and 4 gives "407".
        /// </summary>
        public static string FixLength(string s, int len, int prefix)
        {
            return s.Length >= len ? s : prefix + new string('0', Math.Max(0, len - s.Length - 1)) + s;
        }

        /// <summary>
        /// Pads a string to fixed length with zeros or random number.
        /// </summary>
        /// <param name="s">The string to pad.</param>
        /// <param name="len">Target length.</param>
        /// <param name="fixTyped">Fix type: 0 for zeros, 10 for random.</param>
        /// <param name="usedPrefix">List of used prefixes for uniqueness.</param>
        public static string FixLength(string s, int len, int fixTyped, List<int> usedPrefix)
        {
            if (s.Length >= len)
            {
                return s;
            }
            else if (fixTyped == 10)
            {
                var rand = new Random(DateTime.Now.Millisecond);
                int start = rand.Next(1, 10);
                int firstNumber = start;
                while (usedPrefix.Contains(start))
                {
                    start++;
                    if (start == 10) start = 1;
                    if (start == firstNumber) { start = rand.Next(1, 10); usedPrefix.Clear(); break; }
                }
                usedPrefix.Add(start);
                return start + (len - s.Length - 1 > 0 ? "00000000000000000000000000000000".Substring(0, len - s.Length - 1) : "") + s;
            }
            return fixTyped + (len - s.Length - 1 > 0 ? "00000000000000000000000000000000".Substring(0, len - s.Length - 1) : "") + s;
        }

        /// <summary>
        /// Finds answer paragraphs in question content.
        /// </summary>
        /// <param name="sourceNodes">Source node list.</param>
        /// <param name="answerBullet">First answer character.</param>
        /// <param name="dapAnEnd">Answer terminator character.</param>
        /// <param name="lsAnswerPos">Output list of answer positions.</param>
        public static int FindAnswer(List<Node> sourceNodes, int answerBullet, string dapAnEnd, List<AnswerContent> lsAnswerPos)
        {
            int result = -1;
            AnswerContent dr = null;
            char next = (char)answerBullet;
            for (int k = 0; k < sourceNodes.Count; k++)
            {
                if (sourceNodes[k] is Paragraph)
                {
                    string nextMarker = next + dapAnEnd;
                    string midMarker = next + " " + dapAnEnd;
                    if (regexSolution.IsMatch(((Paragraph)sourceNodes[k]).Range.Text.TrimStart()))
                    {
                        dr = null;
                        continue;
                    }
                    if (((Paragraph)sourceNodes[k]).Range.Text.Trim().StartsWith(nextMarker) || ((Paragraph)sourceNodes[k]).Range.Text.Trim().StartsWith("#" + nextMarker))
                    {
                        dr = new AnswerContent();
                        dr.contents = new List<Node>();
                        if (((Paragraph)sourceNodes[k]).Range.Text.Trim().StartsWith("#" + nextMarker))
                        {
                            dr.isFixed = true;
                        }
                        lsAnswerPos.Add(dr);
                        next++;
                        if (result < 0)
                        {
                            result = k;
                        }
                    }
                    else if (((Paragraph)sourceNodes[k]).Range.Text.Trim().StartsWith(midMarker) || ((Paragraph)sourceNodes[k]).Range.Text.Trim().StartsWith("#" + midMarker))
                    {
                        dr = new AnswerContent();
                        dr.contents = new List<Node>();
                        lsAnswerPos.Add(dr);
                        if (((Paragraph)sourceNodes[k]).Range.Text.Trim().StartsWith("#" + midMarker))
                        {
                            dr.isFixed = true;
                            ((Paragraph)sourceNodes[k]).Range.Replace(new Regex("^" + Regex.Escape("#" + next + " " + dapAnEnd)), nextMarker);
                        }
                        else
                        {
                            ((Paragraph)sourceNodes[k]).Range.Replace(new Regex("^" + Regex.Escape(next + " " + dapAnEnd)), nextMarker);
                        }
                        next++;
                        if (result < 0)
                        {
                            result = k;
                        }
                    }
                }
                if (dr != null)
                {
                    dr.contents.Add(sourceNodes[k]);
                }
            }
            return result;
        }

        public static Paragraph GetParagraph(Document doc, string findText)
        {
            return GetParagraph(GetBody(doc), findText);
        }
        public static Paragraph GetParagraph(CompositeNode node, string findText)
        {
            foreach (Node node2 in node.GetChildNodes(NodeType.Any, false))
            {
                if (node2 is Paragraph)
                {
                    Paragraph paragraph = (Paragraph)node2;
                    if (!paragraph.GetText().TrimEnd('\r').TrimEnd('\n').Contains(findText))
                    {
                        continue;
                    }
                    return paragraph;
                }
                else if (node2 is CompositeNode)
                {
                    Paragraph paragraph = GetParagraph((CompositeNode)node2, findText);
                    if (paragraph != null)
                    {
                        return paragraph;
                    }
                }
            }
            return null;
        }

        public static bool ReplaceAll(Document doc, string findText, string replaceText, bool isWholeStory = false)
        {
            var opts = new FindReplaceOptions { FindWholeWordsOnly = false, MatchCase = true };
            int num = doc.Range.Replace(findText, replaceText, opts);
            if (isWholeStory)
            {
                var hf = doc.FirstSection.HeadersFooters;
                var obj = hf[HeaderFooterType.FooterPrimary];
                if (obj != null)
                    num += obj.Range.Replace(findText, replaceText, opts);
                var obj2 = hf[HeaderFooterType.HeaderPrimary];
                if (obj2 != null)
                    num += obj2.Range.Replace(findText, replaceText, opts);
            }
            return num > 0;
        }

        private static readonly Regex regexSolution = WordKeywords.SolutionLead;
    }
}
