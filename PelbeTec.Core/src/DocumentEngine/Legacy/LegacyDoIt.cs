/*
 * Builds exam papers from .docx question banks. DoIt walks each original test and draws the
 * requested number of questions per part, topic and level, writing them into copies of the test
 * and answer templates. When any topic has type 1, it then calls MixTest once per variant and once
 * more to rebuild the original test unshuffled. Settings arrive as public fields that a caller
 * sets before DoIt, and status, progress and messages leave through the On* callbacks. DoIt hands
 * MixTest the picked ranges, part rows, headers and the original key list; MixTest reorders parts,
 * questions and options, records each mapping in a shared tblTronDe table and turns it into
 * per-variant keys. Both methods share the rand generator, the isStop flag and the _progressValue
 * counter, while the three helpers at the end find options in source content and choose how many
 * option cells a row gets.
 */
using System.Data;
using System.Text;
using PelbeTec.Core.DocumentEngine;
using PelbeTec.Core.Services;
using PelbeTec.Words;
using PelbeTec.Words.Loading;
using PelbeTec.Words.Tables;
using System.Text.RegularExpressions;
using AppHelper = PelbeTec.Core.DocumentEngine.Legacy.TestHelper;

namespace PelbeTec.Core.DocumentEngine.Legacy;

public class LegacyDoIt
{
    /// <summary>
    /// Input tables, read by index. Table 0 maps a topic code (Ma) to its bank file (TenTep) and
    /// question type (LoaiCH). Table 2 holds the parts of each structure (Ma, Phan, Diem, Ten,
    /// NoiDung, NhomTron, SoPhanCon, Tron). Table 3 holds name/value settings, and DoIt writes the
    /// KieuDapAn row of table 3.
    /// </summary>
    public DataSet ds = new DataSet();
    public DataSet dsSettings = new DataSet();
    /// <summary>
    /// The structure row being generated. DoIt reads its Ma, ThoiGian and Tron columns, so it must
    /// be set before DoIt is called. Ma selects the parts in ds table 2, and ThoiGian fills the
    /// duration placeholders.
    /// </summary>
    public DataRow currentCauTrucRow;
    /// <summary>
    /// Folder that each bank file name from ds table 0 (TenTep) is combined with before the
    /// document is opened.
    /// </summary>
    public string path = "";
    public string selectedPath = "";
    /// <summary>
    /// Shared stop flag. DoIt clears it at the start. It is set by a caller, by a shortage of
    /// questions, by an unreadable solution table or by an exception, and the loops in DoIt and
    /// MixTest check it and break out.
    /// </summary>
    public bool isStop;
    /// <summary>
    /// Read as a composite format string after a successful run and replaced by the result of
    /// formatting it with the total number of variants, so a caller puts the template here before
    /// DoIt.
    /// </summary>
    public string successMessage = "";
    private Random rand = new Random();
    // Generator settings, set by the caller before DoIt
    public string txtTieuDeCauText = "";
    public string txtTieuDeCauSauText = "";
    /// <summary>
    /// Variants per original test. It is parsed with int.TryParse, so non-numeric text gives 0 and
    /// no variant files are produced, while the original tests are still built.
    /// </summary>
    public string txtSoDeText = "1";
    /// <summary>
    /// Number of original tests to build. The loop in DoIt runs from the start number for this many
    /// iterations, so 0 or non-numeric text builds none.
    /// </summary>
    public string txtDeGocText = "1";
    /// <summary>
    /// First number for both the original tests and the generated test codes. Example: with 5, the
    /// original tests are numbered 5, 6, … and the first generated code is built from 5.
    /// </summary>
    public string txtStartMaDeText = "1";
    /// <summary>
    /// Digit width of generated test codes. It is parsed into codeDigits, and a parse failure
    /// leaves 0 there, which turns off zero padding in mode 0.
    /// </summary>
    public string txtMaDeText = "2";
    /// <summary>
    /// Chooses how a generated code is built from its running number. 0 pads with zeros. 1 hands
    /// FixLength a random value from 1 to 9. 2 hands it CodePrefixDigit clamped to 0..9. 3 hands it
    /// the number of the original test that will use the code. Any other value pads with zeros.
    /// </summary>
    public int CodePrefixMode;
    public int CodePrefixDigit;
    /// <summary>
    /// Appended after the width is fixed, so it never counts toward the digit width. Example: width
    /// 3, number 7 and suffix "A" give 007A in mode 0.
    /// </summary>
    public string CodeSuffix = "";
    public string txtKCCauText = "";
    public string txtKCPAText = "";
    /// <summary>
    /// Answer style index. Values 0 and 1 give uppercase bullets from 'A' and higher ones lowercase
    /// from 'a'. Even values end options with '.' and odd ones with ')'. The value is also written
    /// to ds table 3 under KieuDapAn.
    /// </summary>
    public int txtKieuDapAnSelectedIndex;
    /// <summary>
    /// Left indent of option tables, in points. It is subtracted from a 525-point line to size the
    /// table, and from the character budget in CalculateAnswerColumnCount.
    /// </summary>
    public string txtAnswerLeftIndentText = "";
    /// <summary>
    /// First printed question number. It is parsed into startAnswer, and a non-numeric value gives
    /// 0, so the first question prints as 0.
    /// </summary>
    public string txtTuCauText = "1";
    /// <summary>
    /// Line height index. Question and option paragraphs use exact spacing of 12 + 6 × index
    /// points. Example: index 2 gives 24 pt.
    /// </summary>
    public int cbLineHeightSelectedIndex;
    /// <summary>
    /// Restart numbering at each part. DoIt uses it only when the structure row's Tron is not set,
    /// and UpdateRestartIndex forces it off for fully shuffled structures.
    /// </summary>
    public bool cbkRestartIndexChecked;
    /// <summary>
    /// When false, MixTest turns each option table into tab-separated paragraphs after filling it.
    /// When true, the tables stay in the document.
    /// </summary>
    public bool cbkAnswerInTableChecked;
    /// <summary>
    /// When set, and the run ends without a stop, all test files are merged into one document, all
    /// answer files into another, and the sources are deleted.
    /// </summary>
    public bool cbMergeToOneDocChecked;
    /// <summary>
    /// Path of the test template. It is copied for each original test and for each variant. The
    /// copy must contain a {NOIDUNG} or {CONTENT} paragraph, which marks where content goes.
    /// </summary>
    public string txtMauDeThiText = "";
    /// <summary>
    /// Path of the answer template. It is copied once per original test to the key file, and that
    /// copy is opened twice: once for the key table and once for the solutions.
    /// </summary>
    public string txtMauDapAnText = "";
    /// <summary>
    /// Path of a text file of question codes to deprioritise. It is read only when the file exists.
    /// Codes are separated by commas or line breaks.
    /// </summary>
    public string txtCauHoiKhongUuTienText = "";
    /// <summary>
    /// Path of a text file of codes that must be picked whenever they appear among a level's
    /// candidates. Codes are separated by commas or line breaks and compared in lower case.
    /// </summary>
    public string txtCauHoiFixedText = "";
    /// <summary>
    /// Test files produced by the last run. DoIt clears and refills it through a local alias,
    /// MixTest adds each variant, and the merge step reads it.
    /// </summary>
    public List<string> ResultTestFiles = new List<string>();
    public List<string> ResultAnswerFiles = new List<string>();
    /// <summary>
    /// Test codes, one per variant. A caller may pre-fill it; otherwise DoIt generates them. DoIt
    /// reads it from index 0 in order and does not clear it, so codes from an earlier run are read
    /// again.
    /// </summary>
    public List<string> listMaDe = new List<string>();
    public Action<string>? OnStatusText;
    public Action<int>? OnProgressMax;
    public Action<int>? OnProgressValue;
    public Action<string>? OnMessage;
    /// <summary>
    /// Progress counter shared by DoIt and MixTest. Both increment it, and neither resets it; they
    /// send OnProgressValue(0) separately before a new phase.
    /// </summary>
    private int _progressValue;
    /// <summary>
    /// Index of the cell in a bank-table row that holds the question content, including options and
    /// solution.
    /// </summary>
    private const int CONTENT_COL = 2;
    /// <summary>
    /// Multiplier for the character budget and the width thresholds in CalculateAnswerColumnCount.
    /// At 1 the budget is 80 characters per line.
    /// </summary>
    private const double answerTableWeight = 1d;
    /// <summary>
    /// Set to the exception that ended the last DoIt, or cleared to null at the start of a run.
    /// </summary>
    public Exception? FailureException { get; private set; }

    /// <summary>
    /// Holds a settings folder path and an in-memory key/value store, which DoIt fills with layout
    /// choices at the end of each run.
    /// </summary>
    private static class StaticIO
    {
        public static void SaveConfigs(string file, ConfigValues cfg)
        {
        }

        public static string SettingPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelbeTec");
        public static readonly ConfigValues Configs = new ConfigValues();

        public class ConfigValues
        {
            private readonly Dictionary<string, string> _data = new Dictionary<string, string>();

            /// <summary>
            /// Reading a missing key returns an empty string instead of throwing. Setting a key
            /// adds it or overwrites the old value.
            /// </summary>
            public string this[string key]
            {
                get
                {
                    string? value;
                    if (!_data.TryGetValue(key, out value)) return "";
                    return value;
                }
                set
                {
                    _data[key] = value;
                }
            }
        }
    }

    /// <summary>
    /// A fully shuffled structure always turns restart numbering off. Otherwise it follows
    /// BatDauLai being "1".
    /// </summary>
    private void UpdateRestartIndex(DataRow row)
    {
        bool isTron = false;
        // Both the IsNull test and the DBNull comparison guard the cast to bool, so a null Tron
        // counts as not shuffled. A non-bool value would throw at the cast.
        if (!row.IsNull("Tron") && row["Tron"] != DBNull.Value)
        {
            isTron = (bool)row["Tron"];
        }
        if (isTron)
        {
            cbkRestartIndexChecked = false;
            return;
        }
        bool isBatDauLai = false;
        if (!row.IsNull("BatDauLai") && row["BatDauLai"] != DBNull.Value)
        {
            // The value is compared as text, so a numeric 1 and the string "1" both turn restart
            // on, while a bool true prints as "True" and does not.
            isBatDauLai = row["BatDauLai"].ToString() == "1";
        }
        cbkRestartIndexChecked = isBatDauLai;
    }

    /// <summary>
    /// Quotes are doubled so codes can be placed inside DataTable.Select filter literals.
    /// </summary>
    private static string EscapeFilterValue(string value)
    {
        return value.Replace("'", "''");
    }

