using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Drawing.Wordprocessing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Vml;
using DocumentFormat.OpenXml.Vml.Office;

namespace PelbeTec.Words.Drawing;

/// <summary>
/// Drawn object node (DrawingML anchor/inline or legacy VML).
/// </summary>
public sealed class Shape : Node
{
    internal Shape(OpenXmlElement xml, Document doc) : base(xml, doc) { }

    public override NodeType NodeType => NodeType.Shape;

    /// <summary>True if this shape element contains binary image data.</summary>
    public bool HasImage =>
        Xml.Descendants<Blip>().Any()                                   // DrawingML
        || Xml.Descendants<DocumentFormat.OpenXml.Vml.ImageData>().Any(); // VML (legacy)

    /// <summary>Image when it carries bitmap data, else TextBox.</summary>
    public ShapeType ShapeType => HasImage ? ShapeType.Image : ShapeType.TextBox;

    /// <summary>VML OLE object payload; null when the shape holds none.</summary>
    public OleFormat OleFormat
    {
        get
        {
            var ole = Xml.Descendants<OleObject>().FirstOrDefault();
            return ole != null ? new OleFormat(ole, Document) : null;
        }
    }

    /// <summary>Image data from VML <c>v:imagedata</c> and/or a DrawingML blip; null when neither exists.</summary>
    public ImageData ImageData
    {
        get
        {
            var imageData = Xml.Descendants<DocumentFormat.OpenXml.Vml.ImageData>().FirstOrDefault();
            var blip = Xml.Descendants<Blip>().FirstOrDefault();
            // Either part may be null inside ImageData when only one of the two forms is present.
            return imageData != null || blip != null ? new ImageData(imageData, blip, Document) : null;
        }
    }

    /// <summary>Point-space bounds — DrawingML EMU→pt, VML style pt→pt.</summary>
    public RectangleF BoundsInPoints
    {
        get
        {
            var ext = Xml.Descendants<DocumentFormat.OpenXml.Drawing.Wordprocessing.Extent>().FirstOrDefault();
            if (ext != null && ext.Cx != null && ext.Cy != null)
                return new RectangleF(0, 0, (float)(ext.Cx / 12700d), (float)(ext.Cy / 12700d));
            // The element itself may be the VML shape, or the shape may be nested inside it.
            var vml = Xml as DocumentFormat.OpenXml.Vml.Shape ?? Xml.Descendants<DocumentFormat.OpenXml.Vml.Shape>().FirstOrDefault();
            string style = vml?.Style?.Value;
            if (style != null)
                return new RectangleF(0, 0, StylePt(style, "width"), StylePt(style, "height"));
            return RectangleF.Empty;
        }
    }

    /// <summary>Requested display size in points. Not serialized.</summary>
    public double Width { get; set; }
    public double Height { get; set; }

    /// <summary>
    /// Reads "key: N pt" from a VML style string. Other units and a missing key give 0. For
    /// example, "width:72pt" gives 72.
    /// </summary>
    private static float StylePt(string style, string key)
    {
        var m = Regex.Match(style, key + @"\s*:\s*([0-9.]+)\s*pt", RegexOptions.IgnoreCase);
        return m.Success && float.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
    }
}
