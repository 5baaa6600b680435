using System.Globalization;
using System.IO;
using System.Text;
namespace PelbeTec.Core.DocumentEngine.Legacy;

/// <summary>
/// Compatibility extension methods and helpers for the legacy engine.
/// </summary>
public static class LegacyShims
{
    /// <summary>ASCII-folds a string: strips diacritics, map đ→d.</summary>
    public static string ConvertAsc(this string input)
    {
        if (string.IsNullOrEmpty(input)) return input ?? "";
        // FormKD splits accented letters into a base letter plus combining marks, which the loop
        // then drops, so "é" becomes "e".
        var normalized = input.Normalize(NormalizationForm.FormKD);
        var sb = new System.Text.StringBuilder(normalized.Length);
        foreach (var ch in normalized)
        {
            var cat = CharUnicodeInfo.GetUnicodeCategory(ch);
            if (cat != UnicodeCategory.NonSpacingMark)
                sb.Append(ch);
        }
        // đ and ð have no decomposition, so normalization leaves them and they are replaced
        // explicitly.
        return sb.ToString()
            .Replace("đ", "d").Replace("Đ", "D")
            .Replace("ð", "d").Replace("Ð", "D");
    }

    /// <summary>UI label translator extension (identity by default; app may override).</summary>
    public static System.Func<string, string, string>? Translator { get; set; }
    public static string Translate(this string input, string lang)
    {
        // Read once into a local so a concurrent reset to null cannot slip in between the check
        // and the call.
        var translator = Translator;
        if (translator == null) return input;
        try
        {
            // A null result or any exception falls back to the untranslated input.
            return translator.Invoke(input, lang) ?? input;
        }
        catch
        {
            return input;
        }
    }

    /// <summary>Appends a timestamped error line to the application's log file.</summary>
    public static void LogError(string error)
    {
        // Every failure is swallowed so logging never throws into the caller.
        try
        {
            var folder = PelbeTec.Core.Services.AppServices.SettingPath;
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "LogError.txt"),
                System.DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ":" + error + "\r\n");
        }
        catch
        {
        }
    }
}
