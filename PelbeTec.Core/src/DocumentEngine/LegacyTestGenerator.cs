/*
 * Turns a bank and one of its structures into test and answer-key documents by running LegacyDoIt
 * over a DataSet built from the bank. Generate checks the inputs, fills LegacyDoIt's fields from
 * the structure and runs DoIt synchronously. It then turns a thrown exception, a stored
 * FailureException, the stop flag or the result file lists into one Result. The caller's token
 * does not throw; it only sets LegacyDoIt.isStop. Messages from OnMessage become warnings, and
 * ClassifyError marks exceptions that look like a locked file and pulls out the quoted path.
 */
using System.Data;
using System.Text.RegularExpressions;
using PelbeTec.Core.DocumentEngine.Legacy;
using PelbeTec.Core.Models;

namespace PelbeTec.Core.DocumentEngine;

// Generates the actual test + answer-key documents from a (bank, structure)
// pair, by delegating to the legacy LegacyDoIt code generator. The new bank
// is converted into a DataSet shaped exactly like the legacy PelbeTecDataSet
// (see TestBankDataSetAdapter); LegacyDoIt then drives the same template
// machinery the WinForms app used.
public static class LegacyTestGenerator
{
    /// <summary>
    /// FileLocked is set only through ClassifyError; every other failure keeps None.
    /// </summary>
    public enum GenerateErrorKind { None, FileLocked }

    // 0x80070005 = E_ACCESSDENIED (file held open by another process).
    private const int ErrorAccessDenied = unchecked((int)0x80070005);
    // 0x80070020 = ERROR_SHARING_VIOLATION, 0x80070021 = ERROR_LOCK_VIOLATION.
    private const int ErrorSharingViolation = unchecked((int)0x80070020);
    private const int ErrorLockViolation = unchecked((int)0x80070021);

    public class Result
    {
        public bool Success { get; init; }
        public string? Error { get; init; }
        public GenerateErrorKind ErrorKind { get; init; }
        public string? LockedFile { get; init; }
        public int TotalQuestions => Files.Sum(f => f.QuestionsPicked);
        public List<GeneratedFile> Files { get; init; } = [];
        public List<string> Warnings { get; init; } = [];
        public List<string> Trace { get; init; } = [];
    }

    public class GeneratedFile
    {
        /// <summary>
        /// Code is the digits just before ".docx" at the end of the test path, or the file's
        /// 1-based position when the name has none.
        /// </summary>
        public string Code { get; init; } = "";
        public string TestPath { get; init; } = "";
        /// <summary>
        /// Null when ResultAnswerFiles has no entry at the same index as the test file.
        /// </summary>
        public string? AnswerKeyPath { get; init; }
        public int QuestionsPicked { get; init; }
    }

