using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using PelbeTec.Core.DocumentEngine;
using PelbeTec.Core.Models;

namespace PelbeTec.Core.Persistence;

/// <summary>
/// Reads and writes a bank folder's NHCH.json in the shape the migrator writes (camelCase
/// names; settings and skill-count keys kept as written; unknown fields ignored, missing ones
/// keep the model's defaults).
/// </summary>
public static class BankStore
{
    public const string FileName = "NHCH.json";

    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        // Vietnamese text stays readable in the file instead of \u escapes.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static string FilePath(string folder) => Path.Combine(folder, FileName);

    /// <summary>
    /// Loads the bank of a folder. A section's header text (StructureDetail.NoiDung) is stored as
    /// RTF and becomes plain text here, the form the editor shows.
    /// </summary>
    public static TestBank Load(string folder)
    {
        var bank = JsonSerializer.Deserialize<TestBank>(File.ReadAllText(FilePath(folder)), Options) ?? new TestBank();
        foreach (var d in bank.Details)
            d.NoiDung = RtfText.ToPlainText(d.NoiDung);
        return bank;
    }

    /// <summary>
    /// Writes the bank to the folder's NHCH.json. Header texts are written back as RTF (bold, as
    /// the engine inserts them); the bank in memory keeps its plain text.
    /// </summary>
    public static void Save(TestBank bank, string folder)
    {
        var json = JsonSerializer.SerializeToNode(bank, Options)!;
        foreach (var d in json["details"]!.AsArray())
            d!["noiDung"] = RtfText.ToBoldRtf((string?)d["noiDung"]);
        File.WriteAllText(FilePath(folder), json.ToJsonString(Options));
    }
}
