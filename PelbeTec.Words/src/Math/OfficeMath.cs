using System.Linq;
using DocumentFormat.OpenXml;

namespace PelbeTec.Words.Math;

/// <summary>
/// Office Math node wrapping a captured <c>m:oMath</c> / <c>m:oMathPara</c> element.
/// </summary>
public sealed class OfficeMath : Node
{
    internal OfficeMath(OpenXmlElement xml, Document doc) : base(xml, doc) { }

    public override NodeType NodeType => NodeType.OfficeMath;

    /// <summary>A renderer for the math; it reports empty bounds (see <see cref="NodeRenderer"/>).</summary>
    public NodeRenderer GetMathRenderer() => new NodeRenderer();

    /// <summary>
    /// Falls back to "oMath" when no element is captured.
    /// </summary>
    public string MathObjectType => Xml?.LocalName ?? "oMath";
    /// <summary>
    /// Display means the element sits directly inside oMathPara. Every other parent counts as
    /// Inline.
    /// </summary>
    public string DisplayType => Xml?.Parent?.LocalName == "oMathPara" ? "Display" : "Inline";

    public NodeCollection GetChildNodes(NodeType type, bool isDeep)
    {
        // A deep search walks all descendants; a shallow one looks at direct children only.
        var all = isDeep ? Xml.Descendants() : Xml.ChildElements.Cast<OpenXmlElement>();
        var c = type == NodeType.Any
            ? all.Where(e => !Factory.IsProps(e))
            : all.Where(e => Factory.TypeOf(e) == type);
        // Only the shallow collection is tied to this element as its parent.
        return new NodeCollection(c.ToList(), Document, isDeep ? null : Xml);
    }
}
