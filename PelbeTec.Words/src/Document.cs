using System.IO;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using PelbeTec.Ooxml.Html;
using PelbeTec.Words.Loading;
using WP = DocumentFormat.OpenXml.Wordprocessing;

namespace PelbeTec.Words;

/// <summary>
/// A Word document held in memory: the package is read into an expandable memory stream and stays
/// open there, so the file it came from is free to be overwritten by <see cref="Save"/>.
/// </summary>
public sealed class Document : CompositeNode
{
    /// <summary>A new document with one empty paragraph and an A4 page.</summary>
    public Document() : this(CreateEmpty()) { }

    /// <summary>Opens a .docx file (RTF and HTML files are recognised by their content too).</summary>
    public Document(string fileName) : this(Load(File.ReadAllBytes(fileName), LoadFormat.Auto, null)) { }

    /// <summary>Reads a .docx package, RTF or HTML from the stream's current position.</summary>
    public Document(Stream stream) : this(stream, null) { }

    /// <summary>As <see cref="Document(Stream)"/>, taking the format and text encoding from the options.</summary>
    public Document(Stream stream, LoadOptions loadOptions)
        : this(Load(ReadAll(stream), loadOptions?.LoadFormat ?? LoadFormat.Auto, loadOptions?.Encoding)) { }

    private Document(WordprocessingDocument package) : base(package.MainDocumentPart!.Document, null)
    {
        Package = package;
    }

    public override NodeType NodeType => NodeType.Document;

    internal WordprocessingDocument Package { get; }
    /// <summary>The w:document root element.</summary>
    internal OpenXmlElement DocEl => Xml;
    internal WP.Body BodyEl => ((WP.Document)Xml).Body ??= new WP.Body();

    public SectionCollection Sections => new(this);
    public Section FirstSection => Sections[0];
    public Section LastSection { get { var s = Sections; return s[s.Count - 1]; } }
    public StyleCollection Styles => new(this);

    /// <summary>The body plus every header and footer.</summary>
    public override Range Range => new(this);

    /// <summary>
    /// A copy of a node from this or another document, made fit for this document: images, header
    /// parts, list numbering and (unless the mode is Raw) the styles it uses are brought across.
    /// The copy is not placed anywhere yet.
    /// </summary>
    public Node ImportNode(Node srcNode, bool isImportChildren, ImportFormatMode importFormatMode)
    {
        var xml = Importer.Import(srcNode.Xml, isImportChildren, srcNode.Document?.Package?.MainDocumentPart,
            Package.MainDocumentPart, importFormatMode);
        return Factory.Wrap(xml, this);
    }

    /// <summary>
    /// Appends the source's body as new sections: this document's last section is closed by a
    /// paragraph-level section break carrying its properties, and the source's closing section
    /// properties become this document's.
    /// </summary>
    public void AppendDocument(Document srcDoc, ImportFormatMode importFormatMode)
    {
        var body = BodyEl;
        var own = body.Elements<WP.SectionProperties>().LastOrDefault();
        if (own != null)
        {
            own.Remove();
            // The last paragraph takes the break unless it already ends a section.
            var holder = body.ChildElements.LastOrDefault() as WP.Paragraph;
            if (holder == null || holder.ParagraphProperties?.SectionProperties != null)
                holder = body.AppendChild(new WP.Paragraph());
            var pPr = holder.ParagraphProperties ??= new WP.ParagraphProperties();
            pPr.SectionProperties = own;
        }
        var srcMain = srcDoc.Package.MainDocumentPart;
        foreach (var child in srcDoc.BodyEl.ChildElements.ToList())
            body.AppendChild(Importer.Import(child, true, srcMain, Package.MainDocumentPart, importFormatMode));
    }

    /// <summary>
    /// There is no layout here to compute field results, so every field in the body, headers and
    /// footers is marked dirty and Word recalculates it when the file is opened.
    /// </summary>
    public void UpdateFields()
    {
        var main = Package.MainDocumentPart!;
        var roots = new OpenXmlElement[] { Xml }
            .Concat(main.HeaderParts.Select(h => (OpenXmlElement)h.Header))
            .Concat(main.FooterParts.Select(f => (OpenXmlElement)f.Footer))
            .Where(r => r != null);
        foreach (var root in roots)
        {
            foreach (var fc in root.Descendants<WP.FieldChar>().Where(f => f.FieldCharType?.Value == WP.FieldCharValues.Begin))
                fc.Dirty = true;
            foreach (var fs in root.Descendants<WP.SimpleField>())
                fs.Dirty = true;
        }
    }

    /// <summary>Writes the document as a .docx package, replacing any file at the path.</summary>
    public void Save(string fileName)
    {
        using var fs = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite);
        using (Package.Clone(fs)) { }
    }

    private static byte[] ReadAll(Stream stream)
    {
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    private static WordprocessingDocument CreateEmpty()
    {
        var pkg = WordprocessingDocument.Create(new MemoryStream(), WordprocessingDocumentType.Document);
        var main = pkg.AddMainDocumentPart();
        main.Document = new WP.Document(new WP.Body(
            new WP.Paragraph(),
            new WP.SectionProperties(
                new WP.PageSize { Width = 11906U, Height = 16838U },
                new WP.PageMargin { Top = 1440, Bottom = 1440, Left = 1440U, Right = 1440U, Header = 720U, Footer = 720U, Gutter = 0U })));
        return pkg;
    }

    /// <summary>
    /// Auto tells the format by the content: a zip is a .docx package, "{\rtf" is RTF, and anything
    /// else is read as HTML. RTF goes to HTML through RtfPipe, and HTML to a package through the
    /// HTML converter.
    /// </summary>
    private static WordprocessingDocument Load(byte[] bytes, LoadFormat format, Encoding? encoding)
    {
        if (format == LoadFormat.Auto)
        {
            var head = Encoding.ASCII.GetString(bytes, 0, System.Math.Min(bytes.Length, 64)).TrimStart('\uFEFF', ' ', '\t', '\r', '\n', '?');
            if (bytes.Length >= 2 && bytes[0] == 'P' && bytes[1] == 'K') format = LoadFormat.Docx;
            else if (bytes.Length >= 2 && bytes[0] == 0xD0 && bytes[1] == 0xCF) format = LoadFormat.Doc;
            else if (head.StartsWith("{\\rtf", System.StringComparison.Ordinal)) format = LoadFormat.Rtf;
            else format = LoadFormat.Html;
        }
        switch (format)
        {
            case LoadFormat.Docx:
            {
                // The stream is expandable (not wrapped around the array) so the package can grow.
                var ms = new MemoryStream();
                ms.Write(bytes, 0, bytes.Length);
                ms.Position = 0;
                return WordprocessingDocument.Open(ms, true);
            }
            case LoadFormat.Rtf:
            {
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                using var reader = new StreamReader(new MemoryStream(bytes), encoding ?? Encoding.UTF8);
                string html = RtfPipe.Rtf.ToHtml(reader.ReadToEnd());
                return Load(HtmlToWordHelper.ToDocx(html, true, true), LoadFormat.Docx, null);
            }
            case LoadFormat.Html:
            {
                using var reader = new StreamReader(new MemoryStream(bytes), encoding ?? Encoding.UTF8);
                return Load(HtmlToWordHelper.ToDocx(reader.ReadToEnd(), true, true), LoadFormat.Docx, null);
            }
            default:
                throw new System.NotSupportedException("Only .docx, RTF and HTML documents can be opened, not " + format + ".");
        }
    }
}
