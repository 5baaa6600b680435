using System;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using PelbeTec.Ooxml.Html;

namespace PelbeTec.Words
{
    /// <summary>The document's styles (only the default style is exposed).</summary>
    public sealed class StyleCollection
    {
        private readonly Document _doc;
        internal StyleCollection(Document doc) { _doc = doc; }
        public int Count { get { return 0; } }
        /// <summary>
        /// A fresh detached run is returned each time, so changes to this font never reach the
        /// document.
        /// </summary>
        public Font DefaultFont { get { return new Font(new DocumentFormat.OpenXml.Wordprocessing.Run(new RunProperties())); } }
    }
    /// <summary>Builds the document in sequence: text in the current format, paragraphs, tables.</summary>
    public sealed class DocumentBuilder
    {
        private readonly Document _doc;
        private readonly DocumentFormat.OpenXml.Wordprocessing.Body _body;
        /// <summary>
        /// When null, the next write creates a new paragraph at the end of the body.
        /// </summary>
        private DocumentFormat.OpenXml.Wordprocessing.Paragraph _cur;          // paragraph that new elements are written into
        private Table _table;
        private TableRow _row;
        private TableCell _cell;
        /// <summary>
        /// This is used only while it is still a child of the target paragraph. Otherwise
        /// InsertAtCursor quietly appends to the end.
        /// </summary>
        private OpenXmlElement _anchor;  // insert before this element (the cursor was moved)

        public BuilderFont Font { get; } = new BuilderFont();
        public ParagraphFormat ParagraphFormat { get { return new ParagraphFormat(_cur ?? (_cur = NewBodyPara())); } }

        public DocumentBuilder(Document doc)
        {
            _doc = doc;
            _body = doc.BodyEl;
            // The cursor starts on the last body paragraph, so new text continues it rather than
            // starting a new one.
            _cur = _body.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().LastOrDefault();
        }

        private DocumentFormat.OpenXml.Wordprocessing.Paragraph NewBodyPara() { return CompositeNode.AppendBlock(_body, new DocumentFormat.OpenXml.Wordprocessing.Paragraph()); }
        // A new paragraph right after the current one; without one, at the end of the body.
        private DocumentFormat.OpenXml.Wordprocessing.Paragraph NextBodyPara() { return _cur?.Parent != null ? _cur.InsertAfterSelf(new DocumentFormat.OpenXml.Wordprocessing.Paragraph()) : NewBodyPara(); }

        // Target paragraph: the current cell (its last paragraph) or the cursor.
        private DocumentFormat.OpenXml.Wordprocessing.Paragraph Target
        {
            get
            {
                // Inside a cell, text goes to the cell's last paragraph, and _cur is ignored.
                if (_cell != null) return CellPara();
                return _cur ?? (_cur = NewBodyPara());
            }
        }

        private DocumentFormat.OpenXml.Wordprocessing.Paragraph CellPara()
        {
            // A paragraph is created when the cell has none, because a table cell needs at least
            // one paragraph.
            return _cell.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().LastOrDefault() ?? _cell.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Paragraph());
        }

        public void Write(string text)
        {
            var run = new DocumentFormat.OpenXml.Wordprocessing.Run();
            Font.Apply(run);
            var t = new Text(text ?? "") { Space = SpaceProcessingModeValues.Preserve };
            run.AppendChild(t);
            InsertAtCursor(run);
        }

        // Inserts before _anchor while it is still in the target paragraph, else at the end.
        private void InsertAtCursor(OpenXmlElement el)
        {
            var target = Target;
            if (_anchor != null && _anchor.Parent == target)
                target.InsertBefore(el, _anchor);
            else
                target.AppendChild(el);
        }

