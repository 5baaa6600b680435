using System;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using PelbeTec.Core.Services;

namespace PelbeTec.App.Localization;

/// <summary>
/// Markup extension: <c>{loc:T Key=foo.bar, Default="Fallback"}</c>.
/// Trả 1 Binding tới <see cref="Localizer"/> indexer → reactive khi đổi ngôn ngữ.
/// </summary>
public class TExtension : MarkupExtension
{
    public string Key { get; set; }
    public string? Default { get; set; }

    public TExtension() { Key = ""; }
    public TExtension(string key) { Key = key; }

    /// <summary>
    /// Returns a live binding to the Localizer indexer, so the text updates when the language
    /// changes instead of being read once.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // The path "[key]" binds through the indexer with the key as its argument.
        var binding = new Binding($"[{Key}]")
        {
            Source = Localizer.Instance,
            Mode = BindingMode.OneWay,
            FallbackValue = Default ?? Key,
            TargetNullValue = Default ?? Key,
        };
        return binding;
    }
}
