using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using PelbeTec.Core.Models;

namespace PelbeTec.App.ViewModels;

/// <summary>
/// A part's question count for one skill: value = the part, parameter = the skill's Ma. The
/// counter stores skill keys lower-cased, so the code is matched without regard to case.
/// </summary>
public sealed class SkillCountConverter : IValueConverter
{
    public static readonly SkillCountConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not TestPart part || parameter is not string ma) return null;
        foreach (var (skill, count) in part.SkillCounts)
            if (string.Equals(skill.Trim(), ma.Trim(), StringComparison.OrdinalIgnoreCase))
                return count;
        return 0;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        BindingOperations.DoNothing;
}

/// <summary>The group row's folder glyph: open while the tree item is expanded.</summary>
public sealed class FolderIconConverter : IValueConverter
{
    public static readonly FolderIconConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? "📂" : "📁";

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        BindingOperations.DoNothing;
}