        public void Writeln(string text = "")
        {
            Write(text);
            // Inside a cell, the new paragraph stays in the cell instead of going to the body;
            // elsewhere it follows the current paragraph.
            if (_cell != null) _cur = _cell.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Paragraph()); // new paragraph in the cell
            else _cur = NextBodyPara();
        }

        public Paragraph InsertParagraph()
        {
            _cur = _cell != null ? _cell.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Paragraph()) : NextBodyPara();
            return new Paragraph(_cur, _doc);
        }

        /// <summary>Inserts HTML at the cursor: as Word content when the conversion succeeds, else as plain text.</summary>
        public void InsertHtml(string html)
        {
            if (string.IsNullOrWhiteSpace(html)) return;
            var target = Target;
            try
            {
                // The converter output is read as a separate package, and its blocks are cloned
                // here because elements cannot be shared between documents.
                var bytes = HtmlToWordHelper.ToDocx(html, false, false);
                if (bytes != null && bytes.Length > 0)
                {
                    using (var ms = new MemoryStream(bytes))
                    using (var frag = WordprocessingDocument.Open(ms, false))
                    {
                        var fragBody = frag.MainDocumentPart?.Document?.Body;
                        if (fragBody != null)
                        {
                            bool inserted = false;
                            OpenXmlElement last = target;
                            foreach (var child in fragBody.ChildElements.ToList())
                            {
                                // The fragment's own page settings are skipped so they do not
                                // create an extra section.
                                if (child is SectionProperties) continue;
                                if (child is DocumentFormat.OpenXml.Wordprocessing.Paragraph p && !inserted)
                                {
                                    // Copies the fragment's runs into the current paragraph
                                    foreach (var ch in p.ChildElements.ToList())
                                    {
                                        if (ch is ParagraphProperties) continue;
                                        // The first paragraph's content is merged into the current
                                        // paragraph; later paragraphs are inserted as blocks below.
                                        target.AppendChild(ch.CloneNode(true));
                                        inserted = true;
                                    }
                                }
                                else
                                {
                                    // Each later block goes after the one inserted before it, so
                                    // the blocks keep the fragment's order.
                                    last = target.Parent?.InsertAfter(child.CloneNode(true), last);
                                    inserted = true;
                                }
                            }
                            // Falling through to plain text happens when nothing was copied, as
                            // well as on an exception.
                            if (inserted) return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                PelbeTec.Ooxml.Logging.LogError(ex.ToString());
            }

            // Fallback: strip tags, decode entities, insert plain text
            var plain = System.Text.RegularExpressions.Regex.Replace(html, "<[^>]+>", " ");
            plain = System.Net.WebUtility.HtmlDecode(plain);
            plain = System.Text.RegularExpressions.Regex.Replace(plain, @"\s+", " ").Trim();
            if (plain.Length > 0)
            {
                // The fallback text is appended at the end without applying Font and ignores the
                // cursor anchor.
                target.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Run(
                    new Text(plain) { Space = SpaceProcessingModeValues.Preserve }));
            }
        }

        // Moves the cursor to just before the target node, in its paragraph (to its end when the node is the paragraph).
        public void MoveTo(Node node)
        {
            if (node?.Xml == null) return;
            var container = node.Xml as DocumentFormat.OpenXml.Wordprocessing.Paragraph ?? node.Xml.Ancestors<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().FirstOrDefault();
            if (container == null) return;
            // Moving the cursor leaves any table being built, so later writes go to the paragraph
            // that was moved to.
            _cur = container; _cell = null;
            if (node.Xml == container) { _anchor = null; return; }  // the paragraph itself: append
            // an element inside the paragraph (a run or a deeper node): climb to the direct child
            OpenXmlElement e = node.Xml;
            while (e != null && e.Parent != container) e = e.Parent;
            _anchor = e;
        }

        public void MoveToDocumentEnd()
        {
            _cur = _body.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().LastOrDefault();
            _cell = null; _anchor = null;
        }

        public void MoveToDocumentStart()
        {
            _cur = _body.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().FirstOrDefault();
            _cell = null; _anchor = null;
        }

        public Paragraph CurrentParagraph { get { return new Paragraph(_cur ?? (_cur = NewBodyPara()), _doc); } }

        // Tables built in sequence.
        public PelbeTec.Words.Tables.Table StartTable()
        {
            // Tables are always appended at the end of the body, whatever the cursor position.
            _table = CompositeNode.AppendBlock(_body, new Table());
            _row = null; _cell = null;
            return new PelbeTec.Words.Tables.Table(_table, _doc);
        }

        public PelbeTec.Words.Tables.Cell InsertCell()
        {
            // The row is held apart from the table until EndRow, so the cells of an unclosed row
            // never appear.
            if (_row == null) _row = new TableRow();
            _cell = _row.AppendChild(new TableCell(new DocumentFormat.OpenXml.Wordprocessing.Paragraph()));
            _cur = _cell.GetFirstChild<DocumentFormat.OpenXml.Wordprocessing.Paragraph>();
            return new PelbeTec.Words.Tables.Cell(_cell, _doc);
        }

        // Ends the current row (the next row is built after it).
        public PelbeTec.Words.Tables.Row EndRow()
        {
            TableRow created = null;
            // Calling EndRow without cells or a table adds nothing and returns null.
            if (_row != null && _table != null) { created = _table.AppendChild(_row); _row = null; _cell = null; }
            return created != null ? new PelbeTec.Words.Tables.Row(created, _doc) : null;
        }

        // Ends the row and the table; the cursor returns after the table.
        public PelbeTec.Words.Tables.Table EndTable()
        {
            EndRow();
            // Leaving _cur null makes the next write start a fresh paragraph after the table
            // instead of writing into the last cell.
            var t = _table; _table = null; _cell = null; _cur = null; // cur null -> NewBodyPara on the next Writeln
            return t != null ? new PelbeTec.Words.Tables.Table(t, _doc) : null;
        }

        /// <summary>Inserts the node just after the target paragraph.</summary>
        public Node InsertNode(Node node)
        {
            var src = node.Xml;
            // The element itself is inserted, not a copy, so it must not already have a parent.
            Target.Parent?.InsertAfter(src, Target);
            return node;
        }
    }
}