    // Synchronous entry — call from a background task in the GUI.
    public static Result Generate(
        TestBank bank,
        TestStructure structure,
        string bankFolder,
        string outputFolder,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        // The bank's Details must hold at least one row with this structure's Ma; otherwise
        // nothing on disk is touched.
        if (bank.Details.Where(d => d.Ma == structure.Ma).ToList().Count == 0)
        {
            return new Result { Success = false, Error = "Cấu trúc không có phần nào." };
        }

        // The output folder is created before the templates are checked, so it exists even when a
        // template is missing.
        Directory.CreateDirectory(outputFolder);

        // Templates are keyed by structure code (TEST_TEMPLATE_<Ma>.docx).
        string txtMauDeThi = Path.Combine(bankFolder, $"TEST_TEMPLATE_{structure.Ma}.docx");
        // For a structure Ma of "K10", both TEST_TEMPLATE_K10.docx and KEY_TEMPLATE_K10.docx must
        // exist in bankFolder.
        string txtMauDapAn = Path.Combine(bankFolder, $"KEY_TEMPLATE_{structure.Ma}.docx");

        if (!File.Exists(txtMauDeThi))
        {
            return new Result { Success = false, Error = $"Thiếu mẫu đề thi: {txtMauDeThi}" };
        }
        if (!File.Exists(txtMauDapAn))
        {
            return new Result { Success = false, Error = $"Thiếu mẫu đáp án: {txtMauDapAn}" };
        }

        // Build DataSet shaped like legacy PelbeTecDataSet, then locate the
        // legacy-shaped DataRow that DoIt expects.
        DataSet ds = TestBankDataSetAdapter.ToDataSet(bank);
        // Null when the DataSet built from the bank has no structure row with this Ma.
        DataRow? currentRow = TestBankDataSetAdapter.FindStructureRow(ds, structure.Ma);
        if (currentRow is null)
        {
            return new Result { Success = false, Error = $"Không tìm thấy cấu trúc Mã={structure.Ma} trong DataSet." };
        }

        // Counts are floored at 1, so SoDe 0 becomes "1". The two indexes are clamped, so a
        // KieuDapAn of 7 becomes 3. An empty MaDe becomes "2", and null strings become "".
        var legacy = new LegacyDoIt
        {
            ds = ds,
            currentCauTrucRow = currentRow,
            path = bankFolder,
            selectedPath = outputFolder,
            isStop = false,
            txtMauDeThiText = txtMauDeThi,
            txtMauDapAnText = txtMauDapAn,
            txtDeGocText = Math.Max(1, structure.SoDe).ToString(),
            txtSoDeText = Math.Max(1, structure.SoDeHoanVi).ToString(),
            txtStartMaDeText = Math.Max(1, structure.StartMaDe).ToString(),
            txtMaDeText = string.IsNullOrEmpty(structure.MaDe) ? "2" : structure.MaDe,
            txtKCCauText = structure.ThoiLuong ?? "",
            txtKCPAText = structure.KhoangCachPA ?? "",
            txtAnswerLeftIndentText = structure.AnswerIndent ?? "",
            txtTuCauText = Math.Max(1, structure.TuCau).ToString(),
            txtTieuDeCauText = structure.TieuDeCau ?? "",
            txtTieuDeCauSauText = structure.TieuDeCauSau ?? "",
            txtKieuDapAnSelectedIndex = Math.Clamp(structure.KieuDapAn, 0, 3),
            cbLineHeightSelectedIndex = Math.Clamp(structure.LineHeight, 0, 4),
            cbkRestartIndexChecked = structure.RestartIndex,
            cbkAnswerInTableChecked = structure.AnswerInTable,
            cbMergeToOneDocChecked = structure.MergeToOneDoc,
            CodePrefixMode = structure.CodePrefixMode,
            CodePrefixDigit = structure.CodePrefixDigit,
            CodeSuffix = structure.CodeSuffix ?? "",
        };

        // Tổ hợp mã lives on TestStructure as a plain list now; we push it
        // into the legacy run as the manual-codes list.
        if (structure.Codes is { Count: > 0 })
        {
            // Blank codes are dropped; when Codes is null or empty, listMaDe is left as LegacyDoIt
            // sets it.
            legacy.listMaDe = [.. structure.Codes.Where(c => !string.IsNullOrWhiteSpace(c))];
        }

        // Only status text reaches the caller; without a progress object it is discarded, and
        // numeric progress is ignored.
        legacy.OnStatusText = msg => progress?.Report(msg);
        legacy.OnProgressValue = _ => { };
        legacy.OnProgressMax = _ => { };

        var warnings = new List<string>();
        // The closure collects every message raised during DoIt, so each failure and success
        // Result below carries them.
        legacy.OnMessage = msg => warnings.Add(msg);

        // If the token is already cancelled, Register runs the callback at once. Disposing the
        // registration at method exit unhooks it.
        using var reg = ct.Register(() => legacy.isStop = true);

        try
        {
            legacy.DoIt(outputFolder);
        }
        catch (Exception ex)
        {
            // Thrown exceptions and the stored FailureException go through the same
            // classification, so a locked file is reported as FileLocked either way.
            var (kind, locked) = ClassifyError(ex);
            return new Result
            {
                Success = false,
                Error = $"Lỗi sinh đề: {ex.Message}",
                ErrorKind = kind,
                LockedFile = locked,
                Warnings = warnings,
            };
        }

        // The legacy DoIt stores internal failures on FailureException
        // instead of rethrowing; surface the original exception message.
        if (legacy.FailureException is { } failure)
        {
            var (kind, locked) = ClassifyError(failure);
            return new Result
            {
                Success = false,
                Error = $"Lỗi sinh đề: {failure.Message}",
                ErrorKind = kind,
                LockedFile = locked,
                Warnings = warnings,
            };
        }

        // A stopped run fails only if it produced no test file; a stopped run with some files
        // falls through and can return success with the partial set.
        if (legacy.isStop && legacy.ResultTestFiles.Count == 0)
        {
            string reason = ct.IsCancellationRequested
                ? "Đã huỷ — chưa sinh được đề nào."
                : warnings.FirstOrDefault()
                  ?? "Quá trình sinh đề đã dừng trước khi tạo được đề nào.";
            return new Result
            {
                Success = false,
                Error = reason,
                Warnings = warnings,
            };
        }

        // Walk the produced tests by index and pair each with its answer key
        // (null when there is no matching answer file).
        var files = BuildGeneratedFileList(legacy);

        // Reached when DoIt ends without stopping but lists no test paths.
        if (files.Count == 0)
        {
            return new Result
            {
                Success = false,
                Error = warnings.FirstOrDefault() ?? "Quá trình kết thúc nhưng không tạo được tệp đề nào.",
                Warnings = warnings,
            };
        }

        // Verify that the paths the caller will hand back to the user actually
        // exist before we claim success; skipped in merged-doc mode.
        var missing = structure.MergeToOneDoc
            ? null
            : files.FirstOrDefault(file => !File.Exists(file.TestPath));
        // In merged-document mode missing stays null and the check is skipped; otherwise the first
        // absent TestPath fails the whole result.
        if (missing is not null)
        {
            return new Result
            {
                Success = false,
                Error = $"Không tìm thấy tệp đề sau khi sinh: {missing.TestPath}",
                Warnings = warnings,
            };
        }

        return new Result
        {
            Success = true,
            Files = files,
            Warnings = warnings,
        };
    }

