using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using HtmlAgilityPack;

namespace PelbeTec.Ooxml.Html;

/// <summary>
/// Turns simple HTML (HTML loaded as a document, HTML inserted by DocumentBuilder.InsertHtml, and
/// the HTML that RtfPipe makes from RTF) into a .docx package: paragraphs, bold/italic/underline
/// runs, line breaks, tabs, lists and bordered tables. Anything else keeps only its text.
/// </summary>
public static class HtmlToWordHelper
{
    /// <summary>
    /// Converts <paramref name="html"/> to the bytes of a .docx package.
    /// </summary>
    /// <param name="html">An HTML document or fragment.</param>
    /// <param name="fullDocument">
    /// True for a document that is opened on its own: the package also gets a styles part
    /// (Times New Roman 12 pt, no paragraph spacing, as a browser shows HTML) and an A4 page with
    /// 2 cm margins. False for a fragment that is copied into another document: the main part
    /// holds only the converted blocks.
    /// </param>
    /// <param name="keepFonts">
    /// True keeps the font sizes and families the HTML sets (inline font-size/font-family, and
    /// the sizes of h1-h6). False leaves them out, so the text takes the fonts of the document it
    /// is copied into.
    /// </param>
    public static byte[] ToDocx(string html, bool fullDocument, bool keepFonts)
    {
        var hdoc = new HtmlDocument();
        hdoc.LoadHtml(html ?? "");

        var body = new Body();
        new Converter(hdoc, keepFonts).Convert(body);

        using (var ms = new MemoryStream())
        {
            using (var pkg = WordprocessingDocument.Create(ms, WordprocessingDocumentType.Document))
            {
                var main = pkg.AddMainDocumentPart();
                if (fullDocument)
                {
                    var stylesPart = main.AddNewPart<StyleDefinitionsPart>();
                    stylesPart.Styles = DefaultStyles();
                    body.AppendChild(new SectionProperties(
                        new PageSize { Width = 11906U, Height = 16838U },
                        new PageMargin { Top = 1134, Bottom = 1134, Left = 1134U, Right = 1134U, Header = 709U, Footer = 709U, Gutter = 0U }));
                }
                main.Document = new Document(body);
                main.Document.Save();
            }
            return ms.ToArray();
        }
    }

    // Normal and Table Normal, with the defaults a browser uses for unstyled HTML.
    private static Styles DefaultStyles()
    {
        return new Styles(
            new DocDefaults(
                new RunPropertiesDefault(new RunPropertiesBaseStyle(
                    new RunFonts { Ascii = "Times New Roman", HighAnsi = "Times New Roman", ComplexScript = "Times New Roman", EastAsia = "Times New Roman" },
                    new FontSize { Val = "24" },
                    new FontSizeComplexScript { Val = "24" })),
                new ParagraphPropertiesDefault(new ParagraphPropertiesBaseStyle(
                    new SpacingBetweenLines { After = "0", Line = "240", LineRule = LineSpacingRuleValues.Auto }))),
            new Style(new StyleName { Val = "Normal" }, new PrimaryStyle())
            {
                Type = StyleValues.Paragraph, StyleId = "Normal", Default = true
            },
            new Style(
                new StyleName { Val = "Normal Table" },
                new UIPriority { Val = 99 },
                new SemiHidden(),
                new UnhideWhenUsed(),
                new StyleTableProperties(
                    new TableIndentation { Width = 0, Type = TableWidthUnitValues.Dxa },
                    new TableCellMarginDefault(
                        new TopMargin { Width = "0", Type = TableWidthUnitValues.Dxa },
                        new TableCellLeftMargin { Width = 108, Type = TableWidthValues.Dxa },
                        new BottomMargin { Width = "0", Type = TableWidthUnitValues.Dxa },
                        new TableCellRightMargin { Width = 108, Type = TableWidthValues.Dxa })))
            {
                Type = StyleValues.Table, StyleId = "TableNormal", Default = true
            });
    }

    /// <summary>Character formatting that HTML elements hand down to their text.</summary>
    private sealed record Format(bool Bold, bool Italic, bool Underline, string? Font, int HalfPoints);

    /// <summary>Paragraph settings of the innermost block element.</summary>
    private sealed record Block(JustificationValues? Align, int ListLevel);

