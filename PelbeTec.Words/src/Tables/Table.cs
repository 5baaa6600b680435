/*
 * Wraps a Word table element, reading rows through RowCollection and writing width and left indent
 * into the table's properties element. That element comes from Tblpr, which prepends a new empty
 * one when none exists, so later writes share one element placed first in the table.
 */
using System;
using DocumentFormat.OpenXml.Wordprocessing;
using PelbeTec.Words;
using PelbeTec.Words.Replacing;
using WTable = DocumentFormat.OpenXml.Wordprocessing.Table;

namespace PelbeTec.Words.Tables;

public sealed class Table : CompositeNode
{
    public Table(Document doc) : base(new WTable(), doc) {}
    internal Table(WTable t, Document doc) : base(t, doc) {}
    public override NodeType NodeType => NodeType.Table;

    /*---------------- collections ----------------*/
    public RowCollection   Rows      => new((WTable)Xml, Document);
    public Row? FirstRow => Rows.Count > 0 ? Rows[0] : null;
    public Row? LastRow => Rows.Count > 0 ? Rows[^1] : null;

    /*---------------- helpers ----------------*/
    private TableProperties Tblpr =>
        Xml.GetFirstChild<TableProperties>() ??
        Xml.PrependChild(new TableProperties());

    public PreferredWidth? PreferredWidth
    {
        get { return null; }
        set
        {
            // Null leaves any existing width in place instead of clearing it.
            if (value is null) return;

            var props = Tblpr;

            // IsPct picks both the unit and the matching number, and either branch replaces any
            // earlier table width.
            if (!value.IsPct)                      // fixed width
            {
                props.TableWidth = new TableWidth
                {
                    Type  = TableWidthUnitValues.Dxa,
                    Width = (value.Dxa).ToString()
                };
            }
            else                                   // percentage
            {
                props.TableWidth = new TableWidth
                {
                    Type  = TableWidthUnitValues.Pct,
                    Width = (value.Pct).ToString()
                };
            }
        }
    }

    /// <summary>
    /// Table‑level left indent (points).
    /// Backed by <c>w:tblInd</c> in dxa (twips). 1 pt = 20 dxa.
    /// </summary>
    public double LeftIndent
    {
        get
        {
            // Reading also goes through Tblpr, so just getting the indent may add an empty
            // properties element.
            var width = Tblpr.TableIndentation?.Width;
            if (width is null) return 0;                 // no indent element = 0 pt
            // Example: 720 dxa gives 720 / 20.0 = 36 pt.
            return (int)width / 20.0;                    // dxa→pt
        }
        set
        {
            // Rounds to whole twips: 10.03 pt gives 200.6, stored as 201, then read back as 10.05
            // pt.
            Tblpr.TableIndentation = new TableIndentation
            {
                Type  = TableWidthUnitValues.Dxa,
                Width = (int)System.Math.Round(value*20)
            };
        }
    }
}
