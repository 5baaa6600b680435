/*
 * Wraps one TableRow. Cells and RowFormat build new wrappers over the same element on each access,
 * so edits land directly in the row's XML.
 */
using DocumentFormat.OpenXml.Wordprocessing;
using PelbeTec.Words.Replacing;
using PelbeTec.Words;
using Table = DocumentFormat.OpenXml.Wordprocessing.Table;

namespace PelbeTec.Words.Tables;

public sealed class Row : CompositeNode
{
    public Row(Document doc) : base(new TableRow(), doc) {}
    internal Row(TableRow r, Document doc) : base(r, doc) {}
    public override NodeType NodeType => NodeType.Row;

    public CellCollection Cells => new((TableRow)Xml, Document);
    public RowFormat RowFormat => new((TableRow)Xml);

    public Cell? FirstCell => Cells.Count > 0 ? Cells[0] : null;
    /// <summary>
    /// Cells[^1] becomes Cells[Count - 1] through Count and the int indexer. The empty check avoids
    /// ElementAt throwing.
    /// </summary>
    public Cell? LastCell => Cells.Count > 0 ? Cells[^1] : null;
}
