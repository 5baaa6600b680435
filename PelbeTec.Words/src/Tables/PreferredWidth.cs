/*
 * Wraps Open XML table cells and tables with point-based formatting: widths, paddings and border
 * sizes given in points become twentieths of a point (dxa) or eighths of a point before being
 * written into the cell's or table's property element. CellFormat creates the cell's property
 * element on first write, BorderCollection builds on it, and each Border finds or creates one
 * side's border element whenever a setter runs. The table extensions replace whole border and
 * default-margin blocks instead of editing them.
 */
using DocumentFormat.OpenXml.Wordprocessing;
using PelbeTec.Words.Tables;

namespace PelbeTec.Words.Tables
{
    public sealed class PreferredWidth
    {
        /// <summary>
        /// Dxa holds twips and Pct holds fiftieths of a percent; IsPct picks which one a cell width
        /// uses.
        /// </summary>
        internal int Dxa; internal int Pct; internal bool IsPct;
        /// <summary>
        /// Points times 20 give twips, e.g. 12 pt becomes 240.
        /// </summary>
        public static PreferredWidth FromPoints(double pts) => new PreferredWidth { Dxa = (int)System.Math.Round(pts * 20) };
        /// <summary>
        /// Percent times 50 gives the pct unit, e.g. 50 % becomes 2500.
        /// </summary>
        public static PreferredWidth FromPercent(double pct) => new PreferredWidth { Pct = (int)System.Math.Round(pct * 50), IsPct = true };
    }

    public sealed class CellFormat
    {
        private readonly TableCell _c;
        internal CellFormat(TableCell c) { _c = c; }

        /// <summary>
        /// Created on first access and prepended so the property element comes before the cell's
        /// content; getters read the existing element without creating it.
        /// </summary>
        private TableCellProperties Tcpr => _c.TableCellProperties ??= _c.PrependChild(new TableCellProperties());

        public CellMerge HorizontalMerge
        {
            get
            {
                var m = _c.TableCellProperties?.HorizontalMerge;
                if (m == null) return CellMerge.None;
                // Only a Restart value means First; an hMerge with Continue or no value maps to
                // Previous.
                return m.Val != null && m.Val.Value == MergedCellValues.Restart ? CellMerge.First : CellMerge.Previous;
            }
            set
            {
                // Clearing first lets None remove the merge and keeps a cell from holding two
                // hMerge elements.
                Tcpr.RemoveAllChildren<HorizontalMerge>();
                if (value == CellMerge.None) return;
                Tcpr.HorizontalMerge = new HorizontalMerge { Val = value == CellMerge.First ? MergedCellValues.Restart : MergedCellValues.Continue };
            }
        }

        public double Width
        {
            get
            {
                var w = _c.TableCellProperties?.TableCellWidth?.Width;
                // The stored width is read as twips, e.g. "240" gives 12; a missing or non-numeric
                // width gives 0.
                return w != null && int.TryParse(w, out var v) ? v / 20d : 0;
            }
            // Points are rounded to whole twips, e.g. 10.03 pt becomes 201.
            set => Tcpr.TableCellWidth = new TableCellWidth { Type = TableWidthUnitValues.Dxa, Width = ((int)System.Math.Round(value * 20)).ToString() };
        }

        public PreferredWidth? PreferredWidth
        {
            get => null;
            set
            {
                if (value == null) return;
                var pr = Tcpr;
                // Replaces any existing cell width, writing pct or dxa units according to IsPct.
                pr.TableCellWidth = value.IsPct ? new TableCellWidth { Type = TableWidthUnitValues.Pct, Width = value.Pct.ToString() } : new TableCellWidth { Type = TableWidthUnitValues.Dxa, Width = value.Dxa.ToString() };
            }
        }

        public CellVerticalAlignment VerticalAlignment
        {
            get => CellVerticalAlignment.Top;
            set
            {
                var pr = Tcpr;
                pr.TableCellVerticalAlignment = new TableCellVerticalAlignment
                {
                    Val = value switch { CellVerticalAlignment.Bottom => TableVerticalAlignmentValues.Bottom, CellVerticalAlignment.Center => TableVerticalAlignmentValues.Center, _ => TableVerticalAlignmentValues.Top }
                };
            }
        }

        public CellMerge VerticalMerge
        {
            get
            {
                var m = _c.TableCellProperties?.VerticalMerge;
                if (m == null) return CellMerge.None;
                // As with horizontal merges, a vMerge with no value continues the cell above.
                return m.Val != null && m.Val.Value == MergedCellValues.Restart ? CellMerge.First : CellMerge.Previous;
            }
            set
            {
                if (value == CellMerge.First) Tcpr.VerticalMerge = new VerticalMerge { Val = MergedCellValues.Restart };
                else if (value == CellMerge.Previous) Tcpr.VerticalMerge = new VerticalMerge { Val = MergedCellValues.Continue };
            }
        }

        /// <summary>
        /// A new collection is built on each access over the same property element, so edits go
        /// straight to the cell.
        /// </summary>
        public BorderCollection Borders => new BorderCollection(Tcpr);

        public void SetPaddings(double left, double top, double right, double bottom)
        {
            var pr = Tcpr;
            // The margins are built in top, left, bottom, right order, whatever the parameter
            // order, and replace any earlier cell margins.
            pr.TableCellMargin = new TableCellMargin(
                new TopMargin { Type = TableWidthUnitValues.Dxa, Width = Pt20(top) },
                new LeftMargin { Type = TableWidthUnitValues.Dxa, Width = Pt20(left) },
                new BottomMargin { Type = TableWidthUnitValues.Dxa, Width = Pt20(bottom) },
                new RightMargin { Type = TableWidthUnitValues.Dxa, Width = Pt20(right) });
        }