    /// <summary>
    /// Builds every original test and its variants into folder. It stops early when isStop is set,
    /// whether by a caller or by a shortage of questions. It always clears and refills
    /// ResultTestFiles and ResultAnswerFiles. On an exception it records FailureException and
    /// deletes the files still marked in progress.
    /// </summary>
    public void DoIt(object folder)
    {
        // Cleared first so a stop left over from an earlier run or set by a caller beforehand does
        // not end this run at once.
        isStop = false;
        FailureException = null;
        bool success = true;
        // Running variant number across all original tests. It starts at 1 for the first variant,
        // and MixTest uses 0 to mean the unshuffled original test.
        int docCode = 0;
        Document? allDoc = null, answerAllDoc = null;
        Document? tmpDoc = null;
        Document? doc = null;
        // The result lists are cleared here and then filled through the local aliases below, which
        // refer to the same list objects.
        ResultTestFiles.Clear();
        ResultAnswerFiles.Clear();
        List<string> resultTestFiles = ResultTestFiles;
        List<string> resultAnswerFiles = ResultAnswerFiles;
        int startAnswer = 1;
        // MixTest keeps option tables only when the caller asked for them. Otherwise it flattens
        // each table into tab-separated paragraphs.
        bool removeTable = !cbkAnswerInTableChecked;
        // A non-numeric entry leaves 0 here, because TryParse writes 0 on failure. The initializer
        // to 1 does not survive it.
        int.TryParse(txtTuCauText, out startAnswer);
        // Bank documents opened so far, keyed by file name. Later original tests reuse the same
        // loaded document instead of reading the file again.
        Dictionary<string, Document> dicCacheFiles = new Dictionary<string, Document>();
        // Paths of .docx files being written; they are removed again when
        // generation fails so no truncated files are left behind.
        HashSet<string> inFlightFiles = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            // The regexes pick out options that refer to other options by letter ("answer A and
            // C") and "all of the above" phrasing, so those options can be pinned during
            // shuffling.
            string answerRegexText = LanguageData.Instance.LanguageCode == "vi" ?
                "(cả|các|phương án|đáp án).+([A-M])[ ,&].*?([A-M])[ ,&]?.*?([A-Z]?)" :
                "(all|answer).+([A-M])[ ,&].*?([A-M])[ ,&]?.*?([A-M]?)";
            string regexFixText = LanguageData.Instance.LanguageCode == "vi" ?
                @"tất.*(phương|đáp)\sán|các.*(phương|đáp)\sán.*trên|cả.*(phương|đáp)\sán|cả.*(phương|đáp)\sán.*đều.*" :
                "All.*(above|others)";
            // Both regexes are built once per run and passed to every MixTest call. There they pin
            // options that name other options or say "all of the above".
            Regex regexFix = new Regex(answerRegexText);
            Regex regexFixOthers = new Regex(regexFixText);
            // Local copies of the question title and the text after the number; the copy of the
            // title may gain a trailing space below.
            string tieuDeCau = this.txtTieuDeCauText;
            string tieuDeCauSau = this.txtTieuDeCauSauText;
            // A separating space is ensured after a non-empty question title, so "Câu" prints as
            // "Câu 1".
            if (tieuDeCau.Trim().Length > 0 && tieuDeCau[tieuDeCau.Length - 1] != ' ')
            {
                tieuDeCau = tieuDeCau + " ";
            }
            int kieuDapAn = this.txtKieuDapAnSelectedIndex;
            // If a KieuDapAn row exists, the first one is updated in place. Otherwise one is
            // added, so the table records the answer style chosen for this run.
            DataRow[] drsKieuDapAn = ds.Tables[3].Select("Name='KieuDapAn'");
            if (drsKieuDapAn.Length > 0)
            {
                drsKieuDapAn[0]["Value"] = kieuDapAn;
            }
            else
            {
                DataRow drNew = ds.Tables[3].NewRow();
                drNew["Name"] = "KieuDapAn";
                drNew["Value"] = kieuDapAn;
                ds.Tables[3].Rows.Add(drNew);
            }
            // Answer styles 0 and 1 use uppercase bullets from 'A' (65). Higher styles use
            // lowercase from 'a' (97).
            int bullet = kieuDapAn < 2 ? 65 : 97;
            int soDe = 0;
            // soDe of 0 leaves the variant loop empty. Each original test is still built, and when
            // there are variants it is also rebuilt through MixTest.
            int.TryParse(this.txtSoDeText, out soDe);
            int firstDeGoc = 0;
            int.TryParse(this.txtDeGocText, out firstDeGoc);
            double spaceQ = 0;
            // Spacing and indent values are read as points. A parse failure leaves 0, which means
            // no extra spacing and no indent in MixTest.
            double.TryParse(this.txtKCCauText, out spaceQ);
            double spaceA = 0;
            double.TryParse(this.txtKCPAText, out spaceA);
            double indentA = 0;
            double.TryParse(this.txtAnswerLeftIndentText, out indentA);
            int lineHeight = cbLineHeightSelectedIndex;
            // Index of the next unused code in listMaDe. It is shared across all original tests,
            // so the codes are split between them in order.
            int listMaDeIndex = 0;
            // Set once any required question is picked. At the end of the run it marks the
            // structure in tblReUp.
            bool isReUp = false;
            // Even style indices end options with ".", odd ones with ")".
            string answerEndText = (kieuDapAn % 2) == 0 ? "." : ")";
            // Duration text substituted for the {DURATION} and {THOI_GIAN} placeholders in every
            // generated document.
            string duration = currentCauTrucRow["ThoiGian"].ToString();
            // Two local tables. tblCauHoi maps a structure code to comma-separated required codes,
            // one row per part. tblReUp records whether a structure's required lists are spent.
            DataSet dsData = new DataSet();
            DataTable tblCauHoi = new DataTable();
            tblCauHoi.Columns.Add("Ma", typeof(string));
            tblCauHoi.Columns.Add("CH", typeof(string));
            dsData.Tables.Add(tblCauHoi);
            DataTable tblReUp = new DataTable();
            tblReUp.Columns.Add("Ma", typeof(string));
            tblReUp.Columns.Add("CHECKED", typeof(bool));
            dsData.Tables.Add(tblReUp);
            // The default view is filtered to the current structure, so ToTable below copies only
            // its rows, in table order, one row per part index.
            dsData.Tables[0].DefaultView.RowFilter = "Ma='" + EscapeFilterValue(currentCauTrucRow["Ma"].ToString()) + "'";
            DataRow[] drsReUp = dsData.Tables[1].Select("Ma='" + EscapeFilterValue(currentCauTrucRow["Ma"].ToString()) + "'");
            DataTable tblCauHoi1 = new DataTable();
            // tblCauHoi1 holds the per-part required question codes for this structure. It is read
            // only while the structure's re-use flag is unset.
            if (drsReUp.Length == 0 || (bool)drsReUp[0]["CHECKED"] == false)
            {
                tblCauHoi1 = dsData.Tables[0].DefaultView.ToTable();
            }
            // isTron comes from the structure row itself. When set, it disables part headers,
            // per-part shuffling and restart numbering.
            bool isTron = false;
            if (!currentCauTrucRow.IsNull("Tron") && currentCauTrucRow["Tron"] != DBNull.Value)
            {
                isTron = (bool)currentCauTrucRow["Tron"];
            }
            bool restartIndex = false;
            // Restart numbering only applies when the structure is not fully shuffled, since a
            // full shuffle mixes parts together.
            if (!isTron)
            {
                restartIndex = cbkRestartIndexChecked;
            }
            // Parts of the current structure in table order. This order fixes the part indices
            // used in dicPart, dicRange, dicHeader and tblCauHoi1.
            DataRow[] drsPhanThi = ds.Tables[2].Select("Ma='" + EscapeFilterValue(currentCauTrucRow["Ma"].ToString()) + "'");
            bool noVariants = true;
            // The number of original tests comes straight from the parsed setting; generated codes
            // use at least 1 instead.
            int deGocCount = firstDeGoc;
            // Any chosen topic whose question type is 1 (questions with options) means the
            // structure gets shuffled variants.
            foreach (DataRow drPhan in drsPhanThi)
            {
                // Each part's Phan field is a '$'-separated list of "topic^level^count" entries.
                // Empty entries are skipped.
                string[] qs = drPhan["Phan"].ToString().Split('$');
                for (int j = 0; j < qs.Length; j++)
                {
                    string q = qs[j];
                    if (isStop) break;
                    if (q.Trim().Length == 0) continue;
                    string[] questions = q.Split('^');
                    // Only the topic code, the first '^' field, is looked up. A single type-1
                    // topic is enough, so the loop breaks at the first one found.
                    DataRow[] drCauHoi = ds.Tables[0].Select("Ma='" + EscapeFilterValue(questions[0]) + "'");
                    if (drCauHoi.Length > 0 && Convert.ToInt32(drCauHoi[0]["LoaiCH"]) == 1)
                    {
                        noVariants = false;
                        break;
                    }
                }
                if (isStop) break;
            }
            // HTML report of questions whose key rows lack a score. The closing tags are appended,
            // and the report saved as a .docx, only when at least one row was added.
            StringBuilder sb = new StringBuilder();
            // Question codes already written to the HTML report, so that each code appears in it
            // once.
            List<string> exceptCauHoiList = new List<string>();
            sb.Append("<html><head><meta charset='utf-8'/><style>.cell-h-l{border:1px solid #000} .cell-h{border-top:1px solid #000;border-bottom:1px solid #000;border-right:1px solid #000} .cell-l{border-bottom:1px solid #000;border-right:1px solid #000;border-left:1px solid #000} .cell{border-bottom:1px solid #000;border-right:1px solid #000}</style></head><body><table style='width:100%'><tr><th class='cell-h-l'>" + LanguageData.Instance.Get("question_code", "Mã câu hỏi") + "</th><th class='cell-h'>" + LanguageData.Instance.Get("error", "Lỗi") + "</th></tr>");
            // Lowercased codes picked by earlier original tests in this run. Selection prefers
            // codes that are not in it, and a level whose codes are all used clears them again.
            List<string> currentUsedQuestions = new List<string>();
            List<string> exceptAnswerArray = new List<string>();
            // The file of codes not to prioritise is lowercased and split on commas and line
            // breaks, so codes match without regard to case.
            if (txtCauHoiKhongUuTienText.Trim().Length > 0 && File.Exists(txtCauHoiKhongUuTienText))
            {
                string exceptQues = File.ReadAllText(txtCauHoiKhongUuTienText).ToLower();
                exceptAnswerArray.AddRange(exceptQues.Split(",\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries));
            }
            // Parsed layout per topic key. Each original test and each part asking for the same
            // topic reuses it.
            Dictionary<string, Dictionary<string, List<object[]>>> dicCachePhan = new Dictionary<string, Dictionary<string, List<object[]>>>();
            // Created on the first original test that has variants and then reused, so each
            // variant adds a column to the same horizontal sheet and rows to the same vertical
            // sheet.
            DataTable? sheet2 = null, tblDapAnXls = null;
            // Part header RTF by part index. It is filled only while the first original test is
            // built, and only when the structure is not fully shuffled; later tests and MixTest
            // read it.
            Dictionary<int, string> dicHeader = new Dictionary<int, string>();
            List<string> cauHoiFixedArray = new List<string>();
            if (txtCauHoiFixedText.Length > 0 && File.Exists(txtCauHoiFixedText))
            {
                string cauHoiFixed = File.ReadAllText(txtCauHoiFixedText).ToLower();
                cauHoiFixedArray.AddRange(cauHoiFixed.Split(",\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries));
            }
            // One string per original test: its code followed by the joined keys in original
            // order.
            List<string> dsCauHoiDaChon = new List<string>();
            // One string per original test: its code followed by comma-joined picked codes. It is
            // written to the question list file at the end of a successful run.
            List<string> dsCauTrucDaChon = new List<string>();
            // Matrix document. A title is added here, and each original test appends its heading
            // and a table of picked codes; it is saved only when the run ends without a stop.
            Document docMatrix = new Document();
            CompositeNode bListOfUsedQuestions = AppHelper.GetBody(docMatrix);
            Paragraph pListOfUsedQuestions = new Paragraph(docMatrix);
            bListOfUsedQuestions.AppendChild(pListOfUsedQuestions);
            pListOfUsedQuestions.AppendChild(new Run(docMatrix, LanguageData.Instance.Get("question_used", "DANH SÁCH CÂU HỎI TRONG ĐỀ THI")));
            pListOfUsedQuestions.ParagraphFormat.Style.Font.Bold = true;
            pListOfUsedQuestions.ParagraphFormat.Style.Font.Size = 14;
            pListOfUsedQuestions.ParagraphFormat.Alignment = ParagraphAlignment.Center;
            int startMaDe = 1;
            int.TryParse(this.txtStartMaDeText, out startMaDe); // The mã đề code's first index
            // Answer keys, solutions and spreadsheets go into one subfolder, and question lists,
            // the error report and the matrix into another. Both are created when missing.
            string dirAnswer = Path.Combine(folder.ToString(), LanguageData.Instance.Get("answer_key", "DapAn"));
            string dirDSCauHoi = Path.Combine(folder.ToString(), LanguageData.Instance.Get("picked_questions", "CauHoiDaChon"));
            if (!Directory.Exists(dirAnswer))
                Directory.CreateDirectory(dirAnswer);
            if (!Directory.Exists(dirDSCauHoi))
                Directory.CreateDirectory(dirDSCauHoi);
            string excludedCodesText = "";
            // Stays empty unless the text above is non-empty. It is still written to the
            // USED_RANDOM_LIST setting and passed to the variant MixTest calls.
            List<int> excludedNumericCodes = new List<int>();
            if (!string.IsNullOrEmpty(excludedCodesText))
            {
                foreach (string part in excludedCodesText.Split(','))
                {
                    if (int.TryParse(part, out int code)) excludedNumericCodes.Add(code);
                }
            }
            // Test codes are generated only when the caller did not supply them. One code is made
            // for every variant of every original test, consumed in order through listMaDeIndex.
            if (listMaDe.Count == 0)
            {
                int codeDigits = 2;
                // A parse failure writes 0 into codeDigits, replacing the 2 it was given above.
                int.TryParse(txtMaDeText, out codeDigits);
                // At least one code per original test is made even when soDe is 0, so the list is
                // never left empty by this branch.
                int testCount = Math.Max(1, soDe);
                // Example: 3 variants and 2 original tests give 6 codes.
                int sourceCount = testCount * Math.Max(1, firstDeGoc);
                Random codeRand = new Random();
                for (int i = 0; i < sourceCount; i++)
                {
                    // The running numbers start at startMaDe, one per code. Example: start 1,
                    // width 3 and mode 0 give 001, 002, 003, … and a number already as wide as the
                    // width stays unchanged.
                    string raw = (i + startMaDe).ToString();
                    // In mode 3, (i / testCount) + startMaDe is the number of the original test
                    // that will consume this code, because each original test takes testCount
                    // consecutive codes. Example: 3 variants from start 1 give 1 for i = 0..2 and
                    // 2 for i = 3..5.
                    string maDeBase = CodePrefixMode switch
                    {
                        // Numeric order fills the requested width with 0. A width smaller than the
                        // current key must remain exact instead of being cut from the left.
                        0 => raw.Length >= codeDigits ? raw : raw.PadLeft(codeDigits, '0'),
                        1 => AppHelper.FixLength(raw, codeDigits, codeRand.Next(1, 10)),
                        2 => AppHelper.FixLength(raw, codeDigits, Math.Clamp(CodePrefixDigit, 0, 9)),
                        3 => AppHelper.FixLength(raw, codeDigits, (i / testCount) + startMaDe),
                        _ => raw.PadLeft(codeDigits, '0'),
                    };
                    listMaDe.Add(maDeBase + CodeSuffix);
                }
            }
            // Original tests are numbered from startMaDe, the same start used for test codes.
            for (int soDeGoc = startMaDe; soDeGoc < startMaDe + deGocCount; soDeGoc++)
            {
                // Reseeded per original test from the current millisecond, so two runs can repeat
                // a selection.
                rand = new Random(DateTime.Now.Millisecond);
                // Shuffle map for this original test: one row per answer-sheet question per
                // variant. TRONCLn holds the letter of the original option printed in slot n.
                // MixTest adds rows and extra TRONCL columns, and the table is saved per original
                // test.
                DataTable tblTronDe = new DataTable();
                tblTronDe.Columns.Add("MAMON").Caption = LanguageData.Instance.Get("subject_col", "MAMON");
                tblTronDe.Columns.Add("MADE").Caption = LanguageData.Instance.Get("test_col", "MADE");
                tblTronDe.Columns.Add("CAUHOI").Caption = LanguageData.Instance.Get("mixed_question_col", "CAUHOI");
                tblTronDe.Columns.Add("CAUTRON").Caption = LanguageData.Instance.Get("question_col", "CAUTRON");
                tblTronDe.Columns.Add("TRONCL1").Caption = LanguageData.Instance.Get("mixed_answer_col1", "TRONCL1");
                tblTronDe.Columns.Add("TRONCL2").Caption = LanguageData.Instance.Get("mixed_answer_col2", "TRONCL2");
                tblTronDe.Columns.Add("TRONCL3").Caption = LanguageData.Instance.Get("mixed_answer_col3", "TRONCL3");
                tblTronDe.Columns.Add("TRONCL4").Caption = LanguageData.Instance.Get("mixed_answer_col4", "TRONCL4");
                tblTronDe.Columns.Add("TRONCL5").Caption = LanguageData.Instance.Get("mixed_answer_col5", "TRONCL5");
                tblTronDe.Columns.Add("TRONCL6").Caption = LanguageData.Instance.Get("mixed_answer_col6", "TRONCL6");
                tblTronDe.Columns.Add("TRONCL7").Caption = LanguageData.Instance.Get("mixed_answer_col7", "TRONCL7");
                tblTronDe.Columns.Add("TRONCL8").Caption = LanguageData.Instance.Get("mixed_answer_col8", "TRONCL8");
                // Key of the original test in original order, with subject, question number and
                // key. It is saved as a spreadsheet per original test.
                DataTable tblDapAn = new DataTable();
                tblDapAn.Columns.Add("MAMON").Caption = LanguageData.Instance.Get("subject_col", "MAMON");
                tblDapAn.Columns.Add("CAUHOI").Caption = LanguageData.Instance.Get("question_col", "CAUHOI");
                tblDapAn.Columns.Add("DAPAN").Caption = LanguageData.Instance.Get("correct_col", "DAPAN");
                List<string> allCauHoi = new List<string>();
                if (isStop) break;
                // Codes picked for this original test in pick order. It feeds the matrix table,
                // the used-question list and the question list file.
                List<string> cauHoiList = new List<string>();
                // The test path and the path of its table-form listing. Both names end with the
                // original test number.
                string stOriginalTest = Path.Combine(folder.ToString(), LanguageData.Instance.Get("original_test", "DeGoc_") + soDeGoc.ToString() + ".docx");
                string stOriginalTestInTable = Path.Combine(folder.ToString(), LanguageData.Instance.Get("original_test_table", "DeGoc_Trong_Bang") + soDeGoc.ToString() + ".docx");
                // Stale outputs of the same number are deleted first, because File.Copy below
                // fails if the target exists.
                if (File.Exists(stOriginalTest)) File.Delete(stOriginalTest);
                if (File.Exists(stOriginalTestInTable)) File.Delete(stOriginalTestInTable);
                // Prepare files for work files
                Document docOriginalTest = new Document();
                // docOriginalTest is the landscape listing saved to stOriginalTestInTable. It has
                // a title and a 6-column table of index, code, content, key, type and level, and
                // each picked bank row is copied into it.
                CompositeNode bOriginalText = AppHelper.GetBody(docOriginalTest);
                docOriginalTest.Sections[0].PageSetup.Orientation = Orientation.Landscape;
                pListOfUsedQuestions = new Paragraph(docOriginalTest);
                bOriginalText.AppendChild(pListOfUsedQuestions);
                pListOfUsedQuestions.AppendChild(new Run(docOriginalTest, LanguageData.Instance.Get("question_used", "DANH SÁCH CÂU HỎI TRONG ĐỀ THI")));
                pListOfUsedQuestions.ParagraphFormat.Style.Font.Bold = true;
                pListOfUsedQuestions.ParagraphFormat.Style.Font.Size = 14;
                pListOfUsedQuestions.ParagraphFormat.Alignment = ParagraphAlignment.Center;
                Table tblOriginalListOfUsedQuestions = new Table(docOriginalTest);
                // The table goes right after the title paragraph. The title variable is then
                // reused to point at each header cell's first paragraph.
                pListOfUsedQuestions.ParentNode.InsertAfter(tblOriginalListOfUsedQuestions, pListOfUsedQuestions);
                Row rOriginalListOfUsedQuestions = new Row(docOriginalTest);
                tblOriginalListOfUsedQuestions.Rows.Add(rOriginalListOfUsedQuestions);
                TestHelper.AddCells(rOriginalListOfUsedQuestions, 6);
                pListOfUsedQuestions = rOriginalListOfUsedQuestions.Cells[0].FirstChild as Paragraph;
                pListOfUsedQuestions.Runs[0].Text = LanguageData.Instance.Get("index_col_label", "STT");
                pListOfUsedQuestions.ParagraphFormat.Style.Font.Bold = true;
                pListOfUsedQuestions.ParagraphFormat.Alignment = ParagraphAlignment.Center;
                pListOfUsedQuestions = rOriginalListOfUsedQuestions.Cells[1].FirstChild as Paragraph;
                pListOfUsedQuestions.Runs[0].Text = LanguageData.Instance.Get("code_col_label", "Mã");
                pListOfUsedQuestions.ParagraphFormat.Style.Font.Bold = true;
                pListOfUsedQuestions.ParagraphFormat.Alignment = ParagraphAlignment.Center;
                pListOfUsedQuestions = rOriginalListOfUsedQuestions.Cells[2].FirstChild as Paragraph;
                pListOfUsedQuestions.Runs[0].Text = LanguageData.Instance.Get("content_col_label", "Nội dung");
                pListOfUsedQuestions.ParagraphFormat.Style.Font.Bold = true;
                pListOfUsedQuestions.ParagraphFormat.Alignment = ParagraphAlignment.Center;
                pListOfUsedQuestions = rOriginalListOfUsedQuestions.Cells[3].FirstChild as Paragraph;
                pListOfUsedQuestions.Runs[0].Text = LanguageData.Instance.Get("key_col_label", "Đáp án");
                pListOfUsedQuestions.ParagraphFormat.Style.Font.Bold = true;
                pListOfUsedQuestions.ParagraphFormat.Alignment = ParagraphAlignment.Center;
                pListOfUsedQuestions = rOriginalListOfUsedQuestions.Cells[4].FirstChild as Paragraph;
                pListOfUsedQuestions.Runs[0].Text = LanguageData.Instance.Get("type_col_label", "Loại");
                pListOfUsedQuestions.ParagraphFormat.Style.Font.Bold = true;
                pListOfUsedQuestions.ParagraphFormat.Alignment = ParagraphAlignment.Center;
                pListOfUsedQuestions = rOriginalListOfUsedQuestions.Cells[5].FirstChild as Paragraph;
                pListOfUsedQuestions.Runs[0].Text = LanguageData.Instance.Get("level_col_label", "Mức độ");
                pListOfUsedQuestions.ParagraphFormat.Style.Font.Bold = true;
                pListOfUsedQuestions.ParagraphFormat.Alignment = ParagraphAlignment.Center;
                // border cell
                AppHelper.BorderCell(rOriginalListOfUsedQuestions.Cells[0]);
                AppHelper.BorderCell(rOriginalListOfUsedQuestions.Cells[1]);
                AppHelper.BorderCell(rOriginalListOfUsedQuestions.Cells[2]);
                AppHelper.BorderCell(rOriginalListOfUsedQuestions.Cells[3]);
                AppHelper.BorderCell(rOriginalListOfUsedQuestions.Cells[4]);
                AppHelper.BorderCell(rOriginalListOfUsedQuestions.Cells[5]);
                // Set some width for Cells
                rOriginalListOfUsedQuestions.Cells[0].CellFormat.Width = 40;
                rOriginalListOfUsedQuestions.Cells[1].CellFormat.Width = 60;
                rOriginalListOfUsedQuestions.Cells[4].CellFormat.Width = 60;
                rOriginalListOfUsedQuestions.Cells[5].CellFormat.Width = 60;
                tblOriginalListOfUsedQuestions.PreferredWidth = PreferredWidth.FromPercent(100);
                //Copy form
                File.Copy(txtMauDeThiText, stOriginalTest);
                // From here, a failure deletes the copied template through inFlightFiles instead
                // of leaving a partly filled test behind.
                inFlightFiles.Add(stOriginalTest);
                // tmpDoc is the working test. Questions are inserted at its content placeholder,
                // and it is saved over stOriginalTest only when no variants are made.
                tmpDoc = new Document(stOriginalTest);
                // Any key file left over for this number is deleted so that File.Copy can create
                // it, since that overload fails when the target exists.
                string stFileOriginalKey = Path.Combine(dirAnswer, LanguageData.Instance.Get("original_test_key", "DADeGoc_") + soDeGoc.ToString() + ".docx");
                if (File.Exists(stFileOriginalKey))
                    File.Delete(stFileOriginalKey);
                File.Copy(txtMauDapAnText, stFileOriginalKey);
                inFlightFiles.Add(stFileOriginalKey);
                // Two documents are opened from the same answer template. answerAllDoc receives
                // the key table and allDoc the worked solutions. Each is saved to its own path.
                answerAllDoc = new Document(stFileOriginalKey);
                // allDoc is opened from the same key copy but saved later under the solution file
                // name, so writing to it never changes the key file.
                allDoc = new Document(stFileOriginalKey);
                // Without any type-1 topic, the original files themselves are the deliverables.
                // Otherwise the variants are, and MixTest adds them.
                if (noVariants)
                {
                    resultTestFiles.Add(stOriginalTest);
                    resultAnswerFiles.Add(stFileOriginalKey);
                }

                // The original test's own code. It fills the code placeholders of the three
                // documents and names the solution file and the per-test lists.
                string maDe = AppHelper.FixLength(soDeGoc.ToString(), 0, 0);
                CompositeNode bNoiDung = AppHelper.GetBody(tmpDoc);
                // The code and duration placeholders are replaced in both spellings in each of the
                // three documents before content is inserted.
                AppHelper.ReplaceAll(tmpDoc, "{MADE}", maDe);
                AppHelper.ReplaceAll(tmpDoc, "{CODE}", maDe);
                AppHelper.ReplaceAll(tmpDoc, "{DURATION}", duration);
                AppHelper.ReplaceAll(tmpDoc, "{THOI_GIAN}", duration);
                // Both placeholder spellings are accepted. One of them must be present in the
                // template.
                pListOfUsedQuestions = AppHelper.GetParagraph(tmpDoc, "{NOIDUNG}");
                if (pListOfUsedQuestions == null) pListOfUsedQuestions = AppHelper.GetParagraph(tmpDoc, "{CONTENT}");
                // Content goes before childNode, the placeholder's next sibling, so removing the
                // placeholder keeps the anchor valid. If neither placeholder exists, this line
                // throws and the run fails.
                bNoiDung = pListOfUsedQuestions.ParentNode;
                Node childNode = pListOfUsedQuestions.NextSibling;
                pListOfUsedQuestions.Remove();
                CompositeNode bNoiDungDapAn = AppHelper.GetBody(allDoc);
                AppHelper.ReplaceAll(allDoc, "{MADE}", maDe);
                AppHelper.ReplaceAll(allDoc, "{CODE}", maDe);
                AppHelper.ReplaceAll(allDoc, "{DURATION}", duration);
                AppHelper.ReplaceAll(allDoc, "{THOI_GIAN}", duration);
                pListOfUsedQuestions = AppHelper.GetParagraph(allDoc, "{NOIDUNG}");
                if (pListOfUsedQuestions == null) pListOfUsedQuestions = AppHelper.GetParagraph(allDoc, "{CONTENT}");
                // The solution document gets its own anchor the same way, so stems, options and
                // worked solutions land where its placeholder was.
                bNoiDungDapAn = pListOfUsedQuestions.ParentNode;
                Node childNodeDapAn = pListOfUsedQuestions.NextSibling;
                pListOfUsedQuestions.Remove();
                // Per part index, the picked questions in pick order. MixTest copies each list
                // before reordering, so this order survives across variants.
                Dictionary<int, List<QuestionRange>> dicRange = new Dictionary<int, List<QuestionRange>>();
                // Id given to each picked range. It grows by the range's question count plus 5 per
                // pick.
                int stt = 0;
                Dictionary<int, DataRow> dicPart = new Dictionary<int, DataRow>();
                // Running number of real questions across all parts of this original test. A group
                // stem does not count, so labels and lsDapAn indices stay in step.
                int count = 0;
                int iPartIndex = 0;
                OnStatusText?.Invoke(string.Format(LanguageData.Instance.Get("select_question_test", "Chọn câu hỏi đề {0}...."), soDeGoc.ToString()));
                OnProgressValue?.Invoke(0);
                // Progress is scaled to the part count, while _progressValue keeps counting from
                // earlier work in the run.
                OnProgressMax?.Invoke(drsPhanThi.Length);
                AppHelper.ReplaceAll(answerAllDoc, "{MADE}", maDe);
                AppHelper.ReplaceAll(answerAllDoc, "{CODE}", maDe);
                AppHelper.ReplaceAll(answerAllDoc, "{DURATION}", duration);
                AppHelper.ReplaceAll(answerAllDoc, "{THOI_GIAN}", duration);
                pListOfUsedQuestions = AppHelper.GetParagraph(answerAllDoc, "{NOIDUNG}");
                if (pListOfUsedQuestions == null) pListOfUsedQuestions = AppHelper.GetParagraph(answerAllDoc, "{CONTENT}");
                // answerAllDoc's placeholder is replaced by the key table. Its header row holds
                // question number, key and score, and rows are added for each printed question.
                CompositeNode bNoiDungOriginalTable = pListOfUsedQuestions.ParentNode;
                Node childNodeOriginalTable = pListOfUsedQuestions.NextSibling;
                pListOfUsedQuestions.Remove();
                Table tblOriginalTest = new Table(answerAllDoc);
                bNoiDungOriginalTable.InsertBefore(tblOriginalTest, childNodeOriginalTable);
                Row rOriginalTest = new Row(answerAllDoc);
                tblOriginalTest.Rows.Add(rOriginalTest);
                TestHelper.AddCells(rOriginalTest, 3);
                pListOfUsedQuestions = rOriginalTest.Cells[0].FirstChild as Paragraph;
                pListOfUsedQuestions.Runs[0].Text = LanguageData.Instance.Get("question_col", "Câu số");
                pListOfUsedQuestions.ParagraphFormat.Style.Font.Bold = true;
                pListOfUsedQuestions.ParagraphFormat.Alignment = ParagraphAlignment.Center;
                pListOfUsedQuestions = rOriginalTest.Cells[1].FirstChild as Paragraph;
                pListOfUsedQuestions.Runs[0].Text = LanguageData.Instance.Get("correct_col", "Đáp án");
                pListOfUsedQuestions.ParagraphFormat.Style.Font.Bold = true;
                pListOfUsedQuestions.ParagraphFormat.Alignment = ParagraphAlignment.Center;
                pListOfUsedQuestions = rOriginalTest.Cells[2].FirstChild as Paragraph;
                pListOfUsedQuestions.Runs[0].Text = LanguageData.Instance.Get("score", "Điểm");
                pListOfUsedQuestions.ParagraphFormat.Style.Font.Bold = true;
                pListOfUsedQuestions.ParagraphFormat.Alignment = ParagraphAlignment.Center;
                // border cell
                AppHelper.BorderCell(rOriginalTest.Cells[0]);
                AppHelper.BorderCell(rOriginalTest.Cells[1]);
                AppHelper.BorderCell(rOriginalTest.Cells[2]);
                rOriginalTest.Cells[0].CellFormat.Width = 40;
                rOriginalTest.Cells[2].CellFormat.Width = 40;
                tblOriginalTest.PreferredWidth = PreferredWidth.FromPercent(100);
                // One entry per real question, in original order: the key text from column 3, the
                // item type in upper case, the raw part score, and the number of options found.
                // MixTest indexes it by original question number.
                List<string[]> lsDapAn = new List<string[]>();
                int childIndex = 0;
                // Marks (column 6 values) of entries already drawn in this original test. Later
                // picks avoid candidates with a mark that is already here.
                Dictionary<string, List<string>> lsGhepNhom = new Dictionary<string, List<string>>();
                foreach (DataRow drPhan in drsPhanThi)
                {
                    if (isStop) break;
                    // Part score text. When it parses as a number it is wrapped by the score
                    // format, such as " (2 điểm)", and appended to question labels. Otherwise the
                    // raw text is used.
                    string stDiem = drPhan["Diem"].ToString();
                    double scScore = 0;
                    if (double.TryParse(stDiem, out scScore))
                    {
                        stDiem = string.Format(LanguageData.Instance.Get("item_score_format", " ({0} điểm)"), stDiem);
                    }
                    // With restart numbering, the offset makes count + startAnswer - 1 equal 1 for
                    // the part's first question. Example: count 10 gives startAnswer -9.
                    if (restartIndex)
                        startAnswer = -count + 1;
                    // Add throws on a duplicate key. Each part gets a fresh index because
                    // iPartIndex grows once per part.
                    dicRange.Add(iPartIndex, new List<QuestionRange>());
                    dicPart.Add(iPartIndex, drPhan);
                    List<string> cauHoiFixedPartList = new List<string>();
                    // The required codes for this part come from the row with the same index in
                    // tblCauHoi1.
                    if (iPartIndex < tblCauHoi1.Rows.Count)
                    {
                        // Codes in the required list are lowercased to match the lowercased bank
                        // codes they are compared with below.
                        cauHoiFixedPartList = new List<string>(tblCauHoi1.Rows[iPartIndex]["CH"].ToString().ToLower().Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries));
                    }
                    if (!isTron)
                    {
                        childIndex = iPartIndex;
                        // Headers are captured only on the first original test; later ones find
                        // the key already present and reuse it.
                        if (soDeGoc == startMaDe && !dicHeader.ContainsKey(iPartIndex))
                        {
                            dicHeader.Add(iPartIndex, drPhan["NoiDung"].ToString());
                        }
                    }
                    // Requested counts for this part, as topic key, then level key, then number of
                    // questions.
                    Dictionary<string, Dictionary<string, int>> mqs = new Dictionary<string, Dictionary<string, int>>();
                    string[] qs = drPhan["Phan"].ToString().Split('$');
                    for (int j = 0; j < qs.Length; j++)
                    {
                        string q = qs[j];
                        if (isStop) break;
                        if (q.Trim().Length == 0) continue;
                        string[] ques = q.Split('^');
                        // Entries with the same topic and level inside one part are merged by
                        // summing their counts. Keys are trimmed and lowercased. ques[2] must
                        // parse as an integer, or Convert throws.
                        if (ques.Length > 1 && ques[0].Trim().Length > 0 && ques[1].Trim().Length > 0)
                        {
                            if (!mqs.ContainsKey(ques[0].Trim().ToLower()))
                            {
                                mqs.Add(ques[0].Trim().ToLower(), new Dictionary<string, int>());
                            }
                            if (!mqs[ques[0].Trim().ToLower()].ContainsKey(ques[1].Trim().ToLower()))
                            {
                                mqs[ques[0].Trim().ToLower()].Add(ques[1].Trim().ToLower(), Convert.ToInt32(ques[2]));
                            }
                            else
                            {
                                mqs[ques[0].Trim().ToLower()][ques[1].Trim().ToLower()] += Convert.ToInt32(ques[2]);
                            }
                        }
                    }
                    // Status names the original test and the 1-based part number.
                    OnStatusText?.Invoke(string.Format(LanguageData.Instance.Get("select_part_question", "Đề {0}: Chọn câu của phần {1}...."), soDeGoc.ToString(), (iPartIndex + 1).ToString()));
                    OnProgressValue?.Invoke(_progressValue++);
                    if (mqs.Count > 0)
                    {
                        // The part header RTF is inserted into the test and the solution, and a
                        // listing row is added with the part score in the key column and GR in the
                        // type column.
                        if (!isTron && dicHeader.ContainsKey(childIndex) && dicHeader[childIndex].Trim() != "")
                        {
                            AppHelper.InsertRTFIntoDocument(bNoiDung, dicHeader[childIndex], childNode, lineHeight);
                            AppHelper.InsertRTFIntoDocument(bNoiDungDapAn, dicHeader[childIndex], childNodeDapAn, lineHeight);
                            rOriginalListOfUsedQuestions = new Row(tblOriginalListOfUsedQuestions.Document);
                            tblOriginalListOfUsedQuestions.Rows.Add(rOriginalListOfUsedQuestions);
                            TestHelper.AddCells(rOriginalListOfUsedQuestions, 6);
                            foreach (Cell c in rOriginalListOfUsedQuestions.Cells)
                            {
                                AppHelper.BorderCell(c);
                            }
                            // The content cell is emptied first so the header RTF becomes its only
                            // content.
                            rOriginalListOfUsedQuestions.Cells[2].GetChildNodes(NodeType.Any, false).Clear();
                            AppHelper.InsertRTFIntoDocument(rOriginalListOfUsedQuestions.Cells[2], dicHeader[childIndex], null, lineHeight);
                            ((rOriginalListOfUsedQuestions.Cells[3].FirstChild) as Paragraph).Runs[0].Text = drPhan["Diem"].ToString();
                            ((rOriginalListOfUsedQuestions.Cells[4].FirstChild) as Paragraph).Runs[0].Text = "GR";
                        }
                        int indexMQ = 0;
                        foreach (string stCauHoi in mqs.Keys)
                        {
                            if (isStop) break;
                            string stMa = stCauHoi; // Copy it
                            // Find file of questions
                            DataRow[] drdsTenTep = ds.Tables[0].Select("Ma='" + EscapeFilterValue(stMa) + "'");
                            // A topic that is not found in ds table 0 is skipped without a
                            // message, and its requested count is never checked.
                            if (drdsTenTep.Length == 0) continue;

                            String stTenTep = drdsTenTep[0]["TenTep"].ToString(); // Tên tệp
                            string fileName = Path.Combine(path, stTenTep);
                            String stLoaiCH = drdsTenTep[0]["LoaiCH"].ToString(); // Loại
                            // Question bank documents are opened once per run and shared by every
                            // original test.
                            if (dicCacheFiles.ContainsKey(stTenTep))
                            {
                                doc = dicCacheFiles[stTenTep];
                            }
                            else
                            {
                                doc = new Document(fileName); // cache
                                dicCacheFiles[stTenTep] = doc;
                            }
                            // Only the first table in the bank document's body is read. Each row
                            // after the header row is a question, or part of a group of questions.
                            Node bChiTietNghe = AppHelper.GetBody(doc).GetChild(NodeType.Table, 0, true);
                            if (bChiTietNghe != null)
                            {
                                Table tblChiTiet = (Table)bChiTietNghe;
                                int rowCount = tblChiTiet.Rows.Count;
                                // Keyed by the group text of column 5 and compared ignoring case
                                // under the current culture. Each request's level key picks one of
                                // these lists.
                                Dictionary<string, List<object[]>> dicPanQHCL = new Dictionary<string, List<object[]>>(StringComparer.CurrentCultureIgnoreCase);
                                // The parsed layout of a topic is cached by topic key and reused
                                // across original tests. It must not be changed after it is built.
                                if (dicCachePhan.ContainsKey(stCauHoi))
                                {
                                    dicPanQHCL = dicCachePhan[stCauHoi];
                                }
                                else
                                {
                                    // Row 0 is the header. Each entry stores first row, last row,
                                    // level, question type, mark, and item type.
                                    for (int i = 1; i < rowCount; i++)
                                    {
                                        Row r = tblChiTiet.Rows[i];
                                        if (isStop) break;

                                        if (stLoaiCH != "1")
                                        {
                                            try
                                            {
                                                // Reading the content cell first lets a malformed
                                                // row be reported and skipped instead of stopping
                                                // the run.
                                                _ = r.Cells[CONTENT_COL].Range;
                                            }
                                            catch (Exception ex)
                                            {
                                                OnMessage?.Invoke($"Không đọc được dòng {i + 1} trong tệp câu hỏi '{stTenTep}': {ex.Message}");
                                                continue;
                                            }
                                        }
                                        // Column 1 is read with control characters removed. Its
                                        // text is stored at entry index 2 and used as the
                                        // question's code everywhere below.
                                        string stLevel = RemoveControlChar(r.Cells[1].Range.Text).Trim();
                                        string stNhom = "";
                                        string stLoai = "";
                                        string stMark = "";
                                        // For type-1 topics, column 4 gives the item type and
                                        // column 5 (if present) the group. For other topics,
                                        // column 5 gives the group, column 6 the mark, and the
                                        // item type stays empty.
                                        if (stLoaiCH == "1")
                                        {
                                            stLoai = LegacyShims.ConvertAsc(RemoveControlChar(r.Cells[4].Range.Text).Trim());
                                            if (r.Cells.Count >= 6)
                                            {
                                                stNhom = RemoveControlChar(r.Cells[5].Range.Text).Trim();
                                            }
                                        }
                                        else
                                        {
                                            stNhom = RemoveControlChar(r.Cells[5].Range.Text).Trim();
                                            if (tblChiTiet.Rows[i].Cells.Count >= 7)
                                            {
                                                stMark = RemoveControlChar(r.Cells[6].Range.Text).Trim();
                                            }
                                        }
                                        if (!dicPanQHCL.ContainsKey(stNhom))
                                        {
                                            dicPanQHCL.Add(stNhom, new List<object[]>());
                                        }
                                        // Any type outside the grouping and closing set, including
                                        // the empty type of non-type-1 topics, makes a one-row
                                        // entry.
                                        if (stLoai != "0" && stLoai != "1" && stLoai != "NH" && stLoai != "KT" && stLoai != "GR" && stLoai != "FGR" && stLoai != "END")
                                        {
                                            dicPanQHCL[stNhom].Add(new object[] { i, i, stLevel, stLoaiCH, stMark, stLoai });
                                        }
                                        else if (stLoai == "1" || stLoai == "NH" || stLoai == "GR" || stLoai == "FGR") //1: Có thể ghép nhóm
                                        {
                                            // A grouping type opens a block. Following rows are
                                            // absorbed until a row of type 0, KT or END closes it,
                                            // that row included, or a new grouping type starts,
                                            // which ends the block just before it. Example: GR on
                                            // row 4 and END on row 7 give rows 4..7.
                                            int r2 = i + 1;
                                            for (; r2 < tblChiTiet.Rows.Count; r2++)
                                            {
                                                r = tblChiTiet.Rows[r2];
                                                // stLoai is overwritten while scanning. The value
                                                // stored with the entry is the type of the row where
                                                // the scan stopped, or "0" when it ran to the end.
                                                stLoai = RemoveControlChar(r.Cells[4].Range.Text).Trim();
                                                if (stLoai == "0" || stLoai == "KT" || stLoai == "END") break;
                                                if (stLoai == "1" || stLoai == "NH" || stLoai == "GR" || stLoai == "FGR")
                                                {
                                                    // Stepping back one row leaves the new group's first
                                                    // row to be read by the outer loop. A group followed
                                                    // at once by another becomes a one-row entry.
                                                    r2--;
                                                    break;
                                                }
                                            }
                                            // A group running to the end of the table is closed at
                                            // the last row.
                                            if (r2 == tblChiTiet.Rows.Count)
                                            {
                                                r2 = tblChiTiet.Rows.Count - 1;
                                                stLoai = "0";
                                            }
                                            dicPanQHCL[stNhom].Add(new object[] { i, r2, stLevel, stLoaiCH, stMark, stLoai }); // firstRow-lastRow, muc do, loai ch
                                            // The rows of the group are skipped so they are not
                                            // read again as separate questions.
                                            i = r2;
                                        }
                                        else
                                        {
                                            dicPanQHCL[stNhom].Add(new object[] { i, i, stLevel, stLoaiCH, stMark, stLoai });
                                        }
                                    }
                                    // Stored under the topic key as requested, so later parts and
                                    // later original tests asking for the same topic reuse it
                                    // without reading the table again.
                                    dicCachePhan.Add(stCauHoi, dicPanQHCL);
                                }
                                foreach (string stNhomMucDo in mqs[stCauHoi].Keys)
                                {
                                    if (isStop) break;
                                    // Requested number of questions for this topic and level,
                                    // summed over repeated entries of the part.
                                    int sLQ = mqs[stCauHoi][stNhomMucDo];
                                    int count1 = 0;
                                    if (dicPanQHCL.ContainsKey(stNhomMucDo))
                                    {
                                        foreach (object[] objs in dicPanQHCL[stNhomMucDo])
                                        {
                                            // A group of n rows gives n-1 questions, because its
                                            // first row is the stem. Example: rows 4..7 give 3.
                                            int questionCount = (int)objs[1] - (int)objs[0] + 1;
                                            if (questionCount > 1)
                                                questionCount--; // Exclude self-defined answer
                                            count1 += questionCount;
                                        }
                                    }
                                    // When there are too few questions for the requested count,
                                    // the run stops before anything is picked for this level.
                                    if (sLQ > count1)
                                    {
                                        string stPartName = drPhan["Ten"].ToString();
                                        if (stPartName.Length == 0) stPartName = string.Format(LanguageData.Instance.Get("part_index", "Phần số {0}"), iPartIndex);
                                        // The message names the part (or its index), the topic,
                                        // the level and how many questions are short. The stop
                                        // then removes this original test's files.
                                        OnMessage?.Invoke(string.Format(LanguageData.Instance.Get("not_enough_question_message", "Số lượng câu hỏi ở phần:{0}, mục {1} - {2} còn thiếu {3} câu hỏi"), stPartName, stCauHoi, stNhomMucDo, sLQ - count1));
                                        isStop = true;
                                        break;
                                    }
                                    // All questions of this topic-level group
                                    List<int> allRowIndices = new List<int>();
                                    // Positions of every entry of this level, used as the
                                    // last-resort pool. Each pick removes its position.
                                    for (int i = 0; i < dicPanQHCL[stNhomMucDo].Count; i++) allRowIndices.Add(i);

                                    // Required questions first, then questions not used before
                                    List<int> withPreferenceUU = new List<int>();
                                    List<int> withPreferenceOthers = new List<int>();
                                    List<int> withPreferenceOthersLabel = new List<int>();
                                    for (int i = 0; i < dicPanQHCL[stNhomMucDo].Count; i++)
                                    {
                                        object[] o = dicPanQHCL[stNhomMucDo][i];
                                        // The entry's code, lowercased to match the required, used
                                        // and not-prioritised lists, which are all stored in lower
                                        // case.
                                        string stMa1 = o[2].ToString().ToLower();
                                        if (cauHoiFixedArray.Contains(stMa1)) // Questions required by the each part
                                        {
                                            // A code from the global required file is appended to
                                            // this part's list. It therefore ranks after the
                                            // part's own required codes and is picked before other
                                            // candidates.
                                            cauHoiFixedPartList.Add(stMa1);
                                        }
                                        // A question is preferred when it was not used by an
                                        // earlier original test, or when it is not on the
                                        // not-prioritised list, depending on which list is
                                        // non-empty.
                                        if (currentUsedQuestions.Count > 0 && !currentUsedQuestions.Contains(stMa1) || exceptAnswerArray.Count > 0 && !exceptAnswerArray.Contains(stMa1))
                                        {
                                            // && binds tighter than ||, so a code counts as
                                            // preferred when either of the two tests alone holds.
                                            withPreferenceOthers.Add(i); // Still in allRow
                                        }
                                        if (cauHoiFixedPartList.Count > 0 && cauHoiFixedPartList.Contains(stMa1)) // Questions required by the each part
                                        {
                                            withPreferenceUU.Add(i);
                                            // The label is the code's position in the part's
                                            // required list. Sorting by it below makes required
                                            // questions come out in list order.
                                            withPreferenceOthersLabel.Add(cauHoiFixedPartList.IndexOf(stMa1));
                                        }
                                    }
                                    // No preferred questions left: allow all of them again
                                    if (withPreferenceOthers.Count == 0)
                                    {
                                        for (int i = 0; i < dicPanQHCL[stNhomMucDo].Count; i++)
                                        {
                                            object[] o = dicPanQHCL[stNhomMucDo][i];
                                            string stMa1 = o[2].ToString().ToLower();
                                            // Codes of this level are also dropped from the used
                                            // list, so later original tests treat them as unused
                                            // again. On the first original test without a
                                            // not-prioritised file both lists are empty, so every
                                            // entry lands here.
                                            currentUsedQuestions.RemoveAll(s => stMa1.Equals(s));
                                            withPreferenceOthers.Add(i);
                                        }
                                    }
                                    // Candidates whose mark names a group already drawn are
                                    // dropped, unless that would leave none.
                                    if (lsGhepNhom.Count > 0)
                                    {
                                        List<int> lsRowIndices2 = new List<int>(withPreferenceOthers);
                                        for (int i = 0; i < lsRowIndices2.Count; i++)
                                        {
                                            object[] o = dicPanQHCL[stNhomMucDo][lsRowIndices2[i]];
                                            if (o[4].ToString() != "" && lsGhepNhom.ContainsKey(o[4].ToString()))
                                            {
                                                // Removing at i and stepping i back keeps the scan
                                                // on the element that slid into that slot.
                                                lsRowIndices2.RemoveAt(i);
                                                i--;
                                            }
                                        }
                                        if (lsRowIndices2.Count > 0)
                                        {
                                            withPreferenceOthers = lsRowIndices2;
                                        }
                                    }
                                    // Bubble sort in ascending order of withPreferenceOthersLabel
                                    for (int i = 0; i < withPreferenceOthersLabel.Count - 1; i++)
                                    {
                                        if (isStop) break;
                                        for (int j = i + 1; j < withPreferenceOthersLabel.Count; j++)
                                        {
                                            if (isStop) break;
                                            // withPreferenceUU is swapped in step with the labels,
                                            // so it ends in required-list order.
                                            if (withPreferenceOthersLabel[i] > withPreferenceOthersLabel[j])
                                            {
                                                int temp = withPreferenceOthersLabel[i];
                                                withPreferenceOthersLabel[i] = withPreferenceOthersLabel[j];
                                                withPreferenceOthersLabel[j] = temp;
                                                temp = withPreferenceUU[i];
                                                withPreferenceUU[i] = withPreferenceUU[j];
                                                withPreferenceUU[j] = temp;
                                            }
                                        }
                                    }
                                    // Selection order: required questions first, then preferred
                                    // ones, then any remaining row. Each pick is removed so it is
                                    // not drawn twice.
                                    while (dicPanQHCL[stNhomMucDo].Count > 0 && sLQ > 0)
                                    {
                                        if (isStop) break;
                                        string stLQ = "";
                                        int randIndex = 0;
                                        // A random fallback position is drawn on every pass. It is
                                        // used only when neither preference list has entries left.
                                        int nextCandidateArrayIndex = rand.Next(allRowIndices.Count);
                                        randIndex = allRowIndices[nextCandidateArrayIndex];
                                        if (withPreferenceUU.Count > 0)
                                        {
                                            isReUp = true;
                                            // Required picks are taken in sorted order, not at
                                            // random, and removed from all three pools so they are
                                            // not drawn again.
                                            randIndex = withPreferenceUU[0];
                                            stLQ = dicPanQHCL[stNhomMucDo][randIndex][2].ToString().Trim();
                                            // Remove
                                            withPreferenceUU.Remove(randIndex);
                                            withPreferenceOthers.Remove(randIndex);
                                            allRowIndices.Remove(randIndex);
                                        }
                                        else if (withPreferenceOthers.Count > 0)
                                        {
                                            // A preferred pick is drawn at random and removed from
                                            // both remaining pools.
                                            int randIndex2 = rand.Next(withPreferenceOthers.Count);
                                            randIndex = withPreferenceOthers[randIndex2];
                                            stLQ = dicPanQHCL[stNhomMucDo][randIndex][2].ToString().Trim();
                                            withPreferenceOthers.Remove(randIndex);
                                            allRowIndices.Remove(randIndex);
                                        }
                                        else
                                        {
                                            stLQ = dicPanQHCL[stNhomMucDo][randIndex][2].ToString().Trim();
                                            allRowIndices.Remove(randIndex);
                                        }
                                        allCauHoi.Add(stLQ);
                                        stLQ = dicPanQHCL[stNhomMucDo][randIndex][2].ToString().Trim();
                                        // cauHoiList receives one code per picked entry, so a
                                        // group adds its code once even though it adds several
                                        // questions.
                                        cauHoiList.Add(stLQ);
                                        List<QuestionRangeContent> subQuestions = new List<QuestionRangeContent>();
                                        // Collect question groups if required
                                        if (!lsGhepNhom.ContainsKey(dicPanQHCL[stNhomMucDo][randIndex][4].ToString().Trim()))
                                        {
                                            lsGhepNhom.Add(dicPanQHCL[stNhomMucDo][randIndex][4].ToString().Trim(), new List<string>());
                                        }
                                        // first is true only for a multi-row entry. It marks the
                                        // stem row on the first pass of the loop below and is
                                        // cleared after each row.
                                        bool first = (int)dicPanQHCL[stNhomMucDo][randIndex][0] < (int)dicPanQHCL[stNhomMucDo][randIndex][1];
                                        int sl1 = 1;
                                        // A group adds last - first questions (the stem excluded).
                                        // A single row adds 1.
                                        if (first) sl1 = ((int)dicPanQHCL[stNhomMucDo][randIndex][1] - (int)dicPanQHCL[stNhomMucDo][randIndex][0]);
                                        // Each row of the entry is written to the key table, the
                                        // listing and the test. Only non-stem rows get a number, a
                                        // solution heading and an lsDapAn entry.
                                        for (int i = (int)dicPanQHCL[stNhomMucDo][randIndex][0]; i <= (int)dicPanQHCL[stNhomMucDo][randIndex][1]; i++)
                                        {
                                            if (isStop) break;
                                            QuestionRangeContent qrc = new QuestionRangeContent();
                                            qrc.qtype = (string)dicPanQHCL[stNhomMucDo][randIndex][5];
                                            subQuestions.Add(qrc);
                                            // A key row is added for every row, the stem included.
                                            // The stem's key row stays without a number.
                                            rOriginalTest = new Row(tblOriginalTest.Document);
                                            tblOriginalTest.Rows.Add(rOriginalTest);
                                            TestHelper.AddCells(rOriginalTest, 3);
                                            // The stem row of a group gets no number, key row or
                                            // solution heading. Only real questions do.
                                            if (!first)
                                            {
                                                count++;
                                                if (stLoaiCH == "1")
                                                {
                                                    pListOfUsedQuestions = (rOriginalTest.Cells[0].FirstChild) as Paragraph;
                                                    // Labels print count + startAnswer - 1. Example:
                                                    // with title "Câu ", startAnswer 1 and the third
                                                    // question of the test, the label reads "Câu 3".
                                                    pListOfUsedQuestions.Runs[0].Text = tieuDeCau + (count + startAnswer - 1).ToString() + stDiem;
                                                    pListOfUsedQuestions.ParagraphFormat.Style.Font.Bold = true;
                                                }
                                                else
                                                {
                                                    // For other topic types the score goes in the key
                                                    // table's score column instead of after the number.
                                                    pListOfUsedQuestions = rOriginalTest.Cells[0].FirstParagraph;
                                                    pListOfUsedQuestions.Runs[0].Text = tieuDeCau + (count + startAnswer - 1).ToString();
                                                    pListOfUsedQuestions.Runs[0].Font.Bold = true;
                                                    pListOfUsedQuestions = rOriginalTest.Cells[2].FirstParagraph;
                                                    pListOfUsedQuestions.Runs[0].Text = stDiem;
                                                    pListOfUsedQuestions.Runs[0].Font.Bold = true;
                                                }
                                                AppHelper.BorderCell(rOriginalTest.Cells[0]);
                                                AppHelper.BorderCell(rOriginalTest.Cells[1]);
                                                AppHelper.BorderCell(rOriginalTest.Cells[2]);

                                                // The numbered label paragraph goes into the test
                                                // before the anchor, and the question nodes follow
                                                // it below.
                                                pListOfUsedQuestions = AppHelper.AddParagraph(bNoiDung, tieuDeCau + (count + startAnswer - 1).ToString() + stDiem + tieuDeCauSau, childNode);
                                                pListOfUsedQuestions.Runs[0].Font.Bold = true;
                                                pListOfUsedQuestions.ParagraphFormat.Alignment = ParagraphAlignment.Left;
                                            }
                                            Row r = tblChiTiet.Rows[i];
                                            rOriginalListOfUsedQuestions = new Row(tblOriginalListOfUsedQuestions.Document);
                                            tblOriginalListOfUsedQuestions.Rows.Add(rOriginalListOfUsedQuestions);
                                            // The listing row is created without extra content,
                                            // and up to 6 source cells are copied cell for cell
                                            // with their source formatting.
                                            TestHelper.AddCells(rOriginalListOfUsedQuestions, 6, false, false);
                                            foreach (Cell c in rOriginalListOfUsedQuestions.Cells)
                                            {
                                                AppHelper.BorderCell(c);
                                            }
                                            for (int j1 = 0; j1 < 6 && j1 < r.Cells.Count; j1++)
                                            {
                                                foreach (Node node in r.Cells[j1].GetChildNodes(NodeType.Any, false))
                                                {
                                                    Node importNode = docOriginalTest.ImportNode(node, true, ImportFormatMode.KeepSourceFormatting);
                                                    rOriginalListOfUsedQuestions.Cells[j1].GetChildNodes(NodeType.Any, false).Add(importNode);
                                                }
                                            }
                                            // ParseQuestionContent splits the content cell. Index
                                            // 0 is used as the question and index 1 as the worked
                                            // solution.
                                            List<List<Node>> lsQ = TestHelper.ParseQuestionContent(r.Cells[CONTENT_COL]);
                                            List<Node> questionContent = new List<Node>();
                                            foreach (Node n in lsQ[0])
                                            {
                                                // The question is imported into the test before the
                                                // anchor. questionContent keeps the nodes returned
                                                // by the import for option detection below.
                                                Node importNode = TestHelper.ImportNode(bNoiDung, n, childNode);
                                                questionContent.Add(importNode);
                                            }
                                            if (!first)
                                            {
                                                List<AnswerContent> lsAnswerPos = new List<AnswerContent>();
                                                // Column 4's text, with cell-end marks, line breaks
                                                // and blanks trimmed, is passed as the question
                                                // type. A non-empty value makes FindAnswerFromSource
                                                // try only the default bullet style.
                                                string stOriginalInd = r.Cells[4].GetText().Trim(new char[] { (char)0x0007, '\r', '\n', ' ', '\t' });
                                                // The position where options start divides the stem
                                                // from the options. The stem goes to the solution
                                                // document, and the options go into a table laid out
                                                // like the test.
                                                int pAnswerFirstIndex = FindAnswerFromSource(lsQ[0], bullet, answerEndText, stOriginalInd, lsAnswerPos);
                                                // A boundary of 0 means options start at the first
                                                // node, so the label gets a paragraph of its own
                                                // below. A negative boundary means no options were
                                                // found.
                                                if (pAnswerFirstIndex >= 0)
                                                {
                                                    for (int i1 = 0; i1 < pAnswerFirstIndex; i1++)
                                                    {
                                                        Node importNode = TestHelper.ImportNode(bNoiDungDapAn, lsQ[0][i1], childNodeDapAn);
                                                        if (i1 == 0)
                                                        {
                                                            // The number is inserted as a bold run at the start
                                                            // of the first stem paragraph. A stem that starts
                                                            // with another node type gets a separate label
                                                            // paragraph in front of it.
                                                            if (importNode.NodeType == NodeType.Paragraph)
                                                            {
                                                                Run run = new Run(importNode.Document);
                                                                run.Text = tieuDeCau + (count + startAnswer - 1).ToString() + tieuDeCauSau;
                                                                run.Font.Bold = true;
                                                                ((Paragraph)importNode).Runs.Insert(0, run);
                                                            }
                                                            else
                                                            {
                                                                pListOfUsedQuestions = AppHelper.AddParagraph(bNoiDungDapAn, tieuDeCau + (count + startAnswer - 1).ToString() + tieuDeCauSau, importNode);
                                                                pListOfUsedQuestions.Runs[0].Font.Bold = true;
                                                                pListOfUsedQuestions.ParagraphFormat.Alignment = ParagraphAlignment.Left;
                                                            }
                                                        }
                                                    }
                                                    if (pAnswerFirstIndex == 0)
                                                    {
                                                        pListOfUsedQuestions = AppHelper.AddParagraph(bNoiDungDapAn, tieuDeCau + (count + startAnswer - 1).ToString() + tieuDeCauSau, childNodeDapAn);
                                                        pListOfUsedQuestions.Runs[0].Font.Bold = true;
                                                        pListOfUsedQuestions.ParagraphFormat.Alignment = ParagraphAlignment.Left;
                                                    }

                                                    int tCount1 = 0;
                                                    // Count the actual answer count (a lot of elements like tables contain \t\t)
                                                    int answerCount = CalculateAnswerColumnCount(lsAnswerPos, answerTableWeight, indentA, stOriginalInd);
                                                    // Rows are rounded up. Example: 5 options in 2
                                                    // columns give 3 rows.
                                                    double numOfRow = Math.Ceiling(lsAnswerPos.Count * answerTableWeight / answerCount);
                                                    Table tblAnswer = new Table(bNoiDungDapAn.Document);
                                                    // Rows are filled left to right, and tCount1 walks
                                                    // the options in order, so the last row may have
                                                    // empty cells.
                                                    for (int l = 0; l < numOfRow; l++)
                                                    {
                                                        if (tCount1 >= lsAnswerPos.Count) break;
                                                        Row r1 = new Row(bNoiDungDapAn.Document);
                                                        tblAnswer.Rows.Add(r1);
                                                        TestHelper.AddCells(r1, answerCount, false, true);
                                                        foreach (Cell c in r1.Cells)
                                                        {
                                                            // Option cells have no borders and only a small left
                                                            // padding, so the table reads as plain aligned text.
                                                            c.CellFormat.Borders.LineStyle = LineStyle.None;
                                                            c.CellFormat.SetPaddings(2, 0, 0, 0); // distance between two KEYS
                                                            c.CellFormat.VerticalAlignment = CellVerticalAlignment.Center;
                                                        }
                                                        for (int k = 0; k < answerCount; k++)
                                                        {
                                                            if (tCount1 >= lsAnswerPos.Count) break;
                                                            foreach (Node node in lsAnswerPos[tCount1].contents)
                                                            {
                                                                // Empty answer
                                                                bool isOK = true;
                                                                if (node.NodeType == NodeType.Paragraph)
                                                                {
                                                                    isOK = false;
                                                                    foreach (Node node1 in ((Paragraph)node).GetChildNodes(NodeType.Any, false))
                                                                    {
                                                                        // A paragraph is kept when any child is not a form
                                                                        // field or has text. A paragraph made only of empty
                                                                        // form fields, or one with no children, is dropped.
                                                                        if (node1.NodeType != NodeType.FormField
                                                                            || node1.GetText().Trim().Length > 0)
                                                                        {
                                                                            isOK = true;
                                                                            break;
                                                                        }
                                                                    }
                                                                }
                                                                if (isOK)
                                                                    TestHelper.ImportNode(r1.Cells[k], node, null);
                                                            }
                                                            tCount1++;
                                                        }
                                                    }

                                                    // Indent handling matches MixTest: the table is
                                                    // shifted by the indent and narrowed in proportion
                                                    // to a 525-point line.
                                                    if (Math.Abs(indentA) > 0.01)
                                                    {
                                                        tblAnswer.LeftIndent = indentA;
                                                        tblAnswer.PreferredWidth = PreferredWidth.FromPercent(100 - 100 * indentA / 525);
                                                    }
                                                    else
                                                    {
                                                        tblAnswer.PreferredWidth = PreferredWidth.FromPercent(100);
                                                    }
                                                    bNoiDungDapAn.InsertBefore(tblAnswer, childNodeDapAn);
                                                }
                                                else
                                                {
                                                    // No options were found, so the whole question goes
                                                    // to the solution document under its label.
                                                    pListOfUsedQuestions = AppHelper.AddParagraph(bNoiDungDapAn, tieuDeCau + (count + startAnswer - 1).ToString() + tieuDeCauSau, childNodeDapAn);
                                                    pListOfUsedQuestions.Runs[0].Font.Bold = true;
                                                    pListOfUsedQuestions.ParagraphFormat.Alignment = ParagraphAlignment.Left;
                                                    foreach (Node n in lsQ[0])
                                                    {
                                                        TestHelper.ImportNode(bNoiDungDapAn, n, childNodeDapAn);
                                                    }
                                                }
                                                // The fixed heading precedes the worked solution
                                                // from the second part of the content cell.
                                                pListOfUsedQuestions = AppHelper.AddParagraph(bNoiDungDapAn, "Lời giải:", childNodeDapAn);
                                                pListOfUsedQuestions.Runs[0].Font.Bold = true;
                                                pListOfUsedQuestions.ParagraphFormat.Alignment = ParagraphAlignment.Center;
                                                foreach (Node n in lsQ[1])
                                                {
                                                    TestHelper.ImportNode(bNoiDungDapAn, n, childNodeDapAn);
                                                }
                                            }
                                            else
                                                foreach (Node n in lsQ[0])
                                                {
                                                    // For a group's stem row, the content goes to the
                                                    // solution document without a label and without a
                                                    // solution part.
                                                    TestHelper.ImportNode(bNoiDungDapAn, n, childNodeDapAn);
                                                }
                                            // Options are taken from every real question except
                                            // type-0 items.
                                            if (stLoaiCH != "0" && (!first || i != (int)dicPanQHCL[stNhomMucDo][randIndex][0]))
                                            {
                                                qrc.answers = new List<AnswerContent>();
                                                // Options are found in the imported test copy, so
                                                // qrc.answers and qrc.contents refer to nodes that
                                                // MixTest later imports into each variant.
                                                int pAns1 = FindAnswerFromSource(questionContent, bullet, answerEndText, qrc.qtype, qrc.answers);
                                                // For true/false items under an uppercase style,
                                                // lowercase bullets with ")" and then "." are tried.
                                                if (qrc.qtype == "DS" && qrc.answers.Count == 0 && bullet < 97)
                                                {
                                                    pAns1 = TestHelper.FindAnswer(questionContent, bullet + 32, ")", qrc.answers);
                                                    if (qrc.answers.Count == 0)
                                                    {
                                                        pAns1 = TestHelper.FindAnswer(questionContent, bullet + 32, ".", qrc.answers);
                                                    }
                                                }
                                                if (pAns1 >= 0)
                                                {
                                                    // The content is cut where the options start, so
                                                    // MixTest can print the stem and lay out the options
                                                    // in their own table.
                                                    qrc.contents = questionContent.GetRange(0, pAns1);
                                                }
                                                else
                                                {
                                                    qrc.contents = questionContent;
                                                }
                                            }
                                            else
                                            {
                                                qrc.answers = new List<AnswerContent>();
                                                qrc.contents = questionContent;
                                            }
                                            // Set when a scored solution table has filled the key
                                            // rows, so the fallback key filling below is skipped.
                                            bool bNeedCreateCaseAnswer = false; // Kiểm tra case đáp án là đoạn Text -> ghi đè bên dưới
                                            // Solution
                                            if (lsQ[1].Count > 0)
                                            {
                                                byte caseAnswer = 0;
                                                Table tblAnswer = null;
                                                // Only type-0 topics look for a solution table in
                                                // the solution content.
                                                if (stLoaiCH == "0") tblAnswer = AppHelper.FindAnswerTable(lsQ[1]);
                                                if (tblAnswer != null)
                                                {
                                                    try
                                                    {
                                                        // A solution table of 2 cells then 3 cells has a
                                                        // total-score header row (case 1). A table with 3
                                                        // cells from row 0 lists per-item scores (case 2).
                                                        if (tblAnswer.Rows.Count > 1 && tblAnswer.Rows[0].Cells.Count == 2 && tblAnswer.Rows[1].Cells.Count == 3)
                                                        {
                                                            caseAnswer = 1;
                                                        }
                                                        else if (tblAnswer.Rows.Count > 1 && tblAnswer.Rows[0].Cells.Count == 3)
                                                        {
                                                            caseAnswer = 2;
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        OnMessage?.Invoke(string.Format(LanguageData.Instance.Get("msg_question_answer", "Câu hỏi '{0}' trong file nguồn có đáp án không đúng định dạng!"), stLQ) + " " + ex.Message);
                                                        // An unreadable solution table stops the whole run
                                                        // after the message. The rest of this question is
                                                        // still written.
                                                        isStop = true;
                                                    }
                                                }
                                                if (caseAnswer > 0)
                                                {
                                                    double ratio = 1;
                                                    // Source scores are scaled so they add up to the
                                                    // part score. Example: a part worth 2 with source
                                                    // items 0.5 + 0.5 gives a ratio of 2.
                                                    double totalScore = AppHelper.GetScoreFromText(stDiem);
                                                    if (totalScore > 0)
                                                    {
                                                        double totalScoreOriginal = 0;
                                                        for (int k = 0; k < tblAnswer.Rows.Count; k++)
                                                        {
                                                            Row r1 = tblAnswer.Rows[k];
                                                            // A 2-cell first row carries the source total and
                                                            // ends the sum. Otherwise the last cell of each row
                                                            // is added up.
                                                            if (r1.Cells.Count == 2 && k == 0)
                                                            {
                                                                totalScoreOriginal = AppHelper.GetScoreFromText(r1.Cells[r1.Cells.Count - 1].Range.Text);
                                                                break;
                                                            }
                                                            else
                                                            {
                                                                double score2 = AppHelper.GetScoreFromText(r1.Cells[r1.Cells.Count - 1].Range.Text);
                                                                totalScoreOriginal += score2;
                                                            }
                                                        }
                                                        if (totalScoreOriginal > 0)
                                                            ratio = totalScore / totalScoreOriginal;
                                                        // The question's score cell shows the part score
                                                        // once a total exists; rows below may override it.
                                                        rOriginalTest.Cells[2].FirstParagraph.Runs[0].Text = string.Format(LanguageData.Instance.Get("score_format", "{0} điểm"), totalScore);
                                                    }
                                                    for (int k = 0; k < tblAnswer.Rows.Count; k++)
                                                    {
                                                        Row r1 = tblAnswer.Rows[k];
                                                        // A 2-cell first row fills the current question's
                                                        // key cell from its first cell and the score cell
                                                        // from its last cell.
                                                        if (r1.Cells.Count == 2 /*TRAL*/ && k == 0)
                                                        {
                                                            PelbeTec.Words.Range r1Text = r1.Cells[r1.Cells.Count - 1].Range;
                                                            rOriginalTest.Cells[1].GetChildNodes(NodeType.Any, false).Clear();
                                                            foreach (Node n in r1.Cells[0].GetChildNodes(NodeType.Any, false))
                                                            {
                                                                TestHelper.ImportNode(rOriginalTest.Cells[1], n, null);
                                                            }
                                                            if (!string.IsNullOrEmpty(r1Text.Text))
                                                            {
                                                                if (ratio != 1)
                                                                {
                                                                    rOriginalTest.Cells[2].FirstParagraph.Runs[0].Text = AppHelper.MultipleScoreInText(r1Text.Text, ratio);
                                                                }
                                                                else
                                                                {
                                                                    rOriginalTest.Cells[2].FirstParagraph.Runs[0].Text = r1Text.Text;
                                                                }
                                                            }
                                                            else
                                                            {
                                                                // A row with key text but no score is reported once
                                                                // per question in the HTML error list, naming the
                                                                // table row index k.
                                                                if (!string.IsNullOrEmpty(r1.Cells[0].Range.Text))
                                                                {
                                                                    if (!exceptCauHoiList.Contains(stLQ))
                                                                    {
                                                                        exceptCauHoiList.Add(stLQ);
                                                                        sb.Append("<tr><td class='cell-l'>");
                                                                        sb.Append(stLQ.Replace("<", "&lt;").Replace(">", "&gt;"));
                                                                        sb.Append("</td><td class='cell'>");
                                                                        sb.Append(string.Format(LanguageData.Instance.Get("answer_no_score", "No score for answer number {0}"), k));
                                                                        sb.Append("</td></tr>");
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Each other solution row becomes a new key row. A
                                                            // 3-cell row copies its first two cells into the
                                                            // number and key cells.
                                                            rOriginalTest = new Row(tblOriginalTest.Document);
                                                            tblOriginalTest.Rows.Add(rOriginalTest);
                                                            TestHelper.AddCells(rOriginalTest, 3);
                                                            if (r1.Cells.Count == 3 /*RAL*/)
                                                            {
                                                                rOriginalTest.Cells[1].GetChildNodes(NodeType.Any, false)
                                                                    .Clear(); // Little gain memory
                                                                foreach (Node n in r1.Cells[1].GetChildNodes(NodeType.Any, false))
                                                                {
                                                                    rOriginalTest.Cells[1].AppendChild(
                                                                        tblOriginalTest.Document.ImportNode(n, true,
                                                                            ImportFormatMode.KeepSourceFormatting));
                                                                }

                                                                rOriginalTest.Cells[0].GetChildNodes(NodeType.Any, false)
                                                                    .Clear(); // Little gain memory
                                                                foreach (Node n in r1.Cells[0].GetChildNodes(NodeType.Any, false))
                                                                {
                                                                    rOriginalTest.Cells[0].AppendChild(
                                                                        tblOriginalTest.Document.ImportNode(n, true,
                                                                            ImportFormatMode.KeepSourceFormatting));
                                                                }
                                                            }

                                                            if (!string.IsNullOrEmpty(r1.Cells[r1.Cells.Count - 1].Range.Text))
                                                            {
                                                                if (ratio != 1)
                                                                {
                                                                    // Scaled score text replaces the source score when
                                                                    // the ratio differs from 1. Otherwise the score
                                                                    // cell's nodes are copied with their formatting.
                                                                    rOriginalTest.Cells[2].FirstParagraph.Runs[0].Text = AppHelper.MultipleScoreInText(r1.Cells[r1.Cells.Count - 1].Range.Text, ratio);
                                                                }
                                                                else
                                                                {
                                                                    rOriginalTest.Cells[2].GetChildNodes(NodeType.Any, false).Clear(); // Little gain memory
                                                                    foreach (Node n in r1.Cells[r1.Cells.Count - 1].GetChildNodes(NodeType.Any, false))
                                                                    {
                                                                        rOriginalTest.Cells[2].AppendChild(tblOriginalTest.Document.ImportNode(n, true, ImportFormatMode.KeepSourceFormatting));
                                                                    }
                                                                }
                                                            }
                                                            else
                                                            {
                                                                if (!string.IsNullOrEmpty(r1.Cells[0].Range.Text))
                                                                {
                                                                    if (!exceptCauHoiList.Contains(stLQ))
                                                                    {
                                                                        exceptCauHoiList.Add(stLQ);
                                                                        sb.Append("<tr><td class='cell-l'>");
                                                                        sb.Append(stLQ.Replace("<", "&lt;").Replace(">", "&gt;"));
                                                                        sb.Append("</td><td class='cell'>");
                                                                        sb.Append(string.Format(LanguageData.Instance.Get("answer_no_score", "No score for answer number {0}"), k));
                                                                        sb.Append("</td></tr>");
                                                                    }
                                                                }
                                                            }

                                                            AppHelper.BorderCell(rOriginalTest.Cells[0]);
                                                            AppHelper.BorderCell(rOriginalTest.Cells[1]);
                                                            AppHelper.BorderCell(rOriginalTest.Cells[2]);
                                                        }
                                                    }
                                                    bNeedCreateCaseAnswer = true;
                                                }
                                            }
                                            if (!bNeedCreateCaseAnswer)
                                            {
                                                // For entries whose topic type is "1", the content
                                                // cell is copied into the key cell and a key line is
                                                // added from column 3.
                                                if (dicPanQHCL[stNhomMucDo][randIndex][3].ToString() == "1")
                                                {
                                                    rOriginalTest.Cells[1].GetChildNodes(NodeType.Any, false).Clear();
                                                    foreach (Node n in r.Cells[CONTENT_COL].GetChildNodes(NodeType.Any, false))
                                                    {
                                                        rOriginalTest.Cells[1].AppendChild(rOriginalTest.Document.ImportNode(n, true, ImportFormatMode.KeepSourceFormatting));
                                                    }
                                                    TestHelper.AppendKeyLine(rOriginalTest.Cells[1], r.Cells[CONTENT_COL], RemoveControlChar(r.Cells[3].Range.Text).Trim(), LanguageData.Instance.Get("correct_col_label", "Đáp án"));
                                                }
                                                else
                                                {
                                                    int k1 = 0;
                                                    bool isFirst1 = true;
                                                    // The key rows of a question follow its vertically
                                                    // merged first column. Each continuing row adds an
                                                    // answer-sheet line.
                                                    for (; k1 + i < tblChiTiet.Rows.Count; k1++)
                                                    {
                                                        try
                                                        {
                                                            Row r1 = tblChiTiet.Rows[k1 + i];
                                                            // The question's own row must start a vertical
                                                            // merge. Each following row must continue it, and
                                                            // the first row that does not ends the scan.
                                                            if (r1.Cells[0].CellFormat.VerticalMerge == CellMerge.First && isFirst1 ||
                                                                r1.Cells[0].CellFormat.VerticalMerge == CellMerge.Previous)
                                                            {
                                                                if (!isFirst1)
                                                                {
                                                                    rOriginalTest = new Row(tblOriginalTest.Document);
                                                                    tblOriginalTest.Rows.Add(rOriginalTest);
                                                                    TestHelper.AddCells(rOriginalTest, 3);
                                                                    // Continuation rows are numbered by their offset
                                                                    // from the question row. Example: the second row
                                                                    // after it prints 2.
                                                                    rOriginalTest.Cells[0].FirstParagraph.Runs[0].Text = k1.ToString();
                                                                }
                                                                else
                                                                {
                                                                    isFirst1 = false;
                                                                    // The first matched row reuses the key row already
                                                                    // added for this question instead of adding another.
                                                                    rOriginalTest = tblOriginalTest.Rows[
                                                                        tblOriginalTest.Rows.Count - 1];
                                                                }

                                                                rOriginalTest.Cells[1].GetChildNodes(NodeType.Any, false).Clear(); // Previous one
                                                                foreach (Node n in r1.Cells[CONTENT_COL].GetChildNodes(NodeType.Any, false))
                                                                {
                                                                    rOriginalTest.Cells[1].AppendChild(rOriginalTest.Document.ImportNode(n, true, ImportFormatMode.KeepSourceFormatting));
                                                                }

                                                                rOriginalTest.Cells[2].FirstParagraph.Runs[0].Text = r1.Cells[3].Range.Text;
                                                            }
                                                            else break;
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            // An unreadable row is reported and the scan goes on
                                                            // with the next row.
                                                            OnMessage?.Invoke($"Không đọc được dòng đáp án {k1 + i + 1} của câu hỏi '{stLQ}': {ex.Message}");
                                                        }
                                                    }
                                                }
                                            }
                                            if (!first)
                                            {
                                                string itemType = dicPanQHCL[stNhomMucDo][randIndex][5].ToString().ToUpper();
                                                // Only real questions add to lsDapAn, so its
                                                // positions match the printed numbers of the
                                                // original test.
                                                lsDapAn.Add(new string[] { RemoveControlChar(r.Cells[3].Range.Text).Trim(), itemType, drPhan["Diem"].ToString(), qrc.answers.Count.ToString() });
                                            }
                                            // After the first row of an entry, every later row is
                                            // a real question, including the rows of a group.
                                            first = false;
                                        }
                                        // The remaining need drops by the number of questions
                                        // added, so a group can satisfy several at once.
                                        sLQ = sLQ - sl1;
                                        // The range keeps the sub-question contents and options,
                                        // so MixTest can print the pick without opening the bank
                                        // again.
                                        dicRange[iPartIndex].Add(new QuestionRange() { id = stt, subQuestions = subQuestions, type = (string)dicPanQHCL[stNhomMucDo][randIndex][3], level = stNhomMucDo, topic = stMa, score = stDiem });
                                        stt += sl1 + 5;
                                    }
                                    if (sLQ > 0) // Có chọn mã vấn đề nhưng sau đó lại không có câu hỏi phù hợp
                                    {
                                        string stPartName = drPhan["Ten"].ToString();
                                        if (stPartName.Length == 0) stPartName = String.Format(LanguageData.Instance.Get("part_index", "Phần số {0}"), iPartIndex);
                                        OnMessage?.Invoke(string.Format(LanguageData.Instance.Get("not_enough_question_message", "Số lượng câu hỏi ở phần:{0}, mục {1} - {2} còn thiếu {3} câu hỏi"), stPartName, stCauHoi, stNhomMucDo, sLQ));
                                        isStop = true;
                                    }
                                }
                            }
                            indexMQ++;
                        }
                    }
                    iPartIndex++;
                }
                string stFileMix = "";

                if (isStop)
                {
                    // A stopped run removes this original test's partial files and their result
                    // entries.
                    foreach (string stPartial in new string[] { stOriginalTest, stOriginalTestInTable, stFileOriginalKey })
                    {
                        if (File.Exists(stPartial))
                        {
                            File.Delete(stPartial);
                        }
                        // Removing from inFlightFiles tells the failure handler these paths are
                        // already dealt with.
                        inFlightFiles.Remove(stPartial);
                    }
                    // The result lists hold these paths only when the no-variants branch added
                    // them above.
                    ResultTestFiles.Remove(stOriginalTest);
                    ResultAnswerFiles.Remove(stFileOriginalKey);
                }
                else if (!noVariants)
                {
                    // dicRange has one key per visited part, so this branch runs whenever the
                    // structure has at least one part.
                    if (dicRange.Count > 0)
                    {
                        if (tblDapAnXls == null)
                        {
                            // The horizontal key gets one row per question of the first original
                            // test that reaches here, numbered from startAnswer (or 1 when
                            // numbering restarts). Later tests and variants write into the same
                            // rows.
                            tblDapAnXls = new DataTable();
                            tblDapAnXls.Columns.Add("Câu hỏi").Caption = LanguageData.Instance.Get("question_col", "Câu hỏi");
                            for (int i = 0; i < lsDapAn.Count; i++)
                            {
                                if (isStop) break;
                                DataRow drNew = tblDapAnXls.NewRow();
                                drNew["Câu hỏi"] = i + (restartIndex ? 1 : startAnswer);
                                tblDapAnXls.Rows.Add(drNew);
                            }
                            sheet2 = new DataTable();
                            sheet2.Columns.Add("Mã đề").Caption = LanguageData.Instance.Get("test_code", "Mã đề");
                            sheet2.Columns.Add("Câu hỏi").Caption = LanguageData.Instance.Get("question_col", "Câu hỏi");
                            sheet2.Columns.Add("Đáp án").Caption = LanguageData.Instance.Get("correct_col", "Đáp án");
                            sheet2.Columns.Add("Điểm").Caption = LanguageData.Instance.Get("score", "Điểm");
                        }
                        // Each variant takes the next generated code, in the same order as
                        // listMaDe was filled.
                        for (int iDe = 1; iDe <= soDe; iDe++)
                        {
                            if (isStop) break;
                            docCode++;
                            // Codes are consumed in order, so the list must hold at least soDe
                            // codes for each original test built; a pre-filled list that is
                            // shorter throws here and fails the run.
                            string maDeCon = listMaDe[listMaDeIndex++];
                            // Variant files are named original number, a dot, variant number, an
                            // underscore and the code. Example: 2.3_105.docx for the third variant
                            // of original test 2.
                            stFileMix = Path.Combine(folder.ToString(), soDeGoc.ToString() + "." + iDe.ToString() + "_" + maDeCon + ".docx");
                            inFlightFiles.Add(stFileMix);
                            MixTest(stFileMix, docCode, maDeCon, removeTable, isTron, restartIndex, startAnswer, tieuDeCau, tieuDeCauSau, spaceQ, spaceA, indentA, lineHeight, bullet, dicHeader, dicPart, dicRange, resultTestFiles, lsDapAn, duration, soDeGoc, tblTronDe, tblDapAnXls, sheet2, regexFixOthers, regexFix, excludedNumericCodes);
                            // MixTest has saved the file by now, so it is no longer in flight.
                            inFlightFiles.Remove(stFileMix);
                        }
                        inFlightFiles.Add(stOriginalTest);
                        // The original test is rebuilt unshuffled (index 0) into its own file,
                        // using copies of the key tables so they do not get extra rows or columns.
                        MixTest(stOriginalTest, 0, maDe, removeTable, isTron, restartIndex, startAnswer, tieuDeCau, tieuDeCauSau, spaceQ, spaceA, indentA, lineHeight, bullet, dicHeader, dicPart, dicRange, resultTestFiles, lsDapAn, duration, soDeGoc, tblTronDe, tblDapAnXls.Copy(), sheet2.Clone(), regexFixOthers, regexFix, new List<int>());
                        inFlightFiles.Remove(stOriginalTest);
                        docOriginalTest.UpdateFields();
                        TestHelper.EnsureCellsEndWithParagraph(allDoc);
                        // The solution document is saved beside the key as the solution name plus
                        // the code. The key file itself is written only from answerAllDoc.
                        allDoc.Save(Path.Combine(Path.GetDirectoryName(stFileOriginalKey), LanguageData.Instance.Get("solution_file", "LoiGiai") + "-" + maDe + ".docx"));
                        docOriginalTest.UpdateFields();
                        inFlightFiles.Add(stOriginalTestInTable);
                        // The listing is saved under the table-form name and is not a result file,
                        // so the merge step leaves it alone.
                        docOriginalTest.Save(stOriginalTestInTable);
                        inFlightFiles.Remove(stOriginalTestInTable);
                        // The joined keys follow lsDapAn, which is in original order.
                        dsCauHoiDaChon.Add(maDe + string.Join("", lsDapAn.Select(x => x[0]).ToArray()));
                        dsCauTrucDaChon.Add(maDe + string.Join(",", cauHoiList.ToArray()));
                        foreach (string ma in cauHoiList)
                        {
                            if (isStop) break;
                            // Picks of this test become used, steering later original tests toward
                            // other codes.
                            currentUsedQuestions.Add(ma.ToLower());
                        }
                        for (int i = 0; i < lsDapAn.Count; i++)
                        {
                            if (isStop) break;
                            DataRow drDapAn = tblDapAn.NewRow();
                            // The subject column carries the fixed text TN, as in the shuffle map
                            // rows.
                            drDapAn["MAMON"] = "TN";
                            drDapAn["CAUHOI"] = i + (restartIndex ? 1 : startAnswer);
                            drDapAn["DAPAN"] = lsDapAn[i][0];
                            tblDapAn.Rows.Add(drDapAn);
                        }
                        answerAllDoc.UpdateFields();
                        TestHelper.EnsureCellsEndWithParagraph(answerAllDoc);
                        answerAllDoc.Save(stFileOriginalKey);
                        inFlightFiles.Remove(stFileOriginalKey);
                        if (tblTronDe.Rows.Count > 0)
                        {
                            tblTronDe.TableName = LanguageData.Instance.Get("mix_rule", "TronDe");
                            // The shuffle map and the key of each original test go to separate
                            // spreadsheets named with the original number.
                            ExcelHelper.SaveExcel(Path.Combine(dirAnswer, LanguageData.Instance.Get("mix_rule", "TronDe") + "_" + soDeGoc.ToString() + ".xlsx"), tblTronDe);
                        }
                        if (tblDapAn.Rows.Count > 0)
                        {
                            tblDapAn.TableName = LanguageData.Instance.Get("answer_key", "DapAn");
                            ExcelHelper.SaveExcel(Path.Combine(dirAnswer, LanguageData.Instance.Get("answer_key", "DapAn") + "_" + soDeGoc.ToString() + ".xlsx"), tblDapAn);
                        }
                        // References are cleared so the next original test starts from fresh
                        // documents.
                        tmpDoc = null;
                        answerAllDoc = null;
                        bNoiDung = null;
                    }
                }
                else
                {
                    // Picks are marked used here too, so the next original test still prefers
                    // other codes.
                    foreach (string ma in cauHoiList)
                    {
                        if (isStop) break;
                        currentUsedQuestions.Add(ma.ToLower());
                    }
                    // With no variants, the filled test is the deliverable. Saving is tried up to
                    // 4 times with a 1-second pause between tries, and then throws with the last
                    // error.
                    int triesLeft = 4;
                    Exception lastEx = null;
                    bool deSaved = false;
                    while (triesLeft > 0)
                    {
                        try
                        {
                            tmpDoc.UpdateFields();
                            tmpDoc.Save(stOriginalTest);
                            deSaved = true;
                            break;
                        }
                        catch (Exception ex) { lastEx = ex; triesLeft--; if (triesLeft > 0) System.Threading.Thread.Sleep(1000); }
                    }
                    if (!deSaved) throw new IOException("Không thể lưu đề gốc '" + stOriginalTest + "' sau 4 lần thử.", lastEx);
                    inFlightFiles.Remove(stOriginalTest);
                    dsCauTrucDaChon.Add(maDe + string.Join(",", cauHoiList.ToArray()));
                    inFlightFiles.Add(stFileOriginalKey);
                    triesLeft = 4;
                    lastEx = null;
                    bool answerSaved = false;
                    // The key document is saved with the same retry rule. Its failure also throws
                    // and goes to the handler below.
                    while (triesLeft > 0)
                    {
                        try
                        {
                            answerAllDoc.UpdateFields();
                            TestHelper.EnsureCellsEndWithParagraph(answerAllDoc);
                            answerAllDoc.Save(stFileOriginalKey);
                            answerSaved = true;
                            break;
                        }
                        catch (Exception ex)
                        {
                            triesLeft--;
                            lastEx = ex;
                            if (triesLeft > 0) System.Threading.Thread.Sleep(1000);
                        }
                    }
                    if (!answerSaved) throw new IOException("Không thể lưu đáp án '" + stFileOriginalKey + "' sau 4 lần thử.", lastEx);
                    inFlightFiles.Remove(stFileOriginalKey);
                    tmpDoc = null;
                    bNoiDung = null;
                }

                // Save all question matrix
                pListOfUsedQuestions = AppHelper.AddParagraph(bListOfUsedQuestions, string.Format(LanguageData.Instance.Get("original_test_index", "ĐỀ GỐC: {0}"), soDeGoc), null);
                // Each original test adds a bold heading and a table of its picked codes to the
                // matrix.
                pListOfUsedQuestions.ParagraphFormat.Style.Font.Bold = true;
                // Long lists are split into 4 column pairs. Example: 2500 questions give 625 rows.
                int listRowCount = cauHoiList.Count < 30 ? cauHoiList.Count : cauHoiList.Count / 4; // 2500 câu thì 625 dòng. Trải dài ra ngang
                // Each column pair holds a number and a code. Example: 100 codes give 25 rows and
                // 2 × 4 = 8 columns; 20 codes give 20 rows and 2 columns.
                int colCount = 2 * (int)Math.Ceiling(cauHoiList.Count / (listRowCount * 1.0));
                Table tblDSCauHoiDaChon = new Table(docMatrix);
                bListOfUsedQuestions.AppendChild(tblDSCauHoiDaChon);
                // One header row plus listRowCount data rows are created up front.
                for (int i = 0; i < listRowCount + 1; i++)
                {
                    Row r = new Row(docMatrix);
                    tblDSCauHoiDaChon.Rows.Add(r);
                    TestHelper.AddCells(r, colCount);
                }
                // Each column pair's header names the number and code columns.
                for (int i = 0; i < colCount / 2; i++)
                {
                    ((Run)tblDSCauHoiDaChon.Rows[0].Cells[2 * i].FirstParagraph.FirstChild).Text = LanguageData.Instance.Get("question_col", "Câu hỏi");
                    ((Run)tblDSCauHoiDaChon.Rows[0].Cells[2 * i + 1].FirstParagraph.FirstChild).Text = LanguageData.Instance.Get("code", "Mã");
                }
                colCount = 0;
                int ii = 1;
                for (int i = 0; i < cauHoiList.Count; i++)
                {
                    // If the current column pair does not exist in this row yet, two cells are
                    // added before writing.
                    if (colCount >= tblDSCauHoiDaChon.Rows[ii].Cells.Count)
                        TestHelper.AddCells(tblDSCauHoiDaChon.Rows[ii], 2);
                    ((Run)tblDSCauHoiDaChon.Rows[ii].Cells[colCount].FirstParagraph.FirstChild).Text = (i + 1).ToString();
                    ((Run)tblDSCauHoiDaChon.Rows[ii].Cells[colCount + 1].FirstParagraph.FirstChild).Text = cauHoiList[i];
                    ii++;
                    if (ii == listRowCount + 1)
                    {
                        colCount += 2;
                        // Wrapping restarts at row 1, the first row under the header.
                        ii = 1;
                    }
                }
                for (int i = 0; i < tblDSCauHoiDaChon.Rows.Count; i++)
                {
                    for (int j = 0; j < tblDSCauHoiDaChon.Rows[i].Cells.Count; j++)
                    {
                        AppHelper.BorderCell(tblDSCauHoiDaChon.Rows[i].Cells[j]);
                    }
                }
            }

            // Layout choices are kept in the in-memory config store under fixed keys.
            StaticIO.Configs["LINE_HEIGHT"] = lineHeight.ToString();
            StaticIO.Configs["ANSWER_IN_TABLE"] = (cbkAnswerInTableChecked == true ? "1" : "0");
            StaticIO.Configs["USED_RANDOM_LIST"] = string.Join<int>(",", excludedNumericCodes);
            StaticIO.SaveConfigs("configs.ini", StaticIO.Configs);

            // Shared spreadsheets, lists, the report and the matrix are written only when the run
            // ends without a stop.
            if (!isStop)
            {
                if (!noVariants)
                {
                    if (tblDapAnXls != null && !isStop)
                    {
                        tblDapAnXls.TableName = LanguageData.Instance.Get("answer_key", "DapAn");
                        ExcelHelper.SaveExcel(Path.Combine(dirAnswer, LanguageData.Instance.Get("horizontal_answer_key", "DapAn_DeTron_Ngang") + ".xlsx"), tblDapAnXls);
                    }
                    if (sheet2 != null && !isStop)
                    {
                        sheet2.TableName = LanguageData.Instance.Get("answer_key", "DapAn");
                        ExcelHelper.SaveExcel(Path.Combine(dirAnswer, LanguageData.Instance.Get("vertical_answer_key", "DapAn_DeTron_Doc") + ".xlsx"), sheet2);
                        // Distinct test codes, in the order they first appear in the vertical
                        // sheet.
                        List<string> allMDs = new List<string>();
                        foreach (DataRow dr in sheet2.Rows)
                        {
                            string stMD = dr["Mã đề"].ToString();
                            if (!allMDs.Contains(stMD))
                            {
                                allMDs.Add(stMD);
                            }
                        }
                        // Test codes are grouped so that each group has about 120 key rows. At
                        // least 1 code goes in each group.
                        int cou = Math.Max(1, (int)Math.Ceiling(sheet2.Rows.Count / 120.0));
                        // cou becomes codes per group. Example: 360 key rows across 12 codes give
                        // ceil(360 / 120) = 3 groups, so 4 codes per group.
                        cou = allMDs.Count / cou;
                        if (cou <= 0) cou = 1;
                        for (int i = 0; i < allMDs.Count; i += cou)
                        {
                            List<string> lsS1 = new List<string>();
                            List<string> lsS2 = new List<string>();
                            for (int j = 0; j < cou; j++)
                            {
                                if (i + j >= allMDs.Count) break;
                                string stMD1 = allMDs[i + j];
                                lsS1.Add(stMD1);
                                // The code is escaped before it goes into the filter literal, so a
                                // quote inside a code cannot end the string early.
                                List<DataRow> lsDapAn2 = sheet2.Select("[Mã đề]='" + EscapeFilterValue(stMD1) + "'").ToList();
                                List<string> lsDapAn3 = new List<string>();
                                foreach (DataRow d1 in lsDapAn2)
                                {
                                    string stKey1 = d1["Đáp án"].ToString();
                                    if (stKey1.Length == 0)
                                    {
                                        // An empty key becomes a single space, keeping its place
                                        // in the joined string.
                                        lsDapAn3.Add(" ");
                                        continue;
                                    }
                                    if (stKey1.Length > 1)
                                    {
                                        // Keys of more than one letter are fenced with '|' so they
                                        // can be told apart from single letters in the joined
                                        // string.
                                        lsDapAn3.Add("|" + stKey1 + "|");
                                        continue;
                                    }
                                    lsDapAn3.Add(stKey1);
                                }
                                // Each code's keys become a quoted "code":"keys" pair. Doubled
                                // fences from adjacent multi-letter keys collapse to one, and end
                                // fences are trimmed. Example: keys A, BC, DE give A|BC||DE| and
                                // then A|BC|DE.
                                lsS2.Add(@"""" + stMD1 + @"""" + @":""" + string.Join("", lsDapAn3.ToArray()).Replace("||", "|").TrimStart('|').TrimEnd('|') + @"""");
                            }
                        }
                    }
                }
                // Save list of questions
                File.WriteAllText(Path.Combine(dirDSCauHoi, LanguageData.Instance.Get("question_list", "DS_CauHoi") + ".txt"), string.Join("\r\n", dsCauTrucDaChon.ToArray()));
                // The report's HTML is closed here, so the error file exists only when a question
                // was reported.
                if (exceptCauHoiList.Count > 0)
                {
                    sb.Append("</table></body>");
                    // The HTML is handed to the loader as UTF-8 bytes, matching the charset
                    // declared in its head.
                    using (MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(sb.ToString())))
                    {
                        Document docx = new Document(memoryStream, new HtmlLoadOptions() { LoadFormat = LoadFormat.Html });
                        // Save to new file
                        docx.Save(Path.Combine(dirDSCauHoi, LanguageData.Instance.Get("error_question_list", "CauHoi_Loi") + ".docx"));
                    }
                }
                string stFile = Path.Combine(dirDSCauHoi, LanguageData.Instance.Get("picked_matrix", "MaTranDe") + ".docx");
                // Any earlier matrix is deleted before the new one is saved under the same name.
                if (File.Exists(stFile))
                {
                    File.Delete(stFile);
                }
                docMatrix.Save(stFile);
                // Merge all files into one file and save it
                if (cbMergeToOneDocChecked == true && resultTestFiles.Count > 0 && !isStop)
                {
                    // The merged test takes the extension of the first result file and sits in the
                    // output folder. Any earlier merge result is deleted first.
                    string stTargetFile = Path.Combine(folder.ToString(), LanguageData.Instance.Get("tests", "DeThi") + Path.GetExtension(resultTestFiles[0]));
                    if (File.Exists(stTargetFile))
                    {
                        File.Delete(stTargetFile);
                    }
                    // The first test file becomes the merge target, and the rest are appended to
                    // it. The sources are deleted afterwards.
                    File.Move(resultTestFiles[0], stTargetFile);

                    // resultTestFiles[0] no longer exists after the move; the merge target is
                    // opened from its new path.
                    Document tmpDoc1 = new Document(stTargetFile);
                    AppHelper.MergeDocs(tmpDoc1, resultTestFiles);
                    tmpDoc1.Save(stTargetFile);

                    if (resultAnswerFiles.Count > 0)
                    {
                        // Answer files are merged the same way into one key file in the answer
                        // folder.
                        stTargetFile = Path.Combine(dirAnswer, LanguageData.Instance.Get("answer_key", "DapAn") + Path.GetExtension(resultAnswerFiles[0]));
                        if (File.Exists(stTargetFile))
                        {
                            File.Delete(stTargetFile);
                        }
                        File.Move(resultAnswerFiles[0], stTargetFile);
                        Document tmpDoc2 = new Document(stTargetFile);
                        AppHelper.MergeDocs(tmpDoc2, resultAnswerFiles);
                        tmpDoc2.Save(stTargetFile);
                    }
                    // Source files are deleted after merging. A failed delete is reported and does
                    // not stop the run.
                    foreach (string file in resultTestFiles)
                    {
                        try { if (File.Exists(file)) File.Delete(file); } catch (Exception ex) { OnMessage?.Invoke("Không xóa được tệp đề tạm '" + file + "': " + ex.Message); }
                    }
                    foreach (string file in resultAnswerFiles)
                    {
                        try { if (File.Exists(file)) File.Delete(file); } catch (Exception ex) { OnMessage?.Invoke("Không xóa được tệp đáp án tạm '" + file + "': " + ex.Message); }
                    }
                }
            }
            // Once a required question has been used, the structure is flagged so later runs read
            // its required lists no more.
            if (isReUp)
            {
                try
                {
                    // If the structure already has a row, it is set to checked; otherwise a
                    // checked row is added.
                    if (drsReUp.Length > 0)
                    {
                        drsReUp[0]["CHECKED"] = true;
                    }
                    else
                    {
                        DataRow drNew = dsData.Tables[1].NewRow();
                        drNew["Ma"] = currentCauTrucRow["Ma"].ToString();
                        drNew["CHECKED"] = true;
                        dsData.Tables[1].Rows.Add(drNew);
                    }
                }
                catch { }
            }
        }
        catch (Exception ex)
        {
            // Any exception ends the run. The stop flag and FailureException are set, the error is
            // logged and reported, and files still in flight are deleted. Files already saved are
            // kept.
            success = false;
            this.isStop = true;
            FailureException = ex;
            LegacyShims.LogError(ex.ToString());
            OnMessage?.Invoke(string.Format(LanguageData.Instance.Get("error_message", "Có lỗi xảy ra: {0}"), ex.Message));
            // Remove the .docx files that were being written so the output folder
            // does not keep truncated files that look complete.
            foreach (string orphan in inFlightFiles)
            {
                try { if (File.Exists(orphan)) File.Delete(orphan); }
                catch (Exception de) { OnMessage?.Invoke("Không xóa được tệp chưa hoàn chỉnh '" + orphan + "': " + de.Message); }
            }
        }
        if (success && !isStop)
        {
            // The counts are parsed again from the settings for the success message. Example: 4
            // variants for 3 original tests give 12.
            int soDe = 0;
            int.TryParse(this.txtSoDeText, out soDe);
            int deGoc = 0;
            int.TryParse(this.txtDeGocText, out deGoc);
            // successMessage is used as a format string with the total number of variants.
            // Example: 4 variants for 3 original tests give 12.
            this.successMessage = string.Format(this.successMessage, soDe * deGoc);
        }
    }

    /// <summary>
    /// Builds one mixed test paper from the questions chosen for an original test,
    /// shuffling questions and answer options, and records its answer key rows.
    /// </summary>
    private void MixTest(string stFile, int iMaDeCon, string stMaDeCon, bool removeTable, bool isTronAll, bool restartIndex, int tuCau, string tieuDeCau, string tieuDeCauSau, double spaceQ, double spaceA, double indentA, int lineHeight, int bullet, Dictionary<int, string> dicHeader, Dictionary<int, DataRow> dicPart, Dictionary<int, List<QuestionRange>> dicRange, List<string> listTestFiles, List<string[]> lsDapAn, string duration, int iMaDe, DataTable tblTronDe, DataTable tblDapAnXls, DataTable tblDapAnAll, Regex regexFixOthers, Regex regexFix, List<int> usedRandomList)
    {
        // Only real variants (iMaDeCon > 0) get a column in the horizontal key sheet. The
        // original-test pass (0) writes into a copy, so its column is never added.
        if (iMaDeCon > 0) tblDapAnXls.Columns.Add("Đề " + stMaDeCon).Caption = stMaDeCon;

        // Tracks whether a table-form question was printed; the blank-line step below checks it.
        bool existsTable = false;
        // Printed position of the next answer-sheet question, starting at 1. It also indexes this
        // variant's rows in tblTronDe.
        int count = 1;
        // The template is copied over any existing file, and then the copy is opened and filled in
        // place. The caller adds the file to inFlightFiles before this call, so a failure here
        // removes the partial file.
        File.Copy(txtMauDeThiText, stFile, true);
        // The template copy is opened and filled in memory, and is written back only at the end.
        Document d = new Document(stFile);
        // Only variants are listed for merging. The original test is listed by DoIt itself, and
        // only when no variants are made.
        if (iMaDeCon > 0)
        {
            // Variants are listed in the shared result list for merging; the original-test pass
            // (0) is not listed.
            listTestFiles.Add(stFile);
        }
        AppHelper.ReplaceAll(d, "{MADE}", stMaDeCon);
        AppHelper.ReplaceAll(d, "{CODE}", stMaDeCon);
        AppHelper.ReplaceAll(d, "{DURATION}", duration);
        AppHelper.ReplaceAll(d, "{THOI_GIAN}", duration);
        Paragraph pListOfUsedQuestions = AppHelper.GetParagraph(d, "{NOIDUNG}");
        if (pListOfUsedQuestions == null) pListOfUsedQuestions = AppHelper.GetParagraph(d, "{CONTENT}");
        // The content placeholder paragraph is the insertion anchor. Everything is inserted before
        // childNode, its next sibling, so output keeps template order. If neither placeholder
        // exists, the next line throws.
        CompositeNode bNoiDung = pListOfUsedQuestions.ParentNode;
        Node childNode = pListOfUsedQuestions.NextSibling;
        pListOfUsedQuestions.Remove();
        List<QuestionRange> addedQs = new List<QuestionRange>(); // nhớ lại danh sách câu hỏi đã thêm vào để sau trộn câu trả lại
        List<string> variantKeys = new List<string>();
        // Starts as a copy of the original keys in original order and is overwritten by printed
        // position. A position that is not rewritten keeps the original key.
        variantKeys.AddRange(lsDapAn.Select(x => x[0]));
        // Printed number at which each part's block starts, in block order. It is used to find
        // which part header to print.
        List<int> gINDEXES = new List<int>();
        // For each question in printed order, its first answer-sheet number in original order.
        List<int> lsGROrders = new List<int>();
        int countDapAn = tblTronDe.Rows.Count; // Số dòng hiện có trong table đáp án
        // The rows this variant adds to tblTronDe, in printed order. They are turned into keys at
        // the end.
        List<DataRow> sheet1Rows = new List<DataRow>();
        // Printed number of the next answer-sheet row. It starts at 1 and grows by one per row
        // added.
        int orderCount = 1;
        // Maps a question's first original answer-sheet number to the number of rows it spans.
        Dictionary<int, int> dsGROrder = new Dictionary<int, int>();
        bool primitiveRandom = true;
        OnProgressValue?.Invoke(0);
        OnProgressMax?.Invoke(lsDapAn.Count);
        OnStatusText?.Invoke("Trộn đề số " + iMaDe + "-" + iMaDeCon + ":" + stMaDeCon + "...");
        // Part indices in the order their blocks will print.
        List<int> preListOfKeys = new List<int>();
        // Without a full shuffle, parts that share a NhomTron value swap places as blocks among
        // themselves. Parts with no group keep their original order after the grouped ones.
        if (!isTronAll)
        {
            Dictionary<string, List<int>> dicNhomTron = new Dictionary<string, List<int>>();
            // Part indices in original order, used to find the parts that follow a part carrying
            // SoPhanCon.
            List<int> lsOrder = new List<int>(dicPart.Keys);
            foreach (int childIndex1 in dicPart.Keys)
            {
                if (isStop) break;
                DataRow drs = dicPart[childIndex1];
                // Parts are grouped by the text of NhomTron; a null or empty value leaves the part
                // out of every group.
                if (!drs.IsNull("NhomTron") && drs["NhomTron"].ToString() != "")
                {
                    if (!dicNhomTron.ContainsKey(drs["NhomTron"].ToString()))
                        dicNhomTron[drs["NhomTron"].ToString()] = new List<int>();
                    dicNhomTron[drs["NhomTron"].ToString()].Add(childIndex1);
                }
            }
            foreach (string nhomTron in dicNhomTron.Keys)
            {
                List<int> lsChildIndex = dicNhomTron[nhomTron];
                // The original-test pass keeps the group order. Only variants permute it.
                if (iMaDeCon > 0)
                {
                    // This is a swap with a random index over the whole list. Every part in the
                    // group stays present exactly once.
                    for (int i = 0; i < lsChildIndex.Count; i++)
                    {
                        int randomIndex = rand.Next(lsChildIndex.Count);
                        int vars1 = lsChildIndex[randomIndex];
                        lsChildIndex[randomIndex] = lsChildIndex[i];
                        lsChildIndex[i] = vars1;
                    }
                }
                foreach (int childIndex1 in lsChildIndex)
                {
                    DataRow drs = dicPart[childIndex1];
                    // SoPhanCon makes a part carry its next SoPhanCon-1 parts along, in their
                    // original order, as one block. i + j must stay inside lsOrder, so the count
                    // must not run past the last part.
                    if (!drs.IsNull("SoPhanCon"))
                    {
                        // int.Parse throws on non-numeric text. Example: SoPhanCon 2 on part 3
                        // places parts 3 and 4 together.
                        int scPhanCon = int.Parse(drs["SoPhanCon"].ToString());
                        int i = lsOrder.IndexOf(childIndex1);
                        for (int j = 0; j < scPhanCon; j++)
                        {
                            preListOfKeys.Add(lsOrder[i + j]);
                        }
                    }
                    else
                        preListOfKeys.Add(childIndex1);
                }
            }
            // Parts not yet placed are appended. The Contains check stops a part pulled in through
            // SoPhanCon from being added twice.
            foreach (int childIndex1 in dicPart.Keys)
            {
                if (!preListOfKeys.Contains(childIndex1))
                    preListOfKeys.Add(childIndex1);
            }
        }
        else
            preListOfKeys = new List<int>(dicPart.Keys);
        foreach (int childIndex in preListOfKeys)
        {
            if (isStop) break;
            DataRow drsPhan = dicPart[childIndex];
            // The list is copied so shuffling below leaves dicRange in pick order for the next
            // variant.
            List<QuestionRange> addedQsPart = new List<QuestionRange>(dicRange[childIndex]);
            List<int> addedQsIndex = new List<int>();
            // count and orderCount advance by the same amount per question, so the printing loop
            // finds a block start when count reaches its value here.
            gINDEXES.Add(orderCount);
            // The part's first answer-sheet number in the original part order, the order of
            // lsDapAn; it differs from orderCount (the printed number) once NhomTron swaps parts.
            int originalOrder = 1 + dicPart.Keys.Where(k => k < childIndex).Sum(k => dicRange[k].Sum(x => x.subQuestions.Count > 1 ? x.subQuestions.Count - 1 : 1));
            // Whole-part shuffling applies only to variants and, as set below, only when no
            // question in the part spans several rows.
            bool firstTable = iMaDeCon > 0;
            for (int i = 0; i < addedQsPart.Count; i++)
            {
                if (isStop) break;
                // The question's original first number is recorded before advancing, so it travels
                // with the question through any shuffle.
                addedQsIndex.Add(originalOrder);
                // A group question (stem plus sub-questions) holds one answer-sheet row per
                // sub-question, so it takes subQuestions.Count - 1 rows because the stem has no
                // key. A lone question still takes exactly one row. Example: a stem with 3
                // sub-questions gives 4 entries and 3 rows; a single question with 1 entry gives 1
                // row.
                int skipRow = addedQsPart[i].subQuestions.Count > 1 ? addedQsPart[i].subQuestions.Count - 1 : 1;
                // Once any question in this part spans more than one row, the whole-part shuffle
                // below is turned off for this variant, so row ranges in dsGROrder stay
                // contiguous.
                if (skipRow > 1) firstTable = false;
                // Keyed by the question's first answer-sheet number in the original order; the
                // shuffled order is later expanded back into rows through this count. Each value is
                // added once, because the parts' number ranges do not overlap.
                dsGROrder.Add(originalOrder, skipRow);
                originalOrder += skipRow;
                for (int j1 = 0; j1 < skipRow; j1++)
                {
                    if (isStop) break;
                    DataRow drow = tblTronDe.NewRow();
                    tblTronDe.Rows.Add(drow);
                    drow["MAMON"] = "TN";
                    drow["MADE"] = iMaDeCon.ToString();
                    // Both numbers start as the printed position, offset by the first question
                    // number unless numbering restarts. CAUHOI is rewritten below after shuffling.
                    drow["CAUHOI"] = orderCount + (restartIndex ? 0 : tuCau - 1);
                    drow["CAUTRON"] = orderCount + (restartIndex ? 0 : tuCau - 1);
                    // Option slots start as identity letters A to H and are overwritten below for
                    // questions whose options are found.
                    drow["TRONCL1"] = "A";
                    drow["TRONCL2"] = "B";
                    drow["TRONCL3"] = "C";
                    drow["TRONCL4"] = "D";
                    drow["TRONCL5"] = "E";
                    drow["TRONCL6"] = "F";
                    drow["TRONCL7"] = "G";
                    drow["TRONCL8"] = "H";
                    sheet1Rows.Add(drow);
                    orderCount++;
                }
            }
            // Full shuffle inside the part: questions and their first answer-sheet numbers are
            // drawn together at the same random index, so the pairing survives.
            if (!drsPhan.IsNull("Tron") && !isTronAll && (bool)drsPhan["Tron"] == true && firstTable)
            {
                List<QuestionRange> tmp2 = new List<QuestionRange>();
                List<int> addedQsIndexOrder2 = new List<int>(addedQsIndex);
                addedQsIndex = new List<int>();
                // Questions are drawn without replacement, so each appears exactly once in the new
                // order.
                while (addedQsPart.Count > 0)
                {
                    int ri = rand.Next(addedQsPart.Count);
                    tmp2.Add(addedQsPart[ri]);
                    addedQsPart.RemoveAt(ri);
                    addedQsIndex.Add(addedQsIndexOrder2[ri]);
                    addedQsIndexOrder2.RemoveAt(ri);
                }
                addedQsPart = tmp2;
            }
            else if (!drsPhan.IsNull("Tron") && !isTronAll && (bool)drsPhan["Tron"] == false)
            {
                // With Tron false, questions move only among picks of the same topic and level.
                // The groups keep the order of their first appearance.
                var addedQsGroup = addedQsPart.GroupBy(x => x.topic + "_" + x.level);
                List<QuestionRange> tmp1 = new List<QuestionRange>();
                List<int> addedQsIndexOrder1 = new List<int>(addedQsIndex);
                // This is a separate generator seeded from the shared one, so each part and variant
                // draws its own order.
                Random rand1 = new Random(rand.Next());
                foreach (IGrouping<string, QuestionRange> vv in addedQsGroup)
                {
                    List<QuestionRange> gIn = vv.ToList();
                    for (int i = 0; i < gIn.Count; i++)
                    {
                        int randomIndex = rand1.Next(gIn.Count);
                        // Each position swaps with a random position of its group; a draw of its
                        // own index leaves it in place.
                        if (randomIndex != i)
                        {
                            QuestionRange vars1 = gIn[randomIndex];
                            gIn[randomIndex] = gIn[i];
                            gIn[i] = vars1;
                        }
                    }
                    tmp1.AddRange(gIn);
                }
                addedQsIndex = new List<int>();
                foreach (QuestionRange qq1 in tmp1)
                {
                    // IndexOf works by reference on QuestionRange, which is correct while each
                    // range object appears once in the part.
                    int ss1 = addedQsPart.IndexOf(qq1);
                    addedQsIndex.Add(addedQsIndexOrder1[ss1]);
                }
                addedQsPart = tmp1;
            }
            addedQs.AddRange(addedQsPart);
            lsGROrders.AddRange(addedQsIndex);
        }
        // With a full shuffle, all questions across parts are permuted together. Index and
        // question are again removed at the same position to stay paired.
        if (isTronAll && iMaDeCon > 0)
        {
            // Questions and their original numbers are removed at the same index, so each number
            // stays with its question.
            List<QuestionRange> newList = new List<QuestionRange>();
            List<int> newIndexes = new List<int>();
            while (addedQs.Count > 0)
            {
                int i1 = rand.Next(addedQs.Count);
                newList.Add(addedQs[i1]);
                addedQs.RemoveAt(i1);
                newIndexes.Add(lsGROrders[i1]);
                lsGROrders.RemoveAt(i1);
            }
            lsGROrders = newIndexes;
            addedQs = newList;
        }
        // countDapAn is the row count of tblTronDe before this variant added its rows. Rewriting
        // starts there, so rows from earlier variants in the shared table are left as they are.
        int countOrder = countDapAn;
        for (int i = 0; i < lsGROrders.Count; i++)
        {
            if (isStop) break;
            int t1 = lsGROrders[i];
            // k is the number of rows the question spans, read from dsGROrder by its original
            // first number.
            for (int k = dsGROrder[t1], j = 0; j < k; j++)
            {
                if (isStop) break;
                // CAUHOI is rewritten in shuffled order while CAUTRON keeps the printed position.
                // Each row then maps a printed number to its original question. Example: if
                // original question 5 with 2 rows prints first, rows 0 and 1 get CAUHOI 5 and 6.
                tblTronDe.Rows[countOrder]["CAUHOI"] = t1 + j + (restartIndex ? 0 : tuCau - 1);
                // countOrder walks this variant's rows in printed order, matching the order they
                // were added in.
                countOrder++;
            }
        }
        for (int i = 0; i < addedQs.Count; i++)
        {
            if (isStop) break;
            QuestionRange q = addedQs[i];
            List<QuestionRangeContent> queKeys = addedQs[i].subQuestions;
            // Header of the part whose block starts at this question (blocks may have swapped)
            if (!isTronAll && gINDEXES.Contains(count) && dicHeader.ContainsKey(preListOfKeys[gINDEXES.IndexOf(count)]) && dicHeader[preListOfKeys[gINDEXES.IndexOf(count)]] != null && dicHeader[preListOfKeys[gINDEXES.IndexOf(count)]].Trim().Length > 0)
            {
                // The header of the part whose block starts here is printed before its first
                // question.
                AppHelper.InsertRTFIntoDocument(bNoiDung, dicHeader[preListOfKeys[gINDEXES.IndexOf(count)]], childNode, lineHeight);
                if (restartIndex)
                {
                    // With restart numbering, this makes count + tuCau - 1 equal 1 on the next
                    // printed question. Example: count 11 gives tuCau -9, and 11 - 9 - 1 = 1.
                    tuCau = -count + 2;
                }
            }
            Paragraph tmp = null;
            // Vì có thể trộn phần mô tả & nội dung câu hỏi với nhau nên phải xử lý phần này
            int keyCount = queKeys.Count > 1 ? queKeys.Count : 1;
            // For a group, the stem is printed unnumbered after a blank paragraph, and the
            // numbered loop starts at its first sub-question.
            int start = 0;
            if (keyCount > 1)
            {
                start = 1;
                AppHelper.AddParagraph(bNoiDung, "", childNode);
                foreach (Node n in queKeys[0].contents)
                {
                    TestHelper.ImportNode(bNoiDung, n, childNode);
                }
            }
            for (int j1 = start; j1 < keyCount; j1++)
            {
                if (isStop) break;
                OnStatusText?.Invoke(string.Format(
                            LanguageData.Instance.Get("mix_test_number", "Trộn đề {0}-{1}:{2} - Câu: {3}"),
                            iMaDe, iMaDeCon, stMaDeCon, count));
                // Progress moves once per printed sub-question, continuing the shared counter.
                OnProgressValue?.Invoke(_progressValue++);
                // flag is true when the sub-question has stem content before its options; without
                // it the number goes into the option table.
                bool flag = queKeys[j1].contents.Count > 0;
                Table tableAnswerKey = null;
                // A single-node question that is a 1- or 2-column table is treated as a table
                // answer key. Its label paragraph then skips the score text and styling.
                if (queKeys[j1].contents.Count == 1)
                {
                    if ((queKeys[j1].contents[0] as Table) != null)
                    {
                        if (((Table)queKeys[j1].contents[0]).FirstRow.Cells.Count == 1 || ((Table)queKeys[j1].contents[0]).FirstRow.Cells.Count == 2)
                            tableAnswerKey = (queKeys[j1].contents[0] as Table);
                    }
                    else if (queKeys[j1].contents[0] as CompositeNode != null)
                    {
                        if (((CompositeNode)queKeys[j1].contents[0]).FirstChild as Table != null)
                        {
                            Table tmpTable = ((CompositeNode)queKeys[j1].contents[0]).FirstChild as Table;
                            if (tmpTable.FirstRow.Cells.Count == 1 || tmpTable.FirstRow.Cells.Count == 2)
                                tableAnswerKey = tmpTable;
                        }
                    }
                }
                bool first = true;
                // This puts a blank line between two table-form questions so the tables do not
                // join.
                if (existsTable && flag && tableAnswerKey != null)
                {
                    AppHelper.AddParagraph(bNoiDung, "", childNode);
                }
                if (flag)
                {
                    // The first sub-question of a group gets a blank paragraph after the stem.
                    if (keyCount > 1 && j1 == start)
                        AppHelper.AddParagraph(bNoiDung, "", childNode);
                    if (tableAnswerKey == null)
                    {
                        // The score is appended only when present, with a single leading space.
                        tmp = AppHelper.AddParagraph(bNoiDung, tieuDeCau + (count + tuCau - 1).ToString() + (string.IsNullOrWhiteSpace(q.score) ? "" : " " + q.score.Trim()) + tieuDeCauSau, childNode);
                        tmp.ParagraphFormat.Alignment = ParagraphAlignment.Left;
                        tmp.ParagraphFormat.SpaceBefore = (float)spaceQ;
                        tmp.ParagraphFormat.LineSpacingRule = LineSpacingRule.Exactly;
                        // lineHeight is an index: 0 gives 12 pt, 1 gives 18 pt, 2 gives 24 pt of
                        // exact spacing.
                        tmp.ParagraphFormat.LineSpacing = 12 + 6 * lineHeight;
                        tmp.ParagraphFormat.LeftIndent = 0;
                        // The style's bold is turned off, and only the label run is bold, at 12 pt
                        // Times New Roman.
                        tmp.ParagraphFormat.Style.Font.Bold = false;
                        tmp.Runs[0].Font.Bold = true;
                        tmp.Runs[0].Font.Size = 12;
                        tmp.Runs[0].Font.Name = "Times New Roman";
                    }
                    else
                    {
                        // Table-form questions get a plain label without the score text or run
                        // styling.
                        tmp = AppHelper.AddParagraph(bNoiDung, tieuDeCau + (count + tuCau - 1).ToString() + tieuDeCauSau, childNode);
                        tmp.ParagraphFormat.SpaceBefore = (float)spaceQ;
                        tmp.ParagraphFormat.LineSpacingRule = LineSpacingRule.Exactly;
                        tmp.ParagraphFormat.LineSpacing = 12 + 6 * lineHeight;
                    }
                    // Each node's paragraphs get the same exact line spacing as the label.
                    foreach (Node n in queKeys[j1].contents)
                    {
                        // The first paragraph of the question is merged into the numbered label
                        // paragraph, so the number and the text share one line. Later nodes follow
                        // as siblings.
                        if (first && n is Paragraph)
                        {
                            foreach (Node n1 in (n as Paragraph).GetChildNodes(NodeType.Any, false))
                            {
                                Node nodeFinal = TestHelper.ImportNode(tmp, n1, null);
                                if (nodeFinal.NodeType == NodeType.Paragraph)
                                {
                                    Paragraph paraFinal = (Paragraph)nodeFinal;
                                    paraFinal.ParagraphFormat.LineSpacingRule = LineSpacingRule.Exactly;
                                    paraFinal.ParagraphFormat.LineSpacing = 12 + lineHeight * 6;
                                }
                            }
                        }
                        else
                        {
                            Node nodeFinal = TestHelper.ImportNode(bNoiDung, n, childNode);
                            if (nodeFinal.NodeType == NodeType.Paragraph)
                            {
                                Paragraph paraFinal = (Paragraph)nodeFinal;
                                paraFinal.ParagraphFormat.LineSpacingRule = LineSpacingRule.Exactly;
                                paraFinal.ParagraphFormat.LineSpacing = 12 + lineHeight * 6;
                            }
                        }
                        first = false;
                    }
                }
                // Fill-in and calculation items have no options to shuffle. Slots are recorded as
                // identity letters.
                if (queKeys[j1].qtype.ToUpper() == "DT" || queKeys[j1].qtype.ToUpper() == "CAL")
                {
                    // Tự luận
                    List<string> str = new List<string>();
                    // The option texts are collected into str; only the count of options is used
                    // for the TRONCL cells.
                    foreach (AnswerContent ans in queKeys[j1].answers)
                    {
                        foreach (Node n in ans.contents)
                        {
                            str.Add(n.Range.Text);
                        }
                    }
                    // One TRONCL cell per option, from bullet upwards. Example: with bullet 65 and
                    // three options, A, B and C.
                    for (int i1 = 0; i1 < queKeys[j1].answers.Count; i1++)
                    {
                        if (isStop) break;
                        if (!tblTronDe.Columns.Contains("TRONCL" + (i1 + 1)))
                        {
                            tblTronDe.Columns.Add("TRONCL" + (i1 + 1));
                        }
                        // The row index assumes count runs 1..N over printed sub-questions in the
                        // same order the rows were added for this variant. Changing the increment
                        // of count breaks the mapping.
                        tblTronDe.Rows[countDapAn + count - 1]["TRONCL" + (i1 + 1)] = ((char)(bullet + i1)).ToString();
                    }
                }
                else
                {
                    // The options are laid out in a table whose column count comes from their
                    // length.
                    List<AnswerContent> lsAnswerPos = queKeys[j1].answers;
                    int answerCount = CalculateAnswerColumnCount(lsAnswerPos, answerTableWeight, indentA, queKeys[j1].qtype);
                    // ascStart is the code of the next printed label letter; it starts at 'A' for
                    // each question.
                    int ascStart = 65;
                    int aCount = 0;
                    int rowCount = 0;
                    List<int> lsOrders = new List<int>();
                    List<int> lsTronDeOrders = new List<int>();
                    for (int i1 = 0; i1 < lsAnswerPos.Count; i1++)
                    {
                        if (isStop) break;
                        // lsOrders[i] will hold the original index of the option printed at slot
                        // i. It starts as the identity.
                        lsOrders.Add(i1);
                    }
                    if (lsAnswerPos.Count > 0)
                    {
                        Table newTable = null;
                        // Rows are rounded up. Example: 5 options in 2 columns give 3 rows.
                        int rCount = (int)Math.Ceiling((float)lsAnswerPos.Count / answerCount);
                        if (!flag)
                        {
                            // When the question has no text of its own, the first cell of every
                            // row is kept for the question number. This adds a column, and option
                            // placement starts at 1.
                            answerCount += 1; // Question statement => keep row 1 - col 1 for the full width
                            // aCount is the next free cell of the current row. Starting at 1
                            // leaves column 0 for the question number.
                            aCount = 1;
                        }
                        newTable = new Table(bNoiDung.Document);
                        // A null anchor means the placeholder was the last child, so the table is
                        // appended at the end of the body.
                        if (childNode != null)
                            bNoiDung.InsertBefore(newTable, childNode);
                        else
                            bNoiDung.AppendChild(newTable);
                        for (int i1 = 0; i1 < rCount; i1++)
                        {
                            Row r1 = new Row(bNoiDung.Document);
                            newTable.Rows.Add(r1);
                            TestHelper.AddCells(r1, answerCount);
                            foreach (Cell c in r1.Cells)
                            {
                                c.CellFormat.Borders.LineStyle = LineStyle.None;
                                c.CellFormat.SetPaddings(2, 0, 0, 0); // khoảng cách của hai dòng PA
                                c.CellFormat.VerticalAlignment = CellVerticalAlignment.Center;
                            }
                        }

                        if (Math.Abs(indentA) > 0.01)
                        {
                            newTable.LeftIndent = indentA;
                            // 525 is used as the full line width in points, so the table shrinks
                            // in proportion to the indent. Example: an indent of 52.5 gives 90%.
                            newTable.PreferredWidth = PreferredWidth.FromPercent(100 - 100 * indentA / 525);
                        }
                        else
                        {
                            newTable.PreferredWidth = PreferredWidth.FromPercent(100);
                        }

                        if (!flag)
                        {
                            // The number cell gets a width that grows with the title length.
                            // Example: title "Câu " gives 40 + 4 × 5 = 60 points.
                            newTable.Rows[0].Cells[0].GetChildNodes(NodeType.Any, false).Clear(); // Little gain memory
                            newTable.Rows[0].Cells[0].CellFormat.PreferredWidth = PreferredWidth.FromPoints(40 + tieuDeCau.Length * 5);
                            tmp = AppHelper.AddParagraph(newTable.Rows[0].Cells[0], tieuDeCau + (count + tuCau - 1).ToString() + tieuDeCauSau, null);
                            tmp.Runs[0].Font.Bold = true;
                        }
                        // The options are copied so swaps leave qrc.answers in source order for
                        // the next variant.
                        List<AnswerContent> lsAnswerPos1 = new List<AnswerContent>(lsAnswerPos.ToArray());
                        //==============================================================
                        // Trộn phương án đúng và sai trong câu dạng câu trả lời có 2, 3, 4 phương án
                        if (iMaDeCon > 0)
                        {
                            // Options that must stay in place are collected first. These are
                            // options marked fixed, options that fixed-position keywords detect,
                            // and "all/both of the above" phrasing together with the options it
                            // names. The rest are shuffled.
                            List<int> specialKeyPos = new List<int>();
                            List<int> normalKeypos = new List<int>();
                            for (int i1 = 0; i1 < lsAnswerPos1.Count; i1++)
                            {
                                // Options flagged as fixed never move, and the keyword tests are
                                // skipped for them.
                                if (lsAnswerPos1[i1].isFixed)
                                {
                                    specialKeyPos.Add(i1);
                                    continue;
                                }
                                // True/false statements skip the keyword tests. They move unless
                                // marked fixed.
                                if (queKeys[j1].qtype == "DS") continue;
                                string key1 = "";
                                foreach (Node n in lsAnswerPos1[i1].contents)
                                {
                                    // The option text is gathered with a leading space per node,
                                    // so words from separate nodes stay apart.
                                    key1 += " " + n.GetText();
                                }
                                string originalKey = key1;
                                string[] words = key1.ToLower().Split(' ');
                                for (int k = 0; k < words.Length; k++)
                                {
                                    // Single letters a–m are uppercased so the regex groups can
                                    // match option letters in any case.
                                    if (words[k].Length == 1 && words[k][0] >= 'a' && words[k][0] <= 'm')
                                    {
                                        words[k] = words[k].ToUpper();
                                    }
                                }
                                key1 = string.Join(" ", words);
                                List<int> specialFix = new List<int>();
                                Match matchFix = regexFix.Match(key1);
                                // The keyword helper may add the positions that an option names
                                // into specialFix, and those positions are pinned with it.
                                if (PelbeTec.ExamKeywords.WordKeywords.IsFixedPositionOption(originalKey, specialFix))
                                {
                                    specialKeyPos.Add(i1);
                                    specialKeyPos.AddRange(specialFix);
                                    continue;
                                }
                                if (matchFix.Success)
                                {
                                    if (matchFix.Groups.Count >= 2)
                                    {
                                        for (int j5 = 0; j5 < matchFix.Groups.Count; j5++)
                                        {
                                            if (matchFix.Groups[j5].Value.Length == 1 && matchFix.Groups[j5].Value[0] >= 'A' && matchFix.Groups[j5].Value[0] <= 'M')
                                            {
                                                // The letter named in the option text, such as "A
                                                // and C", is also pinned, so the reference still
                                                // points at the same option after shuffling.
                                                specialKeyPos.Add(matchFix.Groups[j5].Value[0] - 65);
                                                specialKeyPos.Add(i1);
                                            }
                                        }
                                    }
                                    // A match that names no letter from A to M pins nothing, and
                                    // the option stays shuffleable.
                                    continue;
                                }
                                Match matchFixOthers = regexFixOthers.Match(key1);
                                if (matchFixOthers.Success)
                                {
                                    // Whole-set phrasing pins only the option itself.
                                    specialKeyPos.Add(i1);
                                    continue;
                                }
                            }
                            for (int i1 = 0; i1 < lsAnswerPos1.Count; i1++)
                            {
                                // Every position that is not pinned is eligible for swapping.
                                if (!specialKeyPos.Contains(i1))
                                    normalKeypos.Add(i1);
                            }
                            // Each normal position swaps with a random normal position, and
                            // lsOrders is swapped in step so each slot still knows its original
                            // option index. Fixed positions never take part.
                            for (int i1 = 0; i1 < normalKeypos.Count; i1++)
                            {
                                int pos = normalKeypos[i1];
                                int randomIndex = rand.Next(normalKeypos.Count);
                                int otherPos = normalKeypos[randomIndex];
                                if (pos != otherPos)
                                {
                                    AnswerContent answer = lsAnswerPos1[pos];
                                    lsAnswerPos1[pos] = lsAnswerPos1[otherPos];
                                    lsAnswerPos1[otherPos] = answer;
                                    int order = lsOrders[pos];
                                    lsOrders[pos] = lsOrders[otherPos];
                                    lsOrders[otherPos] = order;
                                }
                            }
                        }
                        //==============================================================
                        // Sinh bảng đáp án
                        for (int i1 = 0; i1 < lsAnswerPos1.Count; i1++)
                        {
                            if (isStop) break;
                            // vt is the original index of the option printed in this slot.
                            int vt = lsOrders[i1];
                            lsTronDeOrders.Add(vt);
                            // When a row is full, placement wraps to the next row, starting at
                            // column 1 if column 0 holds the question number.
                            if (aCount >= answerCount)
                            {
                                // When a row is full, placement moves to the next row, starting at
                                // column 1 if column 0 holds the number.
                                aCount = flag ? 0 : 1;
                                rowCount++;
                                if (!flag && rowCount < newTable.Rows.Count)
                                {
                                    newTable.Rows[rowCount].Cells[0].CellFormat.PreferredWidth = PreferredWidth.FromPoints(40);
                                }
                            }
                            newTable.Rows[rowCount].Cells[aCount].CellFormat.VerticalAlignment = CellVerticalAlignment.Center;
                            // Without stem text, option cells share the width left after the
                            // number cell. Example: title "Câu " and 3 cells give (97 - 8) / 2 =
                            // 44 percent. With stem text, each cell gets 100 / count percent in
                            // integer division.
                            if (!flag)
                                newTable.Rows[rowCount].Cells[aCount].CellFormat.PreferredWidth = PreferredWidth.FromPercent((97 - tieuDeCau.Length * 2) / (answerCount - 1));
                            else
                                newTable.Rows[rowCount].Cells[aCount].CellFormat.PreferredWidth = PreferredWidth.FromPercent(100 / answerCount);
                            // The cell is emptied and given a fresh paragraph, with option spacing
                            // and exact line height, to hold the option.
                            newTable.Rows[rowCount].Cells[aCount].GetChildNodes(NodeType.Any, false).Clear(); // Little gain memory 
                            tmp = AppHelper.AddParagraph(newTable.Rows[rowCount].Cells[aCount], "", null);
                            tmp.ParagraphFormat.SpaceBefore = (float)spaceA;
                            tmp.ParagraphFormat.LineSpacing = 12 + lineHeight * 6;
                            tmp.ParagraphFormat.LineSpacingRule = LineSpacingRule.Exactly;
                            List<Node> importedNodes = new List<Node>();
                            foreach (Node n in lsAnswerPos1[i1].contents)
                            {
                                if (n is Paragraph)
                                {
                                    // The children of a source paragraph join the cell's single
                                    // paragraph, and other nodes are appended to the cell after
                                    // it.
                                    foreach (Node n1 in (Paragraph)n)
                                    {
                                        Node df = tmp.Document.ImportNode(n1, true, ImportFormatMode.KeepSourceFormatting);
                                        tmp.AppendChild(df);
                                        importedNodes.Add(df);
                                    }
                                }
                                else
                                {
                                    Node df = tmp.Document.ImportNode(n, true, ImportFormatMode.KeepSourceFormatting);
                                    newTable.Rows[rowCount].Cells[aCount].AppendChild(df);
                                    importedNodes.Add(df);
                                }
                            }
                            // The source letter prefix, either "X." or "#X.", is stripped using
                            // the option's original letter. The new letter for its printed slot is
                            // inserted in the next step.
                            if (!ConvertHelper.RemoveFirstText(tmp, new Regex(@"^\s?" + (char)(65 + vt) + "\\."), true)) // Loại bỏ A, B, C, D
                            {
                                ConvertHelper.RemoveFirstText(tmp, new Regex(@"^\s?#" + (char)(65 + vt) + "\\."), true);
                            }
                            if (queKeys[j1].qtype == "DS")
                            {
                                if (!ConvertHelper.RemoveFirstText(tmp, new Regex(@"^\s?" + (char)(97 + vt) + "\\)"), true))
                                {
                                    if (!ConvertHelper.RemoveFirstText(tmp, new Regex(@"^\s?" + (char)(97 + vt) + "\\."), true))
                                    {
                                        if (!ConvertHelper.RemoveFirstText(tmp, new Regex(@"^\s?#" + (char)(97 + vt) + "\\)"), true))
                                        {
                                            ConvertHelper.RemoveFirstText(tmp, new Regex(@"^\s?#" + (char)(97 + vt) + "\\."), true);
                                        }
                                    }
                                }
                            }
                            Run r = new Run(tmp.Document);
                            // True/false statements are relabelled with lowercase letters and ")".
                            // Other options get uppercase letters and ".". Labels always count
                            // from A in printed order.
                            r.Text = ((queKeys[j1].qtype == "DS") ? ((char)(ascStart + (ascStart >= 97 ? 0 : 32))) + ") " : ((char)ascStart) + ". ");
                            r.Font.Bold = true;
                            // The new label is inserted as the first child, ahead of the imported
                            // content.
                            tmp.GetChildNodes(NodeType.Any, false).Insert(0, r);
                            // Trailing blank runs are trimmed from the imported option, descending
                            // into the last composite node. The loop stops at any shape, so images
                            // are kept.
                            while (importedNodes.Count > 0)
                            {
                                // A blank run without a shape is removed, and the next-to-last
                                // node is checked in turn.
                                if (importedNodes[importedNodes.Count - 1] is Run)
                                {
                                    Run runLast1 = (Run)importedNodes[importedNodes.Count - 1];
                                    if (runLast1.Text.Trim().Length == 0 && runLast1.HasShape == false)
                                    {
                                        importedNodes[importedNodes.Count - 1].Remove();
                                        importedNodes.RemoveAt(importedNodes.Count - 1);
                                    }
                                    else break;
                                }
                                else if (importedNodes[importedNodes.Count - 1] is CompositeNode)
                                {
                                    CompositeNode c1 = (CompositeNode)importedNodes[importedNodes.Count - 1];
                                    if (c1.GetChildNodes(NodeType.Any, true).OfType<Run>().Any(rr => rr.HasShape)) break;
                                    // The scan descends into the last composite node's children.
                                    importedNodes = c1.GetChildNodes(NodeType.Any, false).ToList();
                                }
                                else break;
                            }
                            // The label letter and the cell position advance together, so labels
                            // follow printed order.
                            ascStart++;
                            aCount++;
                        }
                        // Remove all answer tables
                        if (removeTable && newTable.ParentNode != null)
                        {
                            // Each table row becomes one paragraph with option spacing and indent.
                            // Cell contents are cloned in order and separated by tab runs.
                            foreach (Row row in newTable.Rows)
                            {
                                Paragraph para = new Paragraph(newTable.Document);
                                para.ParagraphFormat.SpaceAfter = spaceA;
                                para.ParagraphFormat.SpaceBefore = spaceA;
                                para.ParagraphFormat.LeftIndent = indentA;
                                para.ParagraphFormat.LineSpacingRule = LineSpacingRule.Exactly;
                                para.ParagraphFormat.LineSpacing = 12 + lineHeight * 6;
                                if (row.Cells.Count > 1)
                                {
                                    Section s = d.FirstSection;
                                    // The text width is the page width minus both margins of the
                                    // first section.
                                    double nWidth = s.PageSetup.PageWidth - (s.PageSetup.LeftMargin + s.PageSetup.RightMargin);
                                    // The tab width divides the text area of the first section by
                                    // the number of cells. Example: 450 pt across 4 cells gives
                                    // tabs at 112.5, 225 and 337.5.
                                    double tabStop = nWidth / row.Cells.Count;
                                    for (int t = 1; t < row.Cells.Count; t++)
                                    {
                                        para.ParagraphFormat.TabStops.Add(tabStop * t, TabAlignment.Left, TabLeader.None);
                                    }
                                }
                                // Each paragraph goes before the table, so rows keep their order
                                // and the table can then be removed.
                                newTable.ParentNode.InsertBefore(para, newTable);
                                int j7 = 0;
                                foreach (Cell cell in row.Cells)
                                {
                                    foreach (Node n1 in cell.GetChildNodes(NodeType.Any, false))
                                    {
                                        if (n1.NodeType == NodeType.Paragraph)
                                        {
                                            foreach (Node n in ((Paragraph)n1).GetChildNodes(NodeType.Any, false))
                                            {
                                                para.GetChildNodes(NodeType.Any, false).Add(n.Clone(true));
                                            }
                                        }
                                        else
                                            para.GetChildNodes(NodeType.Any, false).Add(n1.Clone(true));
                                    }
                                    j7++;
                                    // A tab separates cells; none follows the last cell.
                                    if (row.Cells.Count > 1 && j7 != row.Cells.Count)
                                        para.GetChildNodes(NodeType.Any, false).Add(new Run(newTable.Document) { Text = "\t" });
                                }
                            }
                            newTable.Remove();
                        }
                        else if (Math.Abs(indentA) > 0.01)
                        {
                            // A kept table gets the indent, narrowed in proportion to a 525-point
                            // line, or full width when there is no indent.
                            newTable.LeftIndent = indentA;
                            newTable.PreferredWidth = PreferredWidth.FromPercent(100 - 100 * indentA / 525);
                        }
                        else
                        {
                            newTable.PreferredWidth = PreferredWidth.FromPercent(100);
                        }

                        if (tableAnswerKey == null || tableAnswerKey.Rows[0].Cells.Count == 1)
                            primitiveRandom = flag; // Table answer and content
                        else
                            primitiveRandom = true;
                    }
                    for (int i1 = 0; i1 < lsTronDeOrders.Count; i1++)
                    {
                        if (isStop) break;
                        if (!tblTronDe.Columns.Contains("TRONCL" + (i1 + 1)))
                        {
                            tblTronDe.Columns.Add("TRONCL" + (i1 + 1));
                        }
                        // Each TRONCLn cell records which original option now sits in printed slot
                        // n, as a letter from bullet. Example: with bullet 65, if original option
                        // C prints first, TRONCL1 becomes "C".
                        tblTronDe.Rows[countDapAn + count - 1]["TRONCL" + (i1 + 1)] = ((char)(bullet + lsTronDeOrders[i1])).ToString();
                    }
                }
                // count advances once per printed sub-question, so it stays aligned with the rows
                // added for this variant.
                count++;
            }
            // Questions of type "0" are followed by an empty paragraph as spacing.
            if (q.type == "0")
            {
                // Questions whose entry type is "0" get an empty paragraph after them as spacing.
                AppHelper.AddParagraph(bNoiDung, "", childNode);
            }
        }
        for (int i = 0; i < sheet1Rows.Count; i++)
        {
            if (isStop) break;
            // Rows are read in printed order, so each key lands at its printed position.
            DataRow row1 = sheet1Rows[i];
            // CAUHOI holds the original number and CAUTRON the printed one. Both are offset by the
            // first question number unless numbering restarts, which is why sAnswerFix is
            // subtracted before indexing.
            int maCH = int.Parse(row1["CAUHOI"].ToString());
            // index is the printed number; minus sAnswerFix it gives the 0-based printed position.
            int index = int.Parse(row1["CAUTRON"].ToString());
            // Lưu sheet 2: Giai pap
            int sAnswerFix = restartIndex ? 1 : tuCau;
            // lsDapAn is filled in original order, one entry per keyed question, so maCH -
            // sAnswerFix is its 0-based index. Example: tuCau 1 and maCH 7 give entry 6.
            string[] str = lsDapAn[maCH - sAnswerFix];
            // Fill-in and calculation items copy the original key unchanged to their printed
            // position.
            if (LegacyShims.ConvertAsc(str[1]).ToUpper() == "DT" || LegacyShims.ConvertAsc(str[1]).ToUpper() == "CAL")
            {
                // Tự luận
                variantKeys[index - sAnswerFix] = str[0];
                if (iMaDeCon > 0)
                {
                    tblDapAnXls.Rows[index - sAnswerFix]["Đề " + stMaDeCon] = str[0];
                }
            }
            else if (LegacyShims.ConvertAsc(str[1]).ToUpper() == "DS" || LegacyShims.ConvertAsc(str[1]).ToUpper() == "TF")
            {
                // The true/false key is reduced to its D/S/T/F letters, one per statement. The
                // letters are then put in printed order through TRONCLn, where a value of 'A'+k
                // means the statement that was originally at index k.
                char[] keyLetters = LegacyShims.ConvertAsc(str[0]).ToUpper().ToCharArray().Where(x => x == 'D' || x == 'S' || x == 'T' || x == 'F').ToArray();
                // Slot j1 takes the key letter of the statement that moved there.
                char[] printedLetters = new char[keyLetters.Length];
                for (int j1 = 1; j1 <= keyLetters.Length; j1++)
                {
                    if (!tblTronDe.Columns.Contains("TRONCL" + j1))
                    {
                        tblTronDe.Columns.Add("TRONCL" + j1);
                    }
                    if (row1["TRONCL" + j1].ToString().Length > 0)
                    {
                        // TRONCL letters of a lowercase bullet count from 'a' as well.
                        int vt = char.ToUpper(row1["TRONCL" + j1].ToString()[0]) - 65;
                        // Example: key "DSSD" with TRONCL1..4 of C, A, D, B prints "SDDS", then
                        // "SĐĐS" after the replacement below.
                        printedLetters[j1 - 1] = keyLetters[vt];
                    }
                }
                string printedKey = new string(printedLetters);
                // The D for "đúng" is written back with its Vietnamese letter in the key output.
                printedKey = printedKey.Replace("D", "Đ");
                variantKeys[index - sAnswerFix] = printedKey;
                if (iMaDeCon > 0)
                {
                    tblDapAnXls.Rows[index - sAnswerFix]["Đề " + stMaDeCon] = printedKey;
                }
            }
            else
            {
                List<string> khoas = new List<string>();
                // str[3] is the number of options found for the question. At least 5 TRONCL
                // columns are always scanned, so shorter option lists still check columns A to E.
                int so = int.Parse(str[3]);
                // The scan covers at least 5 slots, however few options were found.
                if (so < 5) so = 5;
                for (int j1 = 1; j1 <= so; j1++)
                {
                    if (isStop) break;
                    if (!tblTronDe.Columns.Contains("TRONCL" + j1))
                    {
                        tblTronDe.Columns.Add("TRONCL" + j1);
                    }
                    // This is a substring test: the original key letters, such as "B" or "AC", are
                    // searched, in either case, for the original letter placed in slot j1, and the
                    // slot letter is recorded. An empty cell matches any key, because every string
                    // contains "".
                    if (str[0].ToUpper().Contains(row1["TRONCL" + j1].ToString().ToUpper()))
                    {
                        // The recorded letter is the slot's printed letter, j1 + 64. Example: key
                        // "B" with TRONCL1..4 of C, A, D, B matches slot 4, so the variant key is
                        // D.
                        khoas.Add(((char)(j1 + 64)).ToString());
                    }
                }
                // Only the first matching slot is kept, so a question with several correct options
                // yields a single letter here.
                variantKeys[index - sAnswerFix] = khoas.Count > 0 ? khoas[0].ToString() : "";
                if (iMaDeCon > 0)
                {
                    tblDapAnXls.Rows[index - sAnswerFix]["Đề " + stMaDeCon] = variantKeys[index - sAnswerFix];
                }
            }

            // The vertical sheet gets one row per printed question with the code, printed number,
            // key and score.
            DataRow d2 = tblDapAnAll.NewRow();
            d2["Mã đề"] = stMaDeCon;
            d2["Câu hỏi"] = index;
            d2["Đáp án"] = variantKeys[index - sAnswerFix];
            // An empty part score defaults to 1 point per question in the vertical key sheet.
            if (string.IsNullOrEmpty(str[2]))
            {
                d2["Điểm"] = 1;
            }
            else
            {
                // The raw part score text is copied as is, not the formatted label.
                d2["Điểm"] = str[2];
            }
            tblDapAnAll.Rows.Add(d2);
        }
        d.UpdateFields();
        // The file is saved only at the end, so an exception before this point leaves only the
        // template copy, which the caller deletes.
        d.Save(stFile);
        // The document reference is cleared once the file is saved.
        d = null;
    }

    /// <summary>
    /// Finds the answer options in the source nodes. Without a question type the
    /// default bullet style is tried first, then the other common styles.
    /// </summary>
    private int FindAnswerFromSource(List<Node> sourceNodes, int defaultBullet, string defaultAnswerEnd, string qtype, List<AnswerContent> answers)
    {
        // A question type given forces the default bullet style. Otherwise each style is tried
        // until one finds options.
        if (!string.IsNullOrWhiteSpace(qtype))
            return TestHelper.FindAnswer(sourceNodes, defaultBullet, defaultAnswerEnd, answers);
        // Each style is tried in turn until one finds at least one option.
        foreach ((int bullet, string answerEnd) in SourceAnswerBulletStyles(defaultBullet, defaultAnswerEnd))
        {
            // The list is cleared before each try, so only the winning style's options remain. If
            // all fail it is left empty and -1 is returned.
            answers.Clear();
            int boundary = TestHelper.FindAnswer(sourceNodes, bullet, answerEnd, answers);
            if (boundary >= 0 && answers.Count > 0)
                return boundary;
        }
        answers.Clear();
        return -1;
    }

    /// <summary>
    /// The default style comes first, then the other combinations of A/a with "." or ")", each at
    /// most once.
    /// </summary>
    private static IEnumerable<(int Bullet, string AnswerEnd)> SourceAnswerBulletStyles(int defaultBullet, string defaultAnswerEnd)
    {
        yield return (defaultBullet, defaultAnswerEnd);
        // Example: default (97, ")") yields (97, ")"), then (65, "."), (97, ".") and (65, ")").
        foreach ((int bullet, string answerEnd) in new[] { (65, "."), (97, ")"), (97, "."), (65, ")") })
        {
            if (bullet != defaultBullet || answerEnd != defaultAnswerEnd)
                yield return (bullet, answerEnd);
        }
    }

    // Number of option cells per row, computed from the length of the option
    // contents (text and shape widths).
    private int CalculateAnswerColumnCount(List<AnswerContent> lsAnswerPos, double answerTableWeight, double indentA, string qtype)
    {
        int answerCount = 1;
        // True/false items keep the starting value of 1, one option per row.
        if (qtype != "DS")
        {
            float max = 0f;
            float aver = 0f;
            for (int i = 0; i < lsAnswerPos.Count; i++)
            {
                if (isStop) break;
                float textCount = 0f;
                foreach (Node n in lsAnswerPos[i].contents)
                {
                    List<System.Drawing.RectangleF> shapes = new List<System.Drawing.RectangleF>();
                    // Shapes in the node are collected with their sizes so their width can count
                    // toward the option's length.
                    AppHelper.GetShapes(n, shapes);
                    foreach (System.Drawing.RectangleF r in shapes)
                    {
                        // Each 6 points of shape width counts as one character.
                        textCount += (int)(r.Width / 6d);
                    }
                    if (n is Paragraph)
                    {
                        foreach (Run r in (n as Paragraph).Runs)
                        {
                            // A paragraph counts the text of its runs. Any other node counts its
                            // trimmed range text.
                            textCount += r.GetText().Length;
                        }
                    }
                    else
                        textCount += n.Range.Text.Trim().Length;
                }
                max = Math.Max(textCount, max);
                aver += textCount;
            }
            // The average is taken over the options. With none, it stays 0 and is then raised to
            // the minimum.
            if (lsAnswerPos.Count > 0) aver /= lsAnswerPos.Count;
            if (aver < 10)
            {
                // Averages below 10 are raised to 10, which caps the count at 8 with weight 1 and
                // no indent.
                aver = 10;
            }
            if (aver > 0)
            {
                // About 80 characters fit on a line. Each column needs the average option length,
                // with a minimum of 10. Three columns are reduced to 2 for an even layout.
                // Example: an average of 18 gives ceil(80/18) = 5.
                answerCount = (int)Math.Ceiling((80 * answerTableWeight - indentA) / aver);
                if (answerCount == 3)
                {
                    answerCount = 2;
                }
            }
            // Options longer than 44 characters get one per line. Options of 22 characters or more
            // get at most 2 per line.
            if (max > 44 * answerTableWeight - indentA)
            {
                answerCount = 1;
            }
            else if (max >= 22f * answerTableWeight - indentA / 2 && answerCount > 2)
            {
                answerCount = 2;
            }
            // There are never more columns than options.
            if (answerCount > lsAnswerPos.Count)
            {
                answerCount = lsAnswerPos.Count;
            }
        }
        // With no options this returns 0, because the count is capped at the number of options.
        return answerCount;
    }

    /// <summary>
    /// Drops every control character, such as the 0x07 cell-end mark and line breaks, keeping the
    /// rest in order. Null gives an empty string.
    /// </summary>
    private static string RemoveControlChar(string ma)
    {
        if (ma == null) return "";
        char[] charArr = ma.ToCharArray();
        StringBuilder strNew = new StringBuilder();
        for (int i = 0; i < charArr.Length; i++)
        {
            if (!char.IsControl(charArr[i]))
                strNew.Append(charArr[i]);
        }
        return strNew.ToString();
    }
}