    /// <summary>Walks the HTML tree once and appends the blocks it makes to a container.</summary>
    private sealed class Converter
    {
        // Elements whose content is never shown.
        private static readonly HashSet<string> Hidden = new(StringComparer.OrdinalIgnoreCase)
        { "head", "title", "meta", "link", "script", "style", "noscript", "template" };

        // Elements that start and end a paragraph. Tables and lists are handled on their own.
        private static readonly HashSet<string> Blocks = new(StringComparer.OrdinalIgnoreCase)
        {
            "html", "body", "p", "div", "h1", "h2", "h3", "h4", "h5", "h6", "li", "blockquote", "pre",
            "center", "section", "article", "header", "footer", "main", "nav", "aside", "address",
            "form", "fieldset", "figure", "figcaption", "dl", "dt", "dd", "caption", "hr"
        };

        // Heading sizes (half-points) as browsers show them over a 12 pt text.
        private static readonly int[] HeadingSizes = { 48, 36, 28, 24, 20, 16 };

        private readonly bool _keepFonts;
        private readonly Dictionary<string, string> _classRules = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _tagRules = new(StringComparer.OrdinalIgnoreCase);
        private readonly HtmlDocument _hdoc;

        private OpenXmlElement _container;   // body or table cell that receives paragraphs
        private Paragraph? _para;            // open paragraph, made on its first content
        private Block _block = new(null, 0);
        private bool _lineStart = true;      // collapsed whitespace is dropped at a line start
        private string? _marker;             // list marker waiting for the next paragraph
        private Run? _lastRun;
        private Format? _lastFormat;

        public Converter(HtmlDocument hdoc, bool keepFonts)
        {
            _hdoc = hdoc;
            _keepFonts = keepFonts;
            ReadStyleSheets();
        }

        public void Convert(Body body)
        {
            _container = body;
            Children(_hdoc.DocumentNode, new Format(false, false, false, null, 0));
            EndParagraph();
        }

        // Simple ".name { ... }" and "tag { ... }" rules of the page's <style> elements.
        private void ReadStyleSheets()
        {
            var styles = _hdoc.DocumentNode.Descendants("style");
            foreach (var style in styles)
            {
                var css = Regex.Replace(style.InnerText, @"/\*.*?\*/", "", RegexOptions.Singleline);
                foreach (Match m in Regex.Matches(css, @"([^{}]+)\{([^}]*)\}"))
                {
                    foreach (var selector in m.Groups[1].Value.Split(','))
                    {
                        var s = selector.Trim();
                        if (Regex.IsMatch(s, @"^\.[\w-]+$")) Append(_classRules, s.Substring(1), m.Groups[2].Value);
                        else if (Regex.IsMatch(s, @"^[a-zA-Z][a-zA-Z0-9]*$")) Append(_tagRules, s, m.Groups[2].Value);
                    }
                }
            }
        }

        private static void Append(Dictionary<string, string> rules, string key, string decls)
        {
            rules[key] = rules.TryGetValue(key, out var old) ? old + ";" + decls : decls;
        }

