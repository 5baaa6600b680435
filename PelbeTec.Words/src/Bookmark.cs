using System.Linq;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace PelbeTec.Words;

public sealed class Bookmark
{
    private readonly BookmarkStart? _start;
    private readonly BookmarkEnd? _end;

    internal Bookmark(BookmarkStart? start, BookmarkEnd? end)
    {
        _start = start;
        _end = end;
    }

    public string Name
    {
        get => _start?.Name?.Value ?? "";
        set { if (_start != null) _start.Name = value; }
    }

    // The text between the bookmark's start and its end. Setting it replaces that whole text.
    public string Text
    {
        get
        {
            var sb = new StringBuilder();
            foreach (var el in Between())
            {
                foreach (var t in el.Descendants<Text>())
                    sb.Append(t.Text);
                // Descendants skips the element itself, so a bare Text sibling is added here.
                if (el is Text single)
                    sb.Append(single.Text);
            }
            return sb.ToString();
        }
        set
        {
            var parent = _start?.Parent;
            // A start with no parent gives nothing to replace, so the set is ignored.
            if (parent is null) return;

            // Takes the format of the first run held, so that the font and size are kept.
            RunProperties? props = null;
            foreach (var el in Between())
            {
                var run = el as DocumentFormat.OpenXml.Wordprocessing.Run ?? el.Descendants<DocumentFormat.OpenXml.Wordprocessing.Run>().FirstOrDefault();
                // The properties are cloned because the original run is removed below and an
                // element can have only one parent.
                if (run?.RunProperties is not null) { props = (RunProperties)run.RunProperties.CloneNode(true); break; }
            }

            // ToList takes a snapshot before removal, because Between walks the live sibling
            // chain.
            foreach (var el in Between().ToList())
                el.Remove();

            var newRun = new DocumentFormat.OpenXml.Wordprocessing.Run();
            if (props is not null) newRun.AppendChild(props);
            AppendTextWithBreaks(newRun, value ?? "");
            parent.InsertAfter(newRun, _start!);
        }
    }

    private System.Collections.Generic.IEnumerable<OpenXmlElement> Between()
    {
        if (_start?.Parent is null) yield break;

        OpenXmlElement? next;
        if (_end != null && _start.Parent == _end.Parent)
        {
            // The loop stops at the end marker when it shares the start's parent; a bookmark
            // crossing paragraphs of one body or cell is walked by the next branch, and any other
            // covers the rest of the start's paragraph.
            for (var cur = _start.NextSibling(); cur != null && cur != _end; cur = next)
            {
                // The next sibling is read before yielding so callers can remove the current
                // element without ending the walk.
                next = cur.NextSibling();
                yield return cur;
            }
        }
        else if (_start.Parent is DocumentFormat.OpenXml.Wordprocessing.Paragraph sp && _end?.Parent is DocumentFormat.OpenXml.Wordprocessing.Paragraph ep && sp.ElementsAfter().Contains(ep))
        {
            // The rest of the start's paragraph, the blocks between, then the end's paragraph up
            // to the end marker; that paragraph keeps its properties.
            foreach (var el in _start.ElementsAfter().Concat(sp.ElementsAfter().TakeWhile(b => b != ep))
                         .Concat(ep.ChildElements.TakeWhile(e => e != _end).Where(e => e is not ParagraphProperties)).ToList())
                yield return el;
        }
        else
        {
            for (var cur = _start.NextSibling(); cur != null; cur = next)
            {
                next = cur.NextSibling();
                yield return cur;
            }
        }
    }

    private static void AppendTextWithBreaks(DocumentFormat.OpenXml.Wordprocessing.Run run, string text)
    {
        // CRLF and vertical tab become LF, so "a\r\nb\vc" gives three lines joined by two breaks.
        var lines = text.Replace("\r\n", "\n").Replace('\v', '\n').Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            if (i > 0) run.AppendChild(new Break());
            // Preserve keeps leading and trailing spaces that Word would otherwise drop.
            run.AppendChild(new Text(lines[i]) { Space = SpaceProcessingModeValues.Preserve });
        }
    }
}
