using PelbeTec.Words;
using PelbeTec.Words.Tables;

namespace PelbeTec.Core.DocumentEngine;

// Reads a test (or a merged test+answer doc) produced by LegacyTestGenerator
// and tallies how many questions of each skill (cot 5 of the QR table) the
// document contains. Mirrors frmMain.CountSkillQuestions.
//
// loaiCH=0 counts every data row as a question; with loaiCH=1, rows whose
// cot 4 is "1" (answer-key rows) are left out of the count.
public static class QuestionCounter
{
    public class Result
    {
        public bool Success { get; init; }
        public int Total { get; init; }
        public Dictionary<string, int> BySkill { get; init; } = [];
        public string? Error { get; init; }
    }

    private const int CotMTN = 5;   // Mã tổng hợp (Nội dung)
    private const int CotLoai = 4;  // Loại C.H (1 = answer key)

    public static Result Count(string filePath, int loaiCH)
    {
        if (!System.IO.File.Exists(filePath))
        {
            return new Result { Success = false, Error = "File not found: " + filePath };
        }
        try
        {
            var doc = new Document(filePath);
            var table = doc.GetChild(NodeType.Table, 0, true) as PelbeTec.Words.Tables.Table;
            if (table is null)
            {
                return new Result { Success = true, Total = 0 };
            }

            var bySkill = new Dictionary<string, int>();
            int total = 0;

            int firstRowCells = table.FirstRow?.Cells.Count ?? 0;
            // Tables whose first row has five or fewer cells report zero, except with loaiCH 0 and
            // more than three cells, which goes on to the row loop; rows there still need six
            // cells to be counted.
            if (firstRowCells <= CotMTN && !(loaiCH == 0 && firstRowCells > 3))
            {
                return new Result { Success = true, Total = 0 };
            }

            // Row 0 is the header and is never counted.
            for (int r = 1; r < table.Rows.Count; r++)
            {
                PelbeTec.Words.Tables.Row row = table.Rows[r];
                if (loaiCH != 1)
                {
                    try
                    {
                        // Probing cotMaDe for trimmed rows; mirrors legacy
                        // catch (Exception) { continue; } on the same test.
                        _ = row.Cells[1].Range;
                    }
                    catch
                    {
                        continue;
                    }
                }

                if (loaiCH == 1)
                {
                    if (row.Cells.Count <= CotMTN) continue;
                    // Control characters such as the cell end mark are removed before comparing,
                    // so a cell holding "1" matches.
                    string loai = RemoveControlChars(row.Cells[CotLoai].Range.Text).ToLowerInvariant().Trim();
                    if (loai == "1") continue;
                    // Skill keys are lowercased and trimmed, so "ABC " and "abc" count as one
                    // skill; an empty cell counts under the empty key.
                    string skillLoai = RemoveControlChars(row.Cells[CotMTN].Range.Text).ToLowerInvariant().Trim();
                    Increment(bySkill, skillLoai);
                    total++;
                }
                else
                {
                    if (row.Cells.Count <= CotMTN) continue;
                    string skillLoai = RemoveControlChars(row.Cells[CotMTN].Range.Text).ToLowerInvariant().Trim();
                    Increment(bySkill, skillLoai);
                    total++;
                }
            }

            return new Result { Success = true, Total = total, BySkill = bySkill };
        }
        catch (Exception ex)
        {
            return new Result { Success = false, Error = ex.Message };
        }
    }

    private static void Increment(Dictionary<string, int> dict, string key)
    {
        if (dict.ContainsKey(key)) dict[key]++;
        else dict[key] = 1;
    }

    private static string RemoveControlChars(string input)
    {
        if (string.IsNullOrEmpty(input)) return "";
        var sb = new System.Text.StringBuilder(input.Length);
        foreach (char c in input)
        {
            if (!char.IsControl(c)) sb.Append(c);
        }
        return sb.ToString();
    }
}
