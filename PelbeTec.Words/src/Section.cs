using System;
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using PelbeTec.Ooxml.Html;

namespace PelbeTec.Words
{
    /// <summary>A section of the document: body, page setup, headers and footers.</summary>
    public sealed class Section
    {
        private readonly Document _doc;
        /// <summary>
        /// When null, the section reads and writes the body-level section properties, which
        /// describe the last section of the document.
        /// </summary>
        private readonly SectionProperties _sect; // null => "body" (the last properties, at the document's end)
        private readonly List<OpenXmlElement> _nodes;

        internal Section(Document doc) { _doc = doc; _sect = null; }
        internal Section(Document doc, SectionProperties sect, List<OpenXmlElement> nodes) { _doc = doc; _sect = sect; _nodes = nodes; }
        internal Section(Document doc, List<OpenXmlElement> nodes) { _doc = doc; _sect = null; _nodes = nodes; }

        public Body Body { get { return new Body(_doc.BodyEl, _doc, _nodes); } }
        public PageSetup PageSetup { get { return _sect == null ? new PageSetup(_doc.BodyEl) : new PageSetup(_sect); } }
        public HeaderFooterCollection HeadersFooters { get { return new HeaderFooterCollection(_doc); } }

        /// <summary>Voir <see cref="Body.GetChildNodes"/>.</summary>
        public NodeCollection GetChildNodes(NodeType type, bool isDeep) { return Body.GetChildNodes(type, isDeep); }
    }

    /// <summary>A document's sections in order; each takes the elements of its stretch.</summary>
    public sealed class SectionCollection : System.Collections.Generic.IEnumerable<Section>
    {
        private readonly Document _doc;
        internal SectionCollection(Document doc) { _doc = doc; }

        // Section blocks in document order (the last = the body's properties).
        private List<SectionProperties> All()
        {
            // Section breaks other than the last are sectPr elements inside paragraph properties.
            // The body's own sectPr closes the final section, so it is added last to keep document
            // order.
            var list = _doc.BodyEl.Descendants<SectionProperties>()
                .Where(s => s.Parent is ParagraphProperties).ToList();
            var body = _doc.BodyEl.GetFirstChild<SectionProperties>();
            if (body != null) list.Add(body);
            return list;
        }

        /// <summary>
        /// A document with no section properties still counts as one section, so Count is never
        /// zero.
        /// </summary>
        public int Count { get { return System.Math.Max(1, All().Count); } }

        // Content blocks (all but the body's direct section properties).
        private List<OpenXmlElement> Content()
        {
            // The body's direct sectPr is left out so that content indices refer only to real
            // blocks.
            return _doc.BodyEl.ChildElements.Where(e => !(e is SectionProperties)).ToList();
        }

        // Index of the last element of the stretch that 'sect' ends (-1 if final).
        private static int EndIndex(List<OpenXmlElement> content, SectionProperties sect)
        {
            // The final body sectPr ends no span of its own, so -1 makes the caller stretch the
            // span to the last content block.
            if (!(sect.Parent is ParagraphProperties)) return -1; // corps final : pas de fin
            // The sectPr sits under pPr under the paragraph. The loop climbs from that paragraph
            // until it reaches a top-level body block, so a break inside a table resolves to the
            // whole table.
            OpenXmlElement node = sect.Parent.Parent;            // paragraph that carries the properties
            while (node != null)
            {
                int idx = content.FindIndex(e => e == node);
                if (idx >= 0) return idx;
                node = node.Parent;
            }
            return -1;
        }

        private List<OpenXmlElement> Span(List<SectionProperties> all, int i)
        {
            var content = Content();
            // A section starts right after the block that closed the previous section. For
            // example, if the previous break ends at index 3, this span starts at 4.
            int start = i == 0 ? 0 : EndIndex(content, all[i - 1]) + 1;
            int end = EndIndex(content, all[i]);
            if (end < 0) end = content.Count - 1;
            if (start < 0) start = 0;
            // An empty list is returned when two breaks resolve to the same top-level block.
            if (start > end) return new List<OpenXmlElement>();
            return content.GetRange(start, end - start + 1);
        }

        public Section this[int i]
        {
            get
            {
                var all = All();
                if (all.Count == 0) return new Section(_doc);
                // Out-of-range indices are clamped rather than thrown. A negative index gives the
                // first section and a too-large index gives the last.
                if (i < 0) i = 0;
                if (i >= all.Count) i = all.Count - 1;
                var nodes = Span(all, i);
                // The final section is built without its sectPr so that its PageSetup goes through
                // the body and can create properties when they are missing.
                return all[i] == _doc.BodyEl.GetFirstChild<SectionProperties>()
                    ? new Section(_doc, nodes)
                    : new Section(_doc, all[i], nodes);
            }
        }

