using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml;
using PelbeTec.Words.Drawing;
using PelbeTec.Words.Math;
using PelbeTec.Words.Tables;
using WP = DocumentFormat.OpenXml.Wordprocessing;
using M = DocumentFormat.OpenXml.Math;

namespace PelbeTec.Words;

/// <summary>
/// Maps OpenXml elements onto node types and makes the wrapper for an element.
/// </summary>
internal static class Factory
{
    /// <summary>
    /// True for elements that are not nodes: properties blocks (pPr, rPr, tblPr, tcPr, trPr,
    /// sectPr, sdtPr, tblGrid, the math *Pr elements…) and the character content of a run (text,
    /// tabs, breaks), which is part of the run's text, and proofing marks. Drawings, objects and field characters
    /// inside a run stay nodes.
    /// </summary>
    public static bool IsProps(OpenXmlElement e)
    {
        var n = e.LocalName;
        if (n.EndsWith("Pr", System.StringComparison.Ordinal) || n.EndsWith("PrEx", System.StringComparison.Ordinal)
            || n.EndsWith("PrChange", System.StringComparison.Ordinal) || n == "tblGrid")
            return true;
        // Proofing marks carry no content and would only split runs apart.
        if (e is WP.ProofError) return true;
        return e.Parent is WP.Run && e is not (WP.Drawing or WP.Picture or WP.EmbeddedObject or WP.FieldChar or AlternateContent);
    }

    public static bool IsSdtContent(OpenXmlElement e) =>
        e is WP.SdtContentBlock or WP.SdtContentRun or WP.SdtContentCell or WP.SdtContentRow;

    /// <summary>A content control keeps its children in its content element.</summary>
    public static OpenXmlElement ContentOf(OpenXmlElement e) =>
        e is WP.SdtElement ? e.ChildElements.FirstOrDefault(IsSdtContent) ?? e : e;

    public static NodeType TypeOf(OpenXmlElement e)
    {
        switch (e)
        {
            case WP.Document: return NodeType.Document;
            case WP.Body: return NodeType.Body;
            case WP.Paragraph: return NodeType.Paragraph;
            case WP.Run: return NodeType.Run;
            case WP.Table: return NodeType.Table;
            case WP.TableRow: return NodeType.Row;
            case WP.TableCell: return NodeType.Cell;
            case WP.Drawing or WP.EmbeddedObject: return NodeType.Shape;
            case M.OfficeMath or M.Paragraph: return NodeType.OfficeMath;
            case WP.BookmarkStart: return NodeType.BookmarkStart;
            case WP.BookmarkEnd: return NodeType.BookmarkEnd;
            case WP.SdtElement: return NodeType.StructuredDocumentTag;
            case WP.FieldChar fc:
                var t = fc.FieldCharType?.Value;
                if (t == WP.FieldCharValues.Begin) return fc.FormFieldData != null ? NodeType.FormField : NodeType.FieldStart;
                return t == WP.FieldCharValues.Separate ? NodeType.FieldSeparator : NodeType.FieldEnd;
        }
        // VML: a group, or a shape that is not the preview of an embedded object (the object
        // itself is the shape then).
        if (e is DocumentFormat.OpenXml.Vml.Group) return NodeType.GroupShape;
        if (e is DocumentFormat.OpenXml.Vml.Shape or DocumentFormat.OpenXml.Vml.Rectangle or DocumentFormat.OpenXml.Vml.RoundRectangle
                or DocumentFormat.OpenXml.Vml.Oval or DocumentFormat.OpenXml.Vml.Line or DocumentFormat.OpenXml.Vml.PolyLine
            && e.Parent is not WP.EmbeddedObject)
            return NodeType.Shape;
        return NodeType.Unknown;
    }

    /// <summary>
    /// Descendants in document order, leaving out the fallback copy of alternate content so that a
    /// text box is not found twice.
    /// </summary>
    public static IEnumerable<OpenXmlElement> Descendants(OpenXmlElement e)
    {
        foreach (var c in e.ChildElements)
        {
            if (c is AlternateContentFallback) continue;
            yield return c;
            foreach (var d in Descendants(c)) yield return d;
        }
    }

    /// <summary>A fresh wrapper of the matching subclass; the document's own root gives the document.</summary>
    public static Node Wrap(OpenXmlElement e, Document doc)
    {
        switch (e)
        {
            case WP.Document when doc != null && ReferenceEquals(e, doc.Xml): return doc;
            case WP.Body b: return new Body(b, doc, null);
            case WP.Paragraph p: return new Paragraph(p, doc);
            case WP.Run r: return new Run(r, doc);
            case WP.Table t: return new Table(t, doc);
            case WP.TableRow tr: return new Row(tr, doc);
            case WP.TableCell tc: return new Cell(tc, doc);
        }
        return TypeOf(e) switch
        {
            NodeType.Shape => new Shape(e, doc),
            NodeType.OfficeMath => new OfficeMath(e, doc),
            var t => new ElementNode(e, doc, t),
        };
    }
}

/// <summary>
/// Any other element (bookmarks, field characters, content controls, hyperlinks…): its type comes
/// from <see cref="Factory.TypeOf"/>, and whatever it holds is reachable as child nodes.
/// </summary>
internal sealed class ElementNode : CompositeNode
{
    private readonly NodeType _type;
    internal ElementNode(OpenXmlElement xml, Document doc, NodeType type) : base(xml, doc) { _type = type; }
    public override NodeType NodeType => _type;
}
