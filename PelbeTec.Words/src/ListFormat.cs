/*
 * Reads and sets a paragraph's list membership by following its numbering reference into the
 * package's numbering definitions. Resolve walks the paragraph's numbering id to a numbering
 * instance, then to its abstract definition, then picks a level and turns it into a fresh List and
 * ListLevel. Each property re-runs that lookup, so results always reflect the XML as it stands at
 * that moment. The List setter only writes the numbering id and leaves any level reference already
 * on the paragraph untouched.
 */
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace PelbeTec.Words;

public sealed class ListFormat
{
    private readonly DocumentFormat.OpenXml.Wordprocessing.Paragraph _p;
    private readonly Document _doc;
    internal ListFormat(DocumentFormat.OpenXml.Wordprocessing.Paragraph p, Document doc) { _p = p; _doc = doc; }

    /// <summary>
    /// True only when the full chain from numbering id to a usable level resolves; a dangling id
    /// counts as not a list item.
    /// </summary>
    public bool IsListItem => (Resolve().list != null);

    public ListLevel ListLevel => Resolve().level;

    public List List
    {
        get => Resolve().list;
        set
        {
            if (value == null) { RemoveNumbers(); return; }
            // Paragraph and numbering properties are created on demand so a plain paragraph can be
            // turned into a list item.
            var pPr = _p.ParagraphProperties ??= _p.PrependChild(new ParagraphProperties());
            var np = pPr.NumberingProperties ??= pPr.AppendChild(new NumberingProperties());
            if (np.NumberingId == null) np.AppendChild(new NumberingId());
            np.NumberingId!.Val = value.ListId;
        }
    }

    public void RemoveNumbers() =>
        _p.ParagraphProperties?.RemoveAllChildren<NumberingProperties>();

    public void ApplyNumberDefault() { }
    public void ApplyBulletDefault() { }

    /// <summary>
    /// Any broken link in the chain yields (null, null) rather than throwing, and an id of 0 is
    /// treated as "no list".
    /// </summary>
    private (List? list, ListLevel? level) Resolve()
    {
        var np = _p.ParagraphProperties?.NumberingProperties;
        int? numId = np?.NumberingId?.Val?.Value;
        if (numId == null || numId == 0) return (null, null);

        var numbering = _doc?.Package?.MainDocumentPart?.NumberingDefinitionsPart?.Numbering;
        if (numbering == null) return (null, null);

        var num = numbering.Elements<NumberingInstance>().FirstOrDefault(n => n.NumberID?.Value == numId);
        int? abstractId = num?.AbstractNumId?.Val?.Value;
        if (abstractId == null) return (null, null);

        var abs = numbering.Elements<AbstractNum>().FirstOrDefault(a => a.AbstractNumberId?.Value == abstractId);
        if (abs == null) return (null, null);

        // With no level reference on the paragraph, level 0 is used.
        int ilvl = np!.NumberingLevelReference?.Val?.Value ?? 0;
        // Level overrides inside the numbering instance win over the abstract definition; if
        // neither has the requested level, the abstract's first level is used.
        var lvl = num!.Descendants<Level>().FirstOrDefault(l => l.LevelIndex?.Value == ilvl)
               ?? abs.Elements<Level>().FirstOrDefault(l => l.LevelIndex?.Value == ilvl)
               ?? abs.Elements<Level>().FirstOrDefault();
        if (lvl == null) return (null, null);

        var level = new ListLevel
        {
            NumberStyle = MapStyle(lvl.NumberingFormat?.Val?.Value),
            NumberFormat = (lvl.LevelText?.Val?.Value ?? "").Replace("%" + (ilvl + 1), "\0"),
            StartAt = lvl.StartNumberingValue?.Val?.Value ?? 1,
            TrailingCharacter = MapSuffix(lvl.LevelSuffix?.Val),
        };
        return (new List { ListId = numId!.Value }, level);
    }

    /// <summary>
    /// Formats not listed here fall back to Arabic, while a missing format maps to None.
    /// </summary>
    private static NumberStyle MapStyle(NumberFormatValues? f) => f switch
    {
        null => NumberStyle.None,
        _ when f == NumberFormatValues.Decimal => NumberStyle.Arabic,
        _ when f == NumberFormatValues.UpperLetter => NumberStyle.UpperLetter,
        _ when f == NumberFormatValues.LowerLetter => NumberStyle.LowerLetter,
        _ when f == NumberFormatValues.UpperRoman => NumberStyle.UppercaseRoman,
        _ when f == NumberFormatValues.LowerRoman => NumberStyle.LowercaseRoman,
        _ when f == NumberFormatValues.Bullet => NumberStyle.Bullet,
        _ when f == NumberFormatValues.None => NumberStyle.None,
        _ => NumberStyle.Arabic,
    };

    /// <summary>
    /// A missing suffix gives a tab.
    /// </summary>
    private static char MapSuffix(EnumValue<LevelSuffixValues>? s)
    {
        if (s?.Value == LevelSuffixValues.Space) return ' ';
        if (s?.Value == LevelSuffixValues.Nothing) return '\0';
        return '\t';
    }
}