    /// <summary>
    /// The token reaches Task.Run, so an already-cancelled token cancels the task before Generate
    /// starts; after that it acts only through isStop.
    /// </summary>
    public static Task<Result> GenerateAsync(
        TestBank bank,
        TestStructure structure,
        string bankFolder,
        string outputFolder,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
        => Task.Run(() => Generate(bank, structure, bankFolder, outputFolder, progress, ct), ct);

    /// <summary>
    /// Walks the exception and its InnerException chain, and the first match wins. On Windows, an
    /// UnauthorizedAccessException or an IOException with one of the three HResults matches; on any
    /// OS, matching message text does.
    /// </summary>
    private static (GenerateErrorKind Kind, string? Path) ClassifyError(Exception ex)
    {
        for (Exception? e = ex; e is not null; e = e.InnerException!)
        {
            if (OperatingSystem.IsWindows() && e is UnauthorizedAccessException ||
                OperatingSystem.IsWindows() && e is IOException &&
                    (e.HResult == ErrorAccessDenied || e.HResult is ErrorSharingViolation or ErrorLockViolation))
            {
                return (GenerateErrorKind.FileLocked, ExtractFilePath(e.Message));
            }

            if (LooksLikeFileInUse(e.Message))
            {
                return (GenerateErrorKind.FileLocked, ExtractFilePath(e.Message));
            }
        }
        return (GenerateErrorKind.None, null);
    }

    /// <summary>
    /// Case-insensitive substring test covering English and Vietnamese in-use wording; null or
    /// empty text never matches.
    /// </summary>
    private static bool LooksLikeFileInUse(string? message)
    {
        if (string.IsNullOrEmpty(message))
        {
            return false;
        }

        string lower = message.ToLowerInvariant();
        return lower.Contains("used by another process")
            || lower.Contains("being used by")
            || lower.Contains("đang được sử dụng")
            || lower.Contains("tiến trình khác");
    }

    // Takes the first single-quoted path in the message, e.g. 'C:\path\to\file.docx'.
    private static string? ExtractFilePath(string? message)
    {
        if (string.IsNullOrEmpty(message))
        {
            return null;
        }

        // Captures whatever sits between the first pair of single quotes, so an apostrophe earlier
        // in the message shifts the result; returns null when there is no quoted span.
        Match m = Regex.Match(message, @"'([^']+)'");
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>
    /// Pairs tests and keys by index. A test "out\De_102.DOCX" gets Code "102" because the match
    /// ignores case, while a third file named "De.docx" gets "3".
    /// </summary>
    private static List<GeneratedFile> BuildGeneratedFileList(LegacyDoIt legacy)
    {
        var result = new List<GeneratedFile>();
        var codeRegex = new Regex(@"_(\d+)\.docx$", RegexOptions.IgnoreCase);
        for (int i = 0; i < legacy.ResultTestFiles.Count; i++)
        {
            string test = legacy.ResultTestFiles[i];
            string? answer = i < legacy.ResultAnswerFiles.Count ? legacy.ResultAnswerFiles[i] : null;
            Match m = codeRegex.Match(test);
            string code = m.Success ? m.Groups[1].Value : (i + 1).ToString();
            result.Add(new GeneratedFile
            {
                Code = code,
                TestPath = test,
                AnswerKeyPath = answer,
                QuestionsPicked = 0,
            });
        }
        return result;
    }
}
