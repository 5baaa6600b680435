using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using WP = DocumentFormat.OpenXml.Wordprocessing;

namespace PelbeTec.Words;

/// <summary>
/// A thin wrapper over one live OpenXml element. Wrappers are made fresh on every access and hold
/// no state of their own (only a section's Body keeps its span of blocks); two wrappers over the
/// same element are equal (Equals and ==), as callers comparing nodes expect.
/// </summary>
public abstract class Node
{
    private readonly Document _doc;

    internal Node(OpenXmlElement xml, Document doc)
    {
        Xml = xml;
        _doc = doc;
    }

    internal OpenXmlElement Xml { get; }

    public override bool Equals(object obj) => obj is Node n && ReferenceEquals(n.Xml, Xml);
    public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(Xml);
    public static bool operator ==(Node a, Node b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(Node a, Node b) => !(a == b);

    /// <summary>
    /// The document the node was made for; a Document is its own document.
    /// </summary>
    public Document Document => _doc ?? (Document)this;

    public abstract NodeType NodeType { get; }

    /// <summary>
    /// The nearest enclosing node; the content element of a content control is skipped, so a
    /// paragraph inside one reports the control itself.
    /// </summary>
    public CompositeNode ParentNode
    {
        get
        {
            var p = Xml.Parent;
            if (p != null && Factory.IsSdtContent(p)) p = p.Parent;
            return p == null ? null : Factory.Wrap(p, Document) as CompositeNode;
        }
    }

    /// <summary>
    /// Properties elements (pPr, tblPr, tblGrid, sectPr…) are not nodes and are stepped over.
    /// </summary>
    public Node NextSibling
    {
        get
        {
            var e = Xml.NextSibling();
            while (e != null && Factory.IsProps(e)) e = e.NextSibling();
            return e == null ? null : Factory.Wrap(e, Document);
        }
    }

    public Node PreviousSibling
    {
        get
        {
            var e = Xml.PreviousSibling();
            while (e != null && Factory.IsProps(e)) e = e.PreviousSibling();
            return e == null ? null : Factory.Wrap(e, Document);
        }
    }

    /// <summary>The paragraph holding this node, or null outside any paragraph.</summary>
    public Paragraph ParentParagraph
    {
        get
        {
            var p = Xml.Ancestors<WP.Paragraph>().FirstOrDefault();
            return p == null ? null : new Paragraph(p, Document);
        }
    }

    /// <summary>The range over this node's element; a Document's range also covers headers and footers.</summary>
    public virtual Range Range => new(Xml, Document);

    /// <summary>
    /// The node's text with Word's control characters: '\r' ends a paragraph, '\a' ends a cell
    /// (in place of the '\r' of its last paragraph) and a row, '\v' is a line break, '\f' a page
    /// break, and 0x13/0x14/0x15 mark a field's start, separator and end.
    /// </summary>
    public string GetText()
    {
        var sb = new StringBuilder();
        AppendOwnText(sb);
        return sb.ToString();
    }

    internal virtual void AppendOwnText(StringBuilder sb) => AppendText(Xml, sb);

    internal static void AppendText(OpenXmlElement e, StringBuilder sb)
    {
        switch (e)
        {
            case WP.Text t: sb.Append(t.Text); return;
            case WP.FieldCode fc: sb.Append(fc.Text); return;
            case DocumentFormat.OpenXml.Math.Text mt: sb.Append(mt.Text); return;
            case WP.TabChar or WP.PositionalTab: sb.Append('\t'); return;
            case WP.CarriageReturn: sb.Append(ControlChar.LineBreakChar); return;
            case WP.Break br:
                if (br.Type?.Value == WP.BreakValues.Page) sb.Append('\f');
                else if (br.Type?.Value == WP.BreakValues.Column) sb.Append('\u000e');
                else sb.Append(ControlChar.LineBreakChar);
                return;
            case WP.NoBreakHyphen: sb.Append('\u001e'); return;
            case WP.SoftHyphen: sb.Append('\u001f'); return;
            case WP.FieldChar fch:
                var ft = fch.FieldCharType?.Value;
                sb.Append(ft == WP.FieldCharValues.Begin ? '\u0013' : ft == WP.FieldCharValues.Separate ? '\u0014' : '\u0015');
                return;
            // Deleted revision text and the fallback copy of alternate content are not shown.
            case WP.DeletedText or WP.DeletedFieldCode: return;
            case AlternateContentFallback: return;
        }
        if (Factory.IsProps(e)) return;
        foreach (var c in e.ChildElements) AppendText(c, sb);
        if (e is WP.Paragraph p) sb.Append(IsEndOfCell(p) ? '\a' : '\r');
        else if (e is WP.TableRow) sb.Append('\a');
    }

    /// <summary>The last block of a cell ends with the cell mark instead of a paragraph mark.</summary>
    private static bool IsEndOfCell(WP.Paragraph p) =>
        p.Parent is WP.TableCell && !p.ElementsAfter().Any(x => x is WP.Paragraph or WP.Table or WP.SdtBlock);

    /// <summary>
    /// Plain-text export: field codes are dropped (their results stay), and paragraph, cell and
    /// line breaks become CRLF.
    /// </summary>
    public string ToString(SaveFormat format)
    {
        if (format != SaveFormat.PlainText)
            throw new System.NotSupportedException("Only SaveFormat.PlainText can be written to a string.");
        string s = GetText();
        s = Regex.Replace(s, "\u0013[^\u0013\u0014\u0015]*\u0014", "");
        s = Regex.Replace(s, "\u0013[^\u0013\u0015]*\u0015", "");
        s = s.Replace("\u0015", "").Replace("\a\a", "\a");
        return s.Replace("\r", "\r\n").Replace("\a", "\r\n").Replace(ControlChar.LineBreak, "\r\n");
    }

    /// <summary>A copy of the element, not yet placed anywhere, in the same document.</summary>
    public Node Clone(bool isCloneChildren) => Factory.Wrap(Xml.CloneNode(isCloneChildren), Document);

    public void Remove()
    {
        if (Xml.Parent != null) Xml.Remove();
    }
}

/// <summary>
/// A node that holds child nodes. Children are read live from the element (for a content control,
/// from its content element).
/// </summary>
public abstract class CompositeNode : Node, IEnumerable<Node>
{
    internal CompositeNode(OpenXmlElement xml, Document doc) : base(xml, doc) { }

