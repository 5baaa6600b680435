using DocumentFormat.OpenXml.Wordprocessing;
using PelbeTec.Words.Replacing;
using PelbeTec.Words;
using Table = DocumentFormat.OpenXml.Wordprocessing.Table;

namespace PelbeTec.Words.Tables;
    /// <summary>
    /// Wraps a w:tc; CellFormat builds a new wrapper over the same element each time.
    /// </summary>
    public sealed class Cell : CompositeNode
    {
        public Cell(Document doc) : base(new TableCell(), doc) {}
        internal Cell(TableCell c, Document doc) : base(c, doc) {}
        public override NodeType NodeType => NodeType.Cell;

    public CellFormat CellFormat => new((TableCell)Xml);

    /// <summary>The cell's first paragraph, or null when it holds none.</summary>
    public Paragraph FirstParagraph => Paragraphs.FirstOrDefault();

    /// <summary>The paragraphs directly in the cell, in order; nested tables are not entered.</summary>
    public IEnumerable<Paragraph> Paragraphs =>
        Xml.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().ToList().Select(p => new Paragraph(p, Document));

    public Row ParentRow => Xml.Parent is TableRow r ? new Row(r, Document) : null;
}
