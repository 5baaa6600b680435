/*
 * Live view over one row's TableCell children. Count and the indexer re-scan the XML on every
 * call. Each read wraps the element in a fresh Cell, so two reads give different wrappers for the
 * same cell.
 */
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml.Wordprocessing;
using PelbeTec.Words.Replacing;
using Table = DocumentFormat.OpenXml.Wordprocessing.Table;

namespace PelbeTec.Words.Tables;

public sealed class CellCollection : IEnumerable<Cell>
{
    private readonly TableRow _r;
    private readonly Document _doc;
    internal CellCollection(TableRow r, Document doc){_r=r;_doc=doc;}

    public int Count => _r.Elements<TableCell>().Count();
    public Cell this[int i] => new(_r.Elements<TableCell>().ElementAt(i),_doc);
    public void Add(Cell c)
    {
        var xml = c.Xml;
        // Detaching first lets a cell from another row be moved here, because AppendChild rejects
        // an element that still has a parent.
        if (xml.Parent != null) xml.Remove();

        _r.AppendChild(xml);
    }
    /// <summary>
    /// The ToList snapshot keeps iteration valid if cells are added or removed inside the loop.
    /// </summary>
    public IEnumerator<Cell> GetEnumerator(){ foreach(var xc in _r.Elements<TableCell>().ToList()) yield return new Cell(xc,_doc); }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()=>GetEnumerator();
}
