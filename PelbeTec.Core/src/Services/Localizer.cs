using System.ComponentModel;

namespace PelbeTec.Core.Services;

/// <summary>
/// The app's view of <see cref="LanguageData"/>: an indexer for bindings ("[key]") and T for
/// code. A language switch raises the indexer's change so every bound text reads again.
/// </summary>
public sealed class Localizer : INotifyPropertyChanged
{
    public static Localizer Instance { get; } = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    private Localizer()
    {
        LanguageData.LanguageChanged += () =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
    }

    /// <summary>
    /// Null for a key the table lacks, so a binding shows its TargetNullValue (the markup's
    /// Default).
    /// </summary>
    public string? this[string key] => LanguageData.Instance.Get(key, null);

    /// <summary>The text of a key, or the fallback (the key itself when none is given).</summary>
    public string T(string key, string? fallback = null) =>
        LanguageData.Instance.Get(key, fallback ?? key);
}