        // The CSS properties of an element: tag rules, then class rules, then its style attribute.
        private Dictionary<string, string> Css(HtmlNode el)
        {
            var props = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (_tagRules.TryGetValue(el.Name, out var tagDecls)) ReadDecls(props, tagDecls);
            foreach (var cls in el.GetAttributeValue("class", "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
                if (_classRules.TryGetValue(cls, out var decls)) ReadDecls(props, decls);
            ReadDecls(props, HtmlEntity.DeEntitize(el.GetAttributeValue("style", "")));
            return props;
        }

        private static void ReadDecls(Dictionary<string, string> props, string decls)
        {
            foreach (var decl in decls.Split(';'))
            {
                int colon = decl.IndexOf(':');
                if (colon <= 0) continue;
                props[decl.Substring(0, colon).Trim()] = decl.Substring(colon + 1).Trim();
            }
        }

        private void Children(HtmlNode node, Format fmt)
        {
            foreach (var child in node.ChildNodes)
            {
                switch (child.NodeType)
                {
                    case HtmlNodeType.Text:
                        AddText(HtmlEntity.DeEntitize(((HtmlTextNode)child).Text), fmt);
                        break;
                    case HtmlNodeType.Element:
                        Element(child, fmt);
                        break;
                }
            }
        }

        private void Element(HtmlNode el, Format fmt)
        {
            string name = el.Name.ToLowerInvariant();
            if (Hidden.Contains(name)) return;
            var css = Css(el);
            if (css.TryGetValue("display", out var display) && display == "none") return;
            fmt = Apply(fmt, name, css);

            if (name == "br")
            {
                AddBreak(fmt);
                return;
            }
            if (name == "table")
            {
                EndParagraph();
                AddTable(el, css, fmt);
                return;
            }
            if (name == "ul" || name == "ol")
            {
                EndParagraph();
                var outer = _block;
                _block = _block with { ListLevel = _block.ListLevel + 1 };
                int number = el.GetAttributeValue("start", 1);
                foreach (var child in el.ChildNodes)
                {
                    if (child.NodeType != HtmlNodeType.Element) continue;
                    // The marker is written as text, in front of the item's first paragraph.
                    if (child.Name.Equals("li", StringComparison.OrdinalIgnoreCase))
                        _marker = name == "ol" ? (number++).ToString(CultureInfo.InvariantCulture) + ". " : "\u2022 ";
                    Element(child, fmt);
                    _marker = null;
                }
                EndParagraph();
                _block = outer;
                return;
            }
            // RtfPipe writes an RTF tab as an empty inline-block span.
            if (name == "span" && display == "inline-block" && el.InnerText.Length == 0)
            {
                AddTab(fmt);
                return;
            }
            if (Blocks.Contains(name))
            {
                EndParagraph();
                var outer = _block;
                if (css.TryGetValue("text-align", out var align)) _block = _block with { Align = Align(align) };
                Children(el, fmt);
                EndParagraph();
                _block = outer;
                return;
            }
            Children(el, fmt);
        }

        // The formatting an element hands to its text: its tag, then its CSS.
        private Format Apply(Format fmt, string name, Dictionary<string, string> css)
        {
            switch (name)
            {
                case "b": case "strong": case "th": fmt = fmt with { Bold = true }; break;
                case "i": case "em": case "cite": case "var": case "dfn": fmt = fmt with { Italic = true }; break;
                case "u": case "ins": fmt = fmt with { Underline = true }; break;
            }
            if (name.Length == 2 && name[0] == 'h' && name[1] >= '1' && name[1] <= '6')
                fmt = fmt with { Bold = true, HalfPoints = HeadingSizes[name[1] - '1'] };

            if (css.TryGetValue("font-weight", out var weight))
                fmt = fmt with { Bold = weight == "bold" || weight == "bolder" || (int.TryParse(weight, out int w) && w >= 600) };
            if (css.TryGetValue("font-style", out var style))
                fmt = fmt with { Italic = style == "italic" || style == "oblique" };
            if (css.TryGetValue("text-decoration", out var deco) || css.TryGetValue("text-decoration-line", out deco))
                fmt = fmt with { Underline = deco.Contains("underline") };
            if (css.TryGetValue("font-size", out var size))
            {
                int halfPoints = HalfPoints(size);
                if (halfPoints > 0) fmt = fmt with { HalfPoints = halfPoints };
            }
            if (css.TryGetValue("font-family", out var family))
            {
                // The first named family; generic names are left to the document.
                var first = family.Split(',')[0].Trim().Trim('"', '\'').Trim();
                if (first.Length > 0 && first != "serif" && first != "sans-serif" && first != "monospace")
                    fmt = fmt with { Font = first };
            }
            return fmt;
        }

        private static int HalfPoints(string size)
        {
            var m = Regex.Match(size, @"^([\d.]+)\s*(pt|px)$");
            if (!m.Success || !double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) return 0;
            double points = m.Groups[2].Value == "px" ? v * 0.75 : v;
            return (int)Math.Round(points * 2);
        }

        private static JustificationValues? Align(string align)
        {
            switch (align)
            {
                case "center": return JustificationValues.Center;
                case "right": return JustificationValues.Right;
                case "justify": return JustificationValues.Both;
                case "left": return JustificationValues.Left;
                default: return null;
            }
        }

        // Text collapses as HTML does: whitespace runs become one space, none at a line start.
        private void AddText(string text, Format fmt)
        {
            text = Regex.Replace(text, @"[ \t\r\n\f]+", " ");
            if (_lineStart) text = text.TrimStart(' ');
            if (text.Length == 0) return;
            // A non-breaking space only keeps spaces from collapsing, so it is written as a space.
            text = text.Replace('\u00A0', ' ');
            var para = OpenParagraph(fmt);
            if (_lastRun != null && _lastRun == para.LastChild && fmt == _lastFormat && _lastRun.LastChild is Text last)
                last.Text += text;
            else
                AddRun(para, fmt, new Text(text) { Space = SpaceProcessingModeValues.Preserve });
            _lineStart = text.EndsWith(' ');
        }

        private void AddTab(Format fmt)
        {
            AddRun(OpenParagraph(fmt), fmt, new TabChar());
            _lineStart = false;
        }

        private void AddBreak(Format fmt)
        {
            TrimLineEnd();
            AddRun(OpenParagraph(fmt), fmt, new Break());
            _lineStart = true;
        }

        private void AddRun(Paragraph para, Format fmt, OpenXmlElement content)
        {
            var run = new Run();
            var rPr = RunProperties(fmt);
            if (rPr != null) run.AppendChild(rPr);
            run.AppendChild(content);
            para.AppendChild(run);
            _lastRun = run;
            _lastFormat = fmt;
        }

        // Children in the schema order: rFonts, b, i, sz, szCs, u.
        private RunProperties? RunProperties(Format fmt)
        {
            var rPr = new RunProperties();
            if (_keepFonts && fmt.Font != null)
                rPr.AppendChild(new RunFonts { Ascii = fmt.Font, HighAnsi = fmt.Font, ComplexScript = fmt.Font });
            if (fmt.Bold) rPr.AppendChild(new Bold());
            if (fmt.Italic) rPr.AppendChild(new Italic());
            if (_keepFonts && fmt.HalfPoints > 0)
            {
                rPr.AppendChild(new FontSize { Val = fmt.HalfPoints.ToString(CultureInfo.InvariantCulture) });
                rPr.AppendChild(new FontSizeComplexScript { Val = fmt.HalfPoints.ToString(CultureInfo.InvariantCulture) });
            }
            if (fmt.Underline) rPr.AppendChild(new Underline { Val = UnderlineValues.Single });
            return rPr.HasChildren ? rPr : null;
        }

        private Paragraph OpenParagraph(Format fmt)
        {
            if (_para != null) return _para;
            _para = new Paragraph();
            var pPr = new ParagraphProperties();
            if (_block.ListLevel > 0)
                pPr.AppendChild(new Indentation { Left = (360 * _block.ListLevel).ToString(CultureInfo.InvariantCulture) });
            if (_block.Align != null) pPr.AppendChild(new Justification { Val = _block.Align.Value });
            if (pPr.HasChildren) _para.AppendChild(pPr);
            _container.AppendChild(_para);
            _lineStart = true;
            _lastRun = null;
            if (_marker != null)
            {
                var marker = _marker;
                _marker = null;
                AddRun(_para, fmt, new Text(marker) { Space = SpaceProcessingModeValues.Preserve });
            }
            return _para;
        }

        // Drops the space that ends a line, as HTML does.
        private void TrimLineEnd()
        {
            if (_para == null || !(_para.LastChild is Run run) || !(run.LastChild is Text text)) return;
            text.Text = text.Text.TrimEnd(' ');
            if (text.Text.Length == 0) text.Remove();
            if (!run.ChildElements.Any(c => !(c is RunProperties))) run.Remove();
        }

        private void EndParagraph()
        {
            if (_para == null) return;
            // A break that ends a block adds no line in HTML; "<p><br></p>" is one empty line.
            if (_para.LastChild is Run run && run.LastChild is Break) run.Remove();
            TrimLineEnd();
            _para = null;
            _lastRun = null;
            _lineStart = true;
        }

        private void AddTable(HtmlNode el, Dictionary<string, string> css, Format fmt)
        {
            var rows = new List<HtmlNode>();
            CollectRows(el, rows);
            if (rows.Count == 0) return;
            int columns = rows.Max(r => Cells(r).Sum(c => Math.Max(1, c.GetAttributeValue("colspan", 1))));
            if (columns == 0) return;

            bool gridBorders = el.GetAttributeValue("border", 0) > 0;
            var tblPr = new TableProperties();
            if (css.TryGetValue("width", out var width) && width.EndsWith('%')
                && double.TryParse(width.TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out double pct))
                tblPr.AppendChild(new TableWidth { Width = ((int)(pct * 50)).ToString(CultureInfo.InvariantCulture), Type = TableWidthUnitValues.Pct });
            else
                tblPr.AppendChild(new TableWidth { Width = "0", Type = TableWidthUnitValues.Auto });
            // border="n" draws every cell; a CSS border on the table draws only its frame.
            if (gridBorders || HasBorder(css, "border"))
            {
                var borders = new TableBorders(Line<TopBorder>(), Line<LeftBorder>(), Line<BottomBorder>(), Line<RightBorder>());
                if (gridBorders)
                {
                    borders.AppendChild(Line<InsideHorizontalBorder>());
                    borders.AppendChild(Line<InsideVerticalBorder>());
                }
                tblPr.AppendChild(borders);
            }

            var table = new Table(tblPr);
            // Equal columns over the width of an A4 page with 2 cm margins.
            var grid = new TableGrid();
            for (int i = 0; i < columns; i++)
                grid.AppendChild(new GridColumn { Width = (9638 / columns).ToString(CultureInfo.InvariantCulture) });
            table.AppendChild(grid);
            _container.AppendChild(table);

            var outerContainer = _container;
            var outerBlock = _block;
            foreach (var tr in rows)
            {
                var row = table.AppendChild(new TableRow());
                foreach (var td in Cells(tr))
                {
                    var cellCss = Css(td);
                    var tcPr = new TableCellProperties();
                    int span = td.GetAttributeValue("colspan", 1);
                    if (span > 1) tcPr.AppendChild(new GridSpan { Val = span });
                    var cellBorders = CellBorders(cellCss);
                    if (cellBorders != null) tcPr.AppendChild(cellBorders);
                    var cell = row.AppendChild(new TableCell(tcPr));

                    _container = cell;
                    _block = new Block(td.Name.Equals("th", StringComparison.OrdinalIgnoreCase) ? JustificationValues.Center : null, 0);
                    if (cellCss.TryGetValue("text-align", out var align)) _block = _block with { Align = Align(align) };
                    Children(td, Apply(fmt, td.Name.ToLowerInvariant(), cellCss));
                    EndParagraph();
                    // A cell must end with a paragraph.
                    if (!(cell.LastChild is Paragraph)) cell.AppendChild(new Paragraph());
                }
                // A row needs at least one cell.
                if (!row.Elements<TableCell>().Any()) row.AppendChild(new TableCell(new Paragraph()));
            }
            _container = outerContainer;
            _block = outerBlock;
        }

        // Rows of this table, also under thead/tbody/tfoot, but not of tables inside it.
        private static void CollectRows(HtmlNode node, List<HtmlNode> rows)
        {
            foreach (var child in node.ChildNodes)
            {
                if (child.NodeType != HtmlNodeType.Element) continue;
                var name = child.Name.ToLowerInvariant();
                if (name == "tr") rows.Add(child);
                else if (name == "thead" || name == "tbody" || name == "tfoot") CollectRows(child, rows);
            }
        }

        private static IEnumerable<HtmlNode> Cells(HtmlNode tr)
        {
            return tr.ChildNodes.Where(c => c.NodeType == HtmlNodeType.Element
                && (c.Name.Equals("td", StringComparison.OrdinalIgnoreCase) || c.Name.Equals("th", StringComparison.OrdinalIgnoreCase)));
        }

        // CSS "border" and "border-top/left/bottom/right" of a cell.
        private static TableCellBorders? CellBorders(Dictionary<string, string> css)
        {
            bool all = HasBorder(css, "border");
            bool top = Side(css, "border-top", all), left = Side(css, "border-left", all);
            bool bottom = Side(css, "border-bottom", all), right = Side(css, "border-right", all);
            if (!top && !left && !bottom && !right) return null;
            var borders = new TableCellBorders();
            if (top) borders.AppendChild(Line<TopBorder>());
            if (left) borders.AppendChild(Line<LeftBorder>());
            if (bottom) borders.AppendChild(Line<BottomBorder>());
            if (right) borders.AppendChild(Line<RightBorder>());
            return borders;
        }

        // The one border HTML gets here: a thin single black line.
        private static T Line<T>() where T : BorderType, new() =>
            new T { Val = BorderValues.Single, Size = 4, Space = 0, Color = "000000" };

        private static bool Side(Dictionary<string, string> css, string name, bool all)
        {
            return css.ContainsKey(name) ? HasBorder(css, name) : all;
        }

        private static bool HasBorder(Dictionary<string, string> css, string name)
        {
            if (!css.TryGetValue(name, out var value)) return false;
            return !(value.Contains("none") || value.Contains("hidden") || Regex.IsMatch(value, @"^0(px|pt)?(\s|$)"));
        }
    }
}