        private static string Pt20(double pt) => ((int)System.Math.Round(pt * 20)).ToString();
    }

    public sealed class RowFormat
    {
        internal RowFormat(TableRow r) { }
        public double Height { get; set; }
    }

    public sealed class BorderCollection
    {
        private readonly TableCellProperties _tcpr;
        internal BorderCollection(TableCellProperties tcpr) { _tcpr = tcpr; }

        public Border this[WdBorderType t] => new Border(this, t);

        /// <summary>
        /// Applies the style to every WdBorderType value; each one resolves to the top, left,
        /// bottom or right element as Border maps it.
        /// </summary>
        public LineStyle LineStyle { set { foreach (WdBorderType b in System.Enum.GetValues(typeof(WdBorderType))) this[b].LineStyle = value; } }
        public double LineWidth { set { foreach (WdBorderType b in System.Enum.GetValues(typeof(WdBorderType))) this[b].LineWidth = value; } }

        /// <summary>
        /// Creates the cell's borders element on first use and stores it in the cell properties.
        /// </summary>
        internal TableCellBorders Bds => _tcpr.TableCellBorders ??= new TableCellBorders();
    }

    public sealed class Border
    {
        private readonly BorderCollection _c;
        private readonly WdBorderType _t;
        internal Border(BorderCollection c, WdBorderType t) { _c = c; _t = t; }

        private BorderType El()
        {
            // A missing side is first created as a single line of size 4, which is half a point in
            // eighths of a point.
            var bds = _c.Bds;
            return _t switch
            {
                WdBorderType.wdBorderTop => bds.TopBorder ??= new TopBorder { Val = BorderValues.Single, Size = 4 },
                WdBorderType.wdBorderLeft => bds.LeftBorder ??= new LeftBorder { Val = BorderValues.Single, Size = 4 },
                WdBorderType.wdBorderBottom => bds.BottomBorder ??= new BottomBorder { Val = BorderValues.Single, Size = 4 },
                _ => bds.RightBorder ??= new RightBorder { Val = BorderValues.Single, Size = 4 },
            };
        }

        /// <summary>
        /// None clears the line; every other style is written as a single line.
        /// </summary>
        public LineStyle LineStyle { set => El().Val = value == LineStyle.None ? BorderValues.None : BorderValues.Single; }
        /// <summary>
        /// Width is stored in eighths of a point with a floor of 1, e.g. 0.75 pt gives 6 and 0.05
        /// pt gives 1.
        /// </summary>
        public double LineWidth { set => El().Size = (uint)System.Math.Max(1, System.Math.Round(value * 8)); }
    }

    public static class TableExtensions
    {
        public static void SetBorders(this Table table, LineStyle style, double widthPt, System.Drawing.Color color)
        {
            // Returns without change when the table is null or wraps no Wordprocessing table
            // element.
            if (table?.Xml is not DocumentFormat.OpenXml.Wordprocessing.Table t) return;
            var tblPr = t.GetFirstChild<TableProperties>() ?? t.PrependChild(new TableProperties());
            // Old table borders are removed first, so None leaves the table without a border
            // block.
            tblPr.RemoveAllChildren<TableBorders>();
            if (style == LineStyle.None) return;
            // Styles other than Double, Dotted and Dashed map to a single line.
            var val = style switch { LineStyle.Double => BorderValues.Double, LineStyle.Dotted => BorderValues.Dotted, LineStyle.Dashed => BorderValues.Dashed, _ => BorderValues.Single };
            uint sz = (uint)System.Math.Max(1, System.Math.Round(widthPt * 8));
            // Color becomes a six-digit RGB hex string with alpha dropped, e.g. pure red gives
            // "FF0000".
            string hex = $"{color.R:X2}{color.G:X2}{color.B:X2}";
            // Builds each of the six edges with the same style, size and color.
            BorderType B<T>() where T : BorderType, new() => new T { Val = val, Size = sz, Color = hex };
            tblPr.TableBorders = new TableBorders(B<TopBorder>(), B<LeftBorder>(), B<BottomBorder>(), B<RightBorder>(), B<InsideHorizontalBorder>(), B<InsideVerticalBorder>());
        }

        /// <summary>
        /// The default of 108 twips is 5.4 pt of left and right padding; top and bottom are set to
        /// zero.
        /// </summary>
        public static void SetDefaultCellMargins(this Table table, int leftRightTwips = 108)
        {
            if (table?.Xml is not DocumentFormat.OpenXml.Wordprocessing.Table t) return;
            var tblPr = t.GetFirstChild<TableProperties>();
            if (tblPr == null) tblPr = t.PrependChild(new TableProperties());
            tblPr.RemoveAllChildren<TableCellMarginDefault>();
            tblPr.TableCellMarginDefault = new TableCellMarginDefault(
                new TopMargin { Type = TableWidthUnitValues.Dxa, Width = "0" },
                new TableCellLeftMargin { Type = TableWidthValues.Dxa, Width = (short)leftRightTwips },
                new BottomMargin { Type = TableWidthUnitValues.Dxa, Width = "0" },
                new TableCellRightMargin { Type = TableWidthValues.Dxa, Width = (short)leftRightTwips });
        }
    }
}
