/*
 * Exercises core services against real files in a per-instance temporary folder. It covers
 * BankStore reading a migrated NHCH.json and writing it back, the LanguageData table and Localizer
 * lookups, and ExcelHelper.SaveExcel producing an xlsx that is read back with the Open XML SDK.
 * Each test builds its input, calls the service, and checks both the in-memory result and what
 * landed on disk. The bank test also reloads what it saved to prove the round trip. xUnit creates
 * a new instance for each test, so every test gets its own folder, which Dispose deletes
 * recursively.
 */
using System.ComponentModel;
using System.Data;
using System.Text.Json.Nodes;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using PelbeTec.Core.DocumentEngine.Legacy;
using PelbeTec.Core.Persistence;
using PelbeTec.Core.Services;
using Xunit;

namespace PelbeTec.Core.Tests;

public sealed class CoreServicesTests : IDisposable
{
    /// <summary>
    /// The folder name carries a fresh GUID in "N" form (32 hex digits, no dashes), so instances
    /// and repeated runs do not collide on a directory.
    /// </summary>
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "core-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// The recursive delete removes everything the test wrote, including NHCH.json and the xlsx.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    // NHCH.json as the migrator writes it (its DTOs, in their order); "extra" is a field the model
    // does not know, and the structure lacks the fields the migrator never writes.
    internal const string MigratedBank = """
    {
      "parts": [
        { "ma": "P1", "ten": "Phần 1", "tenTep": "P1.docx", "loaiCH": 1, "soCau": 10, "nhom": "G1", "skillCounts": { "NB": 6, "TH": 4 } },
        { "ma": "P2", "ten": "Tự luận", "tenTep": "P2.docx", "loaiCH": 0, "soCau": 2, "nhom": "", "skillCounts": {} }
      ],
      "structures": [
        { "ma": "S1", "ten": "Đề 15'", "thoiGian": 15, "tron": true, "tieuDeCau": "Câu", "cuoiDe": "HẾT", "tieuDe": "KIỂM TRA",
          "maDe": "3", "thoiLuong": "6", "khoangCachPA": "3", "soDe": 2, "startMaDe": 101, "kieuDapAn": 1, "codes": [ "101", "102" ], "extra": 1 }
      ],
      "details": [
        { "ma": "S1", "ten": "I", "phan": "P1^nb^4", "diem": "0,25", "tron": true, "nhomTron": "1", "soLuong": 4, "soPhanCon": 1,
          "noiDung": "{\\rtf1\\ansi\\deff0{\\fonttbl{\\f0 Times New Roman;}}\\pard\\b Ph\\u7847?n I\\b0\\par}" }
      ],
      "settings": { "MonThi": "Toán", "KyThi": "HK1" },
      "skills": [ { "ma": "NB", "ten": "Nhận biết", "ghiChu": "" }, { "ma": "TH", "ten": "Thông hiểu", "ghiChu": "x" } ],
      "groups": [ { "ma": "G1", "ten": "Đại số", "tt": 1, "cha": "" } ]
    }
    """;

    [Fact]
    public void Bank_LoadsMigratedFileAndSavesItBackInTheSameShape()
    {
        File.WriteAllText(Path.Combine(_dir, "NHCH.json"), MigratedBank);

        // Load is given the folder, not a file path, and finds NHCH.json inside it.
        var bank = BankStore.Load(_dir);

        // The counts per section follow MigratedBank: two parts, one structure, one detail, two
        // settings keys, two skills and one group. The unknown "extra" field must neither add
        // anything nor stop the load.
        Assert.Equal([2, 1, 1, 2, 2, 1], new[] { bank.Parts.Count, bank.Structures.Count, bank.Details.Count, bank.Settings.Count, bank.Skills.Count, bank.Groups.Count });
        Assert.Equal(new Dictionary<string, int> { ["NB"] = 6, ["TH"] = 4 }, bank.Parts[0].SkillCounts);
        var s = bank.Structures[0];
        // SoDeHoanVi is absent from the JSON yet expected to be 1, so the model supplies that
        // default. KhoangCachPA keeps the string "3", and kieuDapAn 1 lands in KieuDapAn.
        Assert.Equal((true, 2, 101, 1, 1, "3"), (s.Tron, s.SoDe, s.StartMaDe, s.KieuDapAn, s.SoDeHoanVi, s.KhoangCachPA));
        Assert.Equal(["101", "102"], s.Codes!);
        Assert.Equal("Phần I", bank.Details[0].NoiDung);   // stored RTF becomes plain text
        Assert.Equal("Toán", bank.Settings["MonThi"]);
        Assert.Equal(("Đại số", 1), (bank.Groups[0].Ten, bank.Groups[0].TT));

        // These are edits made in memory before saving, so the reload below can show they were
        // written. One adds a skill count to the part whose SkillCounts was empty; the other sets
        // a flag the migrated JSON never had.
        bank.Parts[1].SkillCounts["TH"] = 2;
        s.AnswerInTable = true;
        BankStore.Save(bank, _dir);

        // Reads the raw JSON to check that the saved shape keeps the migrator's names and types:
        // loaiCH and tt as numbers, khoangCachPA as a string, and settings as an object keyed by
        // name.
        var json = JsonNode.Parse(File.ReadAllText(Path.Combine(_dir, "NHCH.json")))!;
        Assert.Equal(1, (int)json["parts"]![0]!["loaiCH"]!);
        Assert.Equal("3", (string)json["structures"]![0]!["khoangCachPA"]!);
        Assert.Equal(1, (int)json["groups"]![0]!["tt"]!);
        Assert.Equal("HK1", (string)json["settings"]!["KyThi"]!);
        // NoiDung was loaded as plain text but is written back as RTF on save.
        Assert.StartsWith("{\\rtf", (string)json["details"]![0]!["noiDung"]!);

        // A second load completes the round trip: the edits survive, and the stored RTF again
        // reads as "Phần I".
        var again = BankStore.Load(_dir);
        Assert.Equal(2, again.Parts[1].SkillCounts["TH"]);
        Assert.True(again.Structures[0].AnswerInTable);
        Assert.Equal("Phần I", again.Details[0].NoiDung);
        Assert.Equal(["101", "102"], again.Structures[0].Codes!);
    }

