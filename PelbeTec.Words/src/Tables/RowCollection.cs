/*
 * Live view over a table's TableRow children. Each read re-scans the XML and returns a fresh Row
 * wrapper. Add moves a row's element to the end of this table.
 */
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml.Wordprocessing;
using PelbeTec.Words.Replacing;
using WTable = DocumentFormat.OpenXml.Wordprocessing.Table;

namespace PelbeTec.Words.Tables;

public sealed class RowCollection : IEnumerable<Row>
{
    private readonly WTable _t;
    private readonly Document _doc;
    internal RowCollection(WTable t, Document doc){_t=t;_doc=doc;}

    public int Count => _t.Elements<TableRow>().Count();
    public Row this[int i] => new(_t.Elements<TableRow>().ElementAt(i),_doc);
    public void Add(Row r)
    {
        var xml = r.Xml;                      // OpenXmlElement
        // Detaching first lets a row from another table be moved. AppendChild rejects an element
        // that still has a parent.
        if (xml.Parent != null) xml.Remove(); // safe detach

        _t.AppendChild(xml);
    }
    /// <summary>
    /// Snapshotting with ToList keeps enumeration valid when rows are added or removed inside the
    /// loop.
    /// </summary>
    public IEnumerator<Row> GetEnumerator(){ foreach(var xr in _t.Elements<TableRow>().ToList()) yield return new Row(xr,_doc); }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()=>GetEnumerator();
}
