/*
 * Wraps a word-processing run and the paragraph's collection of runs. Run exposes its text by
 * mapping text, tab and break children to a plain string and back, leaving other children such as
 * properties or drawings in place. RunCollection is a live view over a paragraph's direct run
 * children; every access re-queries the XML and builds new Run wrappers, and adding or inserting
 * moves the underlying element out of its current parent.
 */
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace PelbeTec.Words;

public sealed class Run : Node
{
    public Run(Document doc) : base(MakeRun(""), doc) { }
    public Run(Document doc, string text) : base(MakeRun(text), doc) { }
    internal Run(DocumentFormat.OpenXml.Wordprocessing.Run r, Document doc) : base(r, doc) { }

    public override NodeType NodeType => NodeType.Run;

    private static DocumentFormat.OpenXml.Wordprocessing.Run MakeRun(string text)
    {
        var r = new DocumentFormat.OpenXml.Wordprocessing.Run();
        WriteText(r, text);
        return r;
    }

    public string Text
    {
        get
        {
            var sb = new StringBuilder();
            // Only these element kinds contribute; both Break and CarriageReturn read as '\n', so
            // a carriage return comes back as a Break after a set.
            foreach (var child in Xml.ChildElements)
            {
                if (child is Text t) sb.Append(t.Text);
                else if (child is TabChar) sb.Append('\t');
                else if (child is Break or CarriageReturn) sb.Append('\n');
            }
            return sb.ToString();
        }
        set => WriteText((DocumentFormat.OpenXml.Wordprocessing.Run)Xml, value);
    }

    /// <summary>
    /// Removes just the text-bearing children and appends the new ones at the end, so "a\tb\n"
    /// becomes Text "a", TabChar, Text "b", Break. Space is preserved so leading and trailing
    /// blanks survive. Null is treated as empty.
    /// </summary>
    private static void WriteText(DocumentFormat.OpenXml.Wordprocessing.Run r, string? value)
    {
        foreach (var c in r.ChildElements.Where(c => c is DocumentFormat.OpenXml.Wordprocessing.Text or TabChar or Break or CarriageReturn).ToList())
            c.Remove();
        var buf = new StringBuilder();
        void Flush() { if (buf.Length > 0) { r.AppendChild(new Text(buf.ToString()) { Space = SpaceProcessingModeValues.Preserve }); buf.Clear(); } }
        foreach (char ch in value ?? "")
        {
            if (ch == '\t') { Flush(); r.AppendChild(new TabChar()); }
            else if (ch == '\n') { Flush(); r.AppendChild(new Break()); }
            else buf.Append(ch);
        }
        Flush();
    }

    public Font Font => new((DocumentFormat.OpenXml.Wordprocessing.Run)Xml);

    /// <summary>
    /// Searches all descendants, so a drawing nested at any depth counts.
    /// </summary>
    public bool HasShape => Xml.Descendants()
        .Any(e => e is DocumentFormat.OpenXml.Wordprocessing.Drawing or Picture or EmbeddedObject);
}

public sealed class RunCollection : System.Collections.Generic.IEnumerable<Run>
{
    private readonly DocumentFormat.OpenXml.Wordprocessing.Paragraph _p;
    private readonly Document _doc;
    internal RunCollection(DocumentFormat.OpenXml.Wordprocessing.Paragraph p, Document doc) { _p = p; _doc = doc; }

    /// <summary>
    /// Only direct run children of the paragraph are counted, not runs nested inside other
    /// elements.
    /// </summary>
    public int Count => _p.Elements<DocumentFormat.OpenXml.Wordprocessing.Run>().Count();
    /// <summary>
    /// An out-of-range index throws from ElementAt; each call returns a new wrapper.
    /// </summary>
    public Run this[int i] => new(_p.Elements<DocumentFormat.OpenXml.Wordprocessing.Run>().ElementAt(i), _doc);

    /// <summary>
    /// Detaching first lets a run that already sits in another paragraph be moved here.
    /// </summary>
    public void Add(Run r) => _p.AppendChild((DocumentFormat.OpenXml.Wordprocessing.Run)Detach(r.Xml));
    public void Clear() => _p.RemoveAllChildren<DocumentFormat.OpenXml.Wordprocessing.Run>();

    public void Insert(int index, Run r)
    {
        var list = _p.Elements<DocumentFormat.OpenXml.Wordprocessing.Run>().ToList();
        var newEl = (DocumentFormat.OpenXml.Wordprocessing.Run)Detach(r.Xml);
        // A negative index or one at or past the end appends instead of throwing.
        if (index >= 0 && index < list.Count)
            list[index].InsertBeforeSelf(newEl);
        else
            _p.AppendChild(newEl);
    }

    private static DocumentFormat.OpenXml.OpenXmlElement Detach(DocumentFormat.OpenXml.OpenXmlElement e)
    {
        if (e.Parent != null) e.Remove();
        return e;
    }

    public System.Collections.Generic.IEnumerator<Run> GetEnumerator()
    {
        // The element list is copied before yielding, so the paragraph can be changed inside the
        // loop without disturbing iteration.
        foreach (var x in _p.Elements<DocumentFormat.OpenXml.Wordprocessing.Run>().ToList())
            yield return new Run(x, _doc);
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
