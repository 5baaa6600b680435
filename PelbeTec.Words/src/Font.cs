using System;
using System.Drawing;
using System.Linq;
using DocumentFormat.OpenXml;
using WP = DocumentFormat.OpenXml.Wordprocessing;

namespace PelbeTec.Words
{
    /// <summary>
    /// Run-level font formatting, backed by WordprocessingML run properties.
    /// Bold, italic, underline and colour reads return the effective value (explicit →
    /// style → doc defaults); writes set/clear the explicit property.
    /// </summary>
    public sealed class Font
    {
        private readonly WP.Run _r;
        internal Font(WP.Run r) { _r = r; }

        /// <summary>
        /// Created lazily, so reading a property never adds an empty rPr. Only setters that write a
        /// value go through here.
        /// </summary>
        private WP.RunProperties Rpr => _r.RunProperties ?? (_r.RunProperties = _r.PrependRunProperties());

        /// <summary>
        /// A stand-in run for a paragraph mark carries that mark as an annotation; every write
        /// copies the run's properties back to the mark.
        /// </summary>
        private void Sync()
        {
            var mark = _r.Annotation<WP.ParagraphMarkRunProperties>();
            if (mark == null) return;
            mark.RemoveAllChildren();
            foreach (var c in _r.RunProperties?.ChildElements ?? Enumerable.Empty<OpenXmlElement>()) mark.AppendChild(c.CloneNode(true));
        }

        /// <summary>Effective run property: the run-explicit element, else the one
        /// inherited through the style chain / document defaults.</summary>
        private T Effective<T>() where T : OpenXmlElement =>
            _r.RunProperties?.GetFirstChild<T>() ?? Inherited<T>();

        /// <summary>Walks run-style → paragraph-style → docDefaults for the element.</summary>
        private T Inherited<T>() where T : OpenXmlElement
        {
            var styles = _r.Ancestors<WP.Document>().FirstOrDefault()?.MainDocumentPart?.StyleDefinitionsPart?.Styles;
            if (styles == null) return null;
            T FromStyleChain(WP.Styles all, string styleId)
            {
                // Stops after 16 hops, so a basedOn cycle or a very deep chain ends with null
                // instead of looping.
                for (int guard = 0; !string.IsNullOrEmpty(styleId) && guard++ < 16; )
                {
                    var s = all.Elements<WP.Style>().FirstOrDefault(st => st.StyleId?.Value == styleId);
                    // An unknown style id ends the chain. Document defaults are tried only after
                    // both chains fail.
                    if (s == null) return null;
                    var v = s.StyleRunProperties?.GetFirstChild<T>();
                    if (v != null) return v;
                    styleId = s.BasedOn?.Val;
                }
                return null;
            }
            // The order is run style, then paragraph style (the default one when the paragraph names
            // none), then docDefaults. The first hit wins.
            T x = FromStyleChain(styles, _r.RunProperties?.RunStyle?.Val);
            if (x == null)
            {
                var para = _r.Ancestors<WP.Paragraph>().FirstOrDefault();
                x = FromStyleChain(styles, para?.ParagraphProperties?.ParagraphStyleId?.Val?.Value
                    ?? styles.Elements<WP.Style>().FirstOrDefault(st => st.Type?.Value == WP.StyleValues.Paragraph && st.Default?.Value == true)?.StyleId?.Value);
                if (x == null)
                    x = styles.DocDefaults?.RunPropertiesDefault?.RunPropertiesBaseStyle?.GetFirstChild<T>();
            }
            return x;
        }

        /// <summary>
        /// A bare toggle element with no val counts as on. Only an explicit false val turns it off.
        /// </summary>
        private static bool IsOn(WP.OnOffType v) => v != null && (v.Val == null || v.Val.Value);

        public bool Bold
        {
            get => IsOn(Effective<WP.Bold>());
            set
            {
                // Turning off while a style still supplies bold writes an explicit false. Removing
                // the element alone would let the inherited bold show through.
                if (value) Rpr.Bold = new WP.Bold();
                else if (IsOn(Inherited<WP.Bold>()))
                    Rpr.Bold = new WP.Bold { Val = OnOffValue.FromBoolean(false) }; // explicit off overrides run style
                else _r.RunProperties?.RemoveAllChildren<WP.Bold>();
                Sync();
            }
        }

        public bool Italic
        {
            get => IsOn(Effective<WP.Italic>());
            set
            {
                if (value) Rpr.Italic = new WP.Italic();
                else if (IsOn(Inherited<WP.Italic>()))
                    Rpr.Italic = new WP.Italic { Val = OnOffValue.FromBoolean(false) };
                else _r.RunProperties?.RemoveAllChildren<WP.Italic>();
                Sync();
            }
        }

        public Underline Underline
        {
            get
            {
                var u = Effective<WP.Underline>();
                // Any underline kind other than none reads as Single. Double, dotted and other
                // kinds are reported as Single too.
                if (u?.Val != null && u.Val.Value != WP.UnderlineValues.None) return Underline.Single;
                return Underline.None;
            }
            set
            {
                if (value != Underline.None)
                    Rpr.Underline = new WP.Underline { Val = WP.UnderlineValues.Single };
                else
                {
                    // Same rule as Bold: write an explicit none only when the style chain would
                    // otherwise underline.
                    var inherited = Inherited<WP.Underline>();
                    if (inherited?.Val != null && inherited.Val.Value != WP.UnderlineValues.None)
                        Rpr.Underline = new WP.Underline { Val = WP.UnderlineValues.None };
                    else _r.RunProperties?.RemoveAllChildren<WP.Underline>();
                }
                Sync();
            }
        }