    [Theory]
    [InlineData("tests", "x", "DeThi")]
    [InlineData("no_such_key", "fallback", "fallback")]
    public void Language_GetsTheTableTextOrTheFallback(string key, string fallback, string expected)
    {
        // Relies on LanguageData.Instance already being loaded for "vi" before any test runs; the
        // null-forgiving operator assumes it is set.
        Assert.Equal("vi", LanguageData.Instance!.LanguageCode);
        Assert.Equal(expected, LanguageData.Instance.Get(key, fallback));
        // For a missing key the two lookups differ: LanguageData.Get returns the caller's
        // fallback, while Localizer.T returns the key itself. For "tests", both return the table
        // text "DeThi".
        Assert.Equal(expected == fallback ? key : expected, Localizer.Instance.T(key));
    }

    [Fact]
    public void Language_SwitchRefreshesLocalizerBindings()
    {
        // Collects every PropertyChanged name raised while the language is reloaded.
        var changed = new List<string?>();
        PropertyChangedEventHandler handler = (_, e) => changed.Add(e.PropertyName);
        Localizer.Instance.PropertyChanged += handler;
        // Reloading "vi" keeps the language the other tests expect. Removing the handler in
        // finally keeps the shared Localizer free of this test's handler even if Load throws.
        try { LanguageData.Instance = LanguageData.Load("vi"); }
        finally { Localizer.Instance.PropertyChanged -= handler; }

        // One "Item[]" notification, the conventional name for an indexer change, tells every
        // indexed binding to re-read; no per-key names are raised.
        Assert.Equal(["Item[]"], changed);
        Assert.Null(Localizer.Instance["no_such_key"]);   // lets the binding show its Default
    }

    [Fact]
    public void SaveExcel_WritesCaptionsThenRowsWithNumbersAsNumbers()
    {
        // TableName becomes the sheet name, and each column's Caption, not its ColumnName, becomes
        // its header cell.
        var table = new DataTable { TableName = "TronDe" };
        table.Columns.Add("MADE").Caption = "Mã đề";
        table.Columns.Add("CAUHOI", typeof(int)).Caption = "Câu hỏi";
        table.Columns.Add("DAPAN").Caption = "Đáp án";
        table.Rows.Add("101", 1, "A");
        // Row two holds two edge cases: "012" is a string value with a leading zero, and DAPAN is
        // DBNull.
        table.Rows.Add("012", 2, DBNull.Value);
        string path = Path.Combine(_dir, "TronDe_1.xlsx");
        File.WriteAllText(path, "old");   // a file from an earlier run is replaced

        ExcelHelper.SaveExcel(path, table);

        using var doc = SpreadsheetDocument.Open(path, false);
        var wb = doc.WorkbookPart!;
        Assert.Equal("TronDe", wb.Workbook.Descendants<Sheet>().Single().Name!.Value);
        // Each row becomes a list of (reference, "n" or "s", text) triples. DataType is
        // dereferenced, so every written cell must carry an explicit type.
        var rows = wb.WorksheetParts.Single().Worksheet.Descendants<Row>()
            .Select(r => r.Elements<Cell>().Select(c => (c.CellReference!.Value, c.DataType!.Value == CellValues.Number ? "n" : "s", c.InnerText)).ToList())
            .ToList();
        Assert.Equal(3, rows.Count);
        Assert.Equal([("A1", "s", "Mã đề"), ("B1", "s", "Câu hỏi"), ("C1", "s", "Đáp án")], rows[0]);
        // "101" in the string column MADE is written as a number, and CAUHOI's int 1 is also a
        // number; "A" stays text.
        Assert.Equal([("A2", "n", "101"), ("B2", "n", "1"), ("C2", "s", "A")], rows[1]);
        // "012" stays text, keeping its leading zero, and the DBNull in DAPAN produces no C3 cell
        // at all, so the row has two cells.
        Assert.Equal([("A3", "s", "012"), ("B3", "n", "2")], rows[2]);
    }
}
