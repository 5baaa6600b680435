using WP = DocumentFormat.OpenXml.Wordprocessing;

namespace PelbeTec.Words;

/// <summary>Wraps a w:p; runs, formatting and numbering are fresh views over the element on each access.</summary>
public sealed class Paragraph : CompositeNode
{
    public Paragraph(Document doc) : base(new WP.Paragraph(), doc) { }
    internal Paragraph(WP.Paragraph p, Document doc) : base(p, doc) { }

    public override NodeType NodeType => NodeType.Paragraph;

    public RunCollection Runs => new((WP.Paragraph)Xml, Document);
    public ParagraphFormat ParagraphFormat => new((WP.Paragraph)Xml);
    public ListFormat ListFormat => new((WP.Paragraph)Xml, Document);
    public bool IsListItem => ListFormat.IsListItem;
}