    /// <summary>The element whose children are this node's children.</summary>
    internal virtual OpenXmlElement Container => Factory.ContentOf(Xml);

    /// <summary>The elements that are this node's direct child nodes, in order.</summary>
    internal virtual IEnumerable<OpenXmlElement> ChildXml => Container.ChildElements.Where(e => !Factory.IsProps(e));

    /// <summary>
    /// Shallow: direct children of the type; deep: every descendant node of the type, in
    /// document order. Only a shallow collection adds what it is given to this node.
    /// </summary>
    public NodeCollection GetChildNodes(NodeType type, bool isDeep)
    {
        var all = isDeep ? ChildXml.SelectMany(e => Factory.Descendants(e).Prepend(e)) : ChildXml;
        var c = type == NodeType.Any
            ? all.Where(e => !Factory.IsProps(e))
            : all.Where(e => Factory.TypeOf(e) == type);
        return new NodeCollection(c.ToList(), Document, isDeep ? null : Container);
    }

    /// <summary>The index-th child of the type, or null when there are fewer; a negative index counts from the end.</summary>
    public Node GetChild(NodeType type, int index, bool isDeep)
    {
        var nodes = GetChildNodes(type, isDeep);
        if (index < 0) index += nodes.Count;
        return index >= 0 && index < nodes.Count ? nodes[index] : null;
    }

    public Node FirstChild
    {
        get { var e = ChildXml.FirstOrDefault(); return e == null ? null : Factory.Wrap(e, Document); }
    }

    public Node LastChild
    {
        get { var e = ChildXml.LastOrDefault(); return e == null ? null : Factory.Wrap(e, Document); }
    }

    /// <summary>
    /// Adds the node at the end; a node that already has a parent is moved, not copied.
    /// </summary>
    public virtual Node AppendChild(Node newChild)
    {
        Container.AppendChild(Detach(newChild.Xml));
        return newChild;
    }

    /// <summary>A null refChild inserts at the start.</summary>
    public Node InsertBefore(Node newChild, Node refChild)
    {
        if (refChild == null) return InsertAfter(newChild, null);
        refChild.Xml.InsertBeforeSelf(Detach(newChild.Xml));
        return newChild;
    }

    /// <summary>A null refChild inserts at the start (after any properties element).</summary>
    public Node InsertAfter(Node newChild, Node refChild)
    {
        var x = Detach(newChild.Xml);
        if (refChild != null) refChild.Xml.InsertAfterSelf(x);
        else
        {
            var props = Container.ChildElements.TakeWhile(Factory.IsProps).LastOrDefault();
            if (props != null) props.InsertAfterSelf(x);
            else Container.PrependChild(x);
        }
        return newChild;
    }

    internal static OpenXmlElement Detach(OpenXmlElement e)
    {
        if (e.Parent != null) e.Remove();
        return e;
    }

    /// <summary>Appends to the parent, ahead of a body's closing section properties, which must stay its last child.</summary>
    internal static T AppendBlock<T>(OpenXmlElement parent, T x) where T : OpenXmlElement =>
        parent.LastChild is WP.SectionProperties sect ? sect.InsertBeforeSelf(x) : parent.AppendChild(x);

    public IEnumerator<Node> GetEnumerator() => GetChildNodes(NodeType.Any, false).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