        public IEnumerator<Section> GetEnumerator()
        {
            // Count is read once, so sections added while enumerating are not visited. Each
            // this[i] call re-scans the body.
            int n = Count;
            for (int i = 0; i < n; i++) yield return this[i];
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
    /// <summary>Page setup: margins, paper size, orientation, section break and page numbering.</summary>
    public sealed class PageSetup
    {
        private readonly DocumentFormat.OpenXml.Wordprocessing.Body _body;
        private readonly SectionProperties _sect; // null => the body's properties

        internal PageSetup(DocumentFormat.OpenXml.Wordprocessing.Body body) { _body = body; }
        internal PageSetup(SectionProperties sect) { _sect = sect; }

        /// <summary>
        /// Reading any setting on a body without sectPr appends an empty one, so even getters can
        /// change the document.
        /// </summary>
        private SectionProperties Sect { get { return _sect ?? _body.GetFirstChild<SectionProperties>() ?? _body.AppendChild(new SectionProperties()); } }
        private PageMargin Mar { get { var m = Sect.GetFirstChild<PageMargin>(); if (m == null) Sect.AddChild(m = new PageMargin()); return m; } }
        private PageSize Sz { get { var z = Sect.GetFirstChild<PageSize>(); if (z == null) Sect.AddChild(z = new PageSize()); return z; } }

        // Section break type: new page or continuous (same page).
        public SectionStart SectionStart
        {
            // NextPage reads as NewPage, and so does a missing type or value, the format's default.
            // Any other type reads as Continuous.
            get { return (Sect.GetFirstChild<SectionType>()?.Val?.Value ?? SectionMarkValues.NextPage) == SectionMarkValues.NextPage ? SectionStart.NewPage : SectionStart.Continuous; }
            set
            {
                var st = Sect.GetFirstChild<SectionType>();
                var v = value == SectionStart.NewPage ? SectionMarkValues.NextPage : SectionMarkValues.Continuous;
                // AddChild puts the type at its schema place, after any header and footer
                // references and ahead of the page settings.
                if (st == null) Sect.AddChild(new SectionType { Val = v });
                else st.Val = v;
            }
        }

        // points -> twips
        private static int Tw(double pt) { return (int)System.Math.Round(pt * 20); }

        /// <summary>
        /// Top and bottom are signed in the schema, unlike left and right, which is why they are
        /// cast through int here.
        /// </summary>
        public double TopMargin { get { return Mar.Top == null ? 0 : (int)Mar.Top / 20.0; } set { Mar.Top = Tw(value); } }
        public double BottomMargin { get { return Mar.Bottom == null ? 0 : (int)Mar.Bottom / 20.0; } set { Mar.Bottom = Tw(value); } }
        public double LeftMargin { get { return (Mar.Left == null ? 0u : Mar.Left.Value) / 20.0; } set { Mar.Left = (uint)Tw(value); } }
        public double RightMargin { get { return (Mar.Right == null ? 0u : Mar.Right.Value) / 20.0; } set { Mar.Right = (uint)Tw(value); } }
        public double PageWidth { get { return (Sz.Width == null ? 0u : Sz.Width.Value) / 20.0; } set { Sz.Width = (uint)Tw(value); } }
        public double PageHeight { get { return (Sz.Height == null ? 0u : Sz.Height.Value) / 20.0; } set { Sz.Height = (uint)Tw(value); } }

        public Orientation Orientation
        {
            get { return Sz.Orient != null && Sz.Orient.Value == PageOrientationValues.Landscape ? Orientation.Landscape : Orientation.Portrait; }
            set
            {
                Sz.Orient = value == Orientation.Landscape ? PageOrientationValues.Landscape : PageOrientationValues.Portrait;
                // A missing width or height falls back to these twip defaults before the sides are
                // compared.
                uint w = Sz.Width == null ? 11906u : Sz.Width.Value;
                uint h = Sz.Height == null ? 16838u : Sz.Height.Value;
                // Width and height are swapped only when they disagree with the new orientation,
                // so setting the same orientation twice changes nothing. For example, 11906x16838
                // set to Landscape becomes 16838x11906.
                if ((value == Orientation.Landscape) == (w < h)) { uint t = w; w = h; h = t; } // nouveau sens -> swap
                Sz.Width = w; Sz.Height = h;
            }
        }

        /// <summary>Restarts page numbering at the start of this section (e.g. every copy).</summary>
        public bool RestartPageNumbering
        {
            set
            {
                var pg = Sect.GetFirstChild<PageNumberType>();
                if (value)
                {
                    if (pg == null) Sect.AddChild(pg = new PageNumberType());
                    pg.Start = 1;
                }
                else if (pg != null) pg.Start = null;
            }
        }

        /// <summary>This section's starting page number (setting it also restarts numbering).</summary>
        public int PageStartingNumber
        {
            // When no start number is set, the getter reports 1.
            get { var s = Sect.GetFirstChild<PageNumberType>(); return s != null && s.Start != null ? s.Start.Value : 1; }
            set { var pg = Sect.GetFirstChild<PageNumberType>(); if (pg == null) Sect.AddChild(pg = new PageNumberType()); pg.Start = value; }
        }
    }
}