        /// <summary>Point size (Word stores half-points). The editor reads/writes point sizes.</summary>
        public double Size
        {
            get
            {
                // Only the run's own value is read; sizes from styles are not followed. A missing
                // or unparsable value gives 0.
                var s = _r.RunProperties?.FontSize?.Val?.Value;
                return int.TryParse(s, out var hp) ? hp / 2.0 : 0;
            }
            set
            {
                // Zero or a negative size clears the explicit size rather than storing it.
                if (value <= 0) { _r.RunProperties?.RemoveAllChildren<WP.FontSize>(); Sync(); return; }
                // Half-points are truncated, so 10.3 pt stores "20" and reads back as 10.
                Rpr.FontSize = new WP.FontSize { Val = ((int)(value * 2)).ToString() };
                Sync();
            }
        }

        public string Name
        {
            // Only the ASCII font slot is reported. East Asian and complex-script slots are
            // ignored.
            get => _r.RunProperties?.RunFonts?.Ascii?.Value;
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    var f = _r.RunProperties?.RunFonts;
                    // Clears only the two slots the setter writes, so other font slots and the
                    // rFonts element stay.
                    if (f != null) { f.Ascii = null; f.HighAnsi = null; }
                    Sync();
                    return;
                }
                var rpr = Rpr;
                var fonts = rpr.RunFonts ?? (rpr.RunFonts = new WP.RunFonts());
                fonts.Ascii = value;
                fonts.HighAnsi = value;
                Sync();
            }
        }

        /// <summary>Foreground colour (WordprocessingML <c>w:color</c>).</summary>
        public Color Color
        {
            get => ParseHex(Effective<WP.Color>()?.Val?.Value);
            // Written as six hex digits, RRGGBB. Alpha is dropped, so Color.Empty writes "000000".
            set { Rpr.Color = new WP.Color { Val = $"{value.R:X2}{value.G:X2}{value.B:X2}" }; Sync(); }
        }

        /// <summary>Text highlight colour (<c>w:highlight</c>). Mapped onto red, green, blue
        /// or yellow; any other colour writes no highlight.</summary>
        public Color HighlightColor
        {
            get
            {
                var h = Effective<WP.Highlight>()?.Val;
                return h != null ? HighlightToColor(h.Value) : Color.Empty;
            }
            // A colour outside every threshold writes highlight none rather than removing the
            // element.
            set { Rpr.Highlight = new WP.Highlight { Val = ColorToHighlight(value) }; Sync(); }
        }

        /// <summary>RRGGBB → Color, Color.Empty otherwise ("auto" included).</summary>
        private static Color ParseHex(string hex)
        {
            // Strings shorter than six characters and non-hex digits both give Color.Empty. "auto"
            // gives Color.Empty as well.
            if (string.IsNullOrEmpty(hex) || hex.Equals("auto", StringComparison.OrdinalIgnoreCase) || hex.Length < 6) return Color.Empty;
            try
            {
                return Color.FromArgb(Convert.ToInt32(hex.Substring(0, 2), 16),
                    Convert.ToInt32(hex.Substring(2, 2), 16), Convert.ToInt32(hex.Substring(4, 2), 16));
            }
            catch { return Color.Empty; }
        }

        /// <summary>Maps an RGB onto a supported highlighter colour by thresholds.</summary>
        private static WP.HighlightColorValues ColorToHighlight(Color c)
        {
            // The tests run in order, so the first match wins. For example, (230,60,60) maps to
            // Red and (230,230,50) maps to Yellow.
            if (c.R > 200 && c.G < 80 && c.B < 80) return WP.HighlightColorValues.Red;
            if (c.G >= 128 && c.R < 120 && c.B < 120) return WP.HighlightColorValues.Green;
            if (c.B > 150 && c.R < 120 && c.G < 120) return WP.HighlightColorValues.Blue;
            if (c.R > 200 && c.G > 200 && c.B < 100) return WP.HighlightColorValues.Yellow;
            return WP.HighlightColorValues.None;
        }

        /// <summary>
        /// Only the four colours the writer can produce map back. Any other highlight reads as
        /// Color.Empty.
        /// </summary>
        private static Color HighlightToColor(WP.HighlightColorValues h) =>
            h == WP.HighlightColorValues.Red ? Color.Red
            : h == WP.HighlightColorValues.Yellow ? Color.Yellow
            : h == WP.HighlightColorValues.Green ? Color.Green
            : h == WP.HighlightColorValues.Blue ? Color.Blue
            : Color.Empty;
    }

    internal static class OoxmlExt
    {
        /// <summary>Prepend a RunProperties child preserving child ORDER (rPr must be first).</summary>
        public static WP.RunProperties PrependRunProperties(this WP.Run r)
        {
            var rpr = new WP.RunProperties();
            // rPr has to be the first child of a run for the schema order, which is why it is
            // prepended and not appended.
            r.PrependChild(rpr);
            return rpr;
        }

        /// <summary>Prepend a ParagraphProperties child preserving child ORDER (pPr must be first).</summary>
        public static WP.ParagraphProperties PrependParagraphProperties(this WP.Paragraph p)
        {
            var pPr = new WP.ParagraphProperties();
            p.PrependChild(pPr);
            return pPr;
        }
    }
}
