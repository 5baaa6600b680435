using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml;
using WP = DocumentFormat.OpenXml.Wordprocessing;

namespace PelbeTec.Words;

/// <summary>
/// The w:body, either whole or limited to one section's span of blocks.
/// </summary>
public sealed class Body : CompositeNode
{
    /// <summary>
    /// The blocks of one section, or null for the whole body.
    /// </summary>
    private readonly HashSet<OpenXmlElement>? _sectionNodes;

    internal Body(WP.Body body, Document doc, List<OpenXmlElement>? sectionNodes) : base(body, doc)
    {
        // A span holding every block is the whole body, which is then read live.
        if (sectionNodes != null && body.ChildElements.Any(e => !Factory.IsProps(e) && !sectionNodes.Contains(e)))
            _sectionNodes = new HashSet<OpenXmlElement>(sectionNodes);
    }

    public override NodeType NodeType => NodeType.Body;

    /// <summary>A section's body lists the blocks of its span that are still in the body, in their current order.</summary>
    internal override IEnumerable<OpenXmlElement> ChildXml =>
        _sectionNodes == null ? base.ChildXml : base.ChildXml.Where(_sectionNodes.Contains);

    internal override void AppendOwnText(System.Text.StringBuilder sb)
    {
        foreach (var e in ChildXml) AppendText(e, sb);
    }

    /// <summary>
    /// Adds the node at the end of the section: ahead of the body's closing section properties,
    /// or, for an earlier section, ahead of the paragraph carrying its section break.
    /// </summary>
    public override Node AppendChild(Node newChild)
    {
        var x = Detach(newChild.Xml);
        var last = _sectionNodes == null ? null : ChildXml.LastOrDefault();
        if (last is WP.Paragraph p && p.ParagraphProperties?.SectionProperties != null) last.InsertBeforeSelf(x);
        else if (last != null) last.InsertAfterSelf(x);
        else AppendBlock(Xml, x);
        _sectionNodes?.Add(x);
        return newChild;
    }
}
