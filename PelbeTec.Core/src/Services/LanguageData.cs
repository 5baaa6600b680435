using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace PelbeTec.Core.Services;

/// <summary>
/// The texts of one language, read from the JSON table shipped in this assembly
/// (Services/Lang/&lt;code&gt;.json). The engine and the app's Localizer both read <see cref="Instance"/>.
/// </summary>
public sealed class LanguageData
{
    public const string DefaultLanguage = "vi";

    private static LanguageData? _instance;
    private readonly Dictionary<string, string> _texts;

    /// <summary>Raised after <see cref="Instance"/> is replaced (a language switch).</summary>
    public static event Action? LanguageChanged;

    /// <summary>
    /// The current language. The engine reads it without a null check, so the first read loads
    /// the default language; setting it switches the language for the engine and the app.
    /// </summary>
    public static LanguageData Instance
    {
        get => _instance ??= Load(DefaultLanguage);
        set
        {
            _instance = value;
            LanguageChanged?.Invoke();
        }
    }

    public string LanguageCode { get; }

    private LanguageData(string languageCode, Dictionary<string, string> texts)
    {
        LanguageCode = languageCode;
        _texts = texts;
    }

    /// <summary>
    /// Reads the table of a language. A language with no table gets an empty one, so every
    /// lookup gives its fallback.
    /// </summary>
    public static LanguageData Load(string languageCode)
    {
        using var stream = typeof(LanguageData).Assembly.GetManifestResourceStream($"PelbeTec.Core.Lang.{languageCode}.json");
        var texts = stream is null ? null : JsonSerializer.Deserialize<Dictionary<string, string>>(stream);
        return new LanguageData(languageCode, texts ?? []);
    }

    /// <summary>The text of a key, or <paramref name="fallback"/> when the table lacks the key.</summary>
    [return: NotNullIfNotNull(nameof(fallback))]
    public string? Get(string key, string? fallback) =>
        _texts.TryGetValue(key, out var text) ? text : fallback;
}
