using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace PelbeTec.Words;

/// <summary>Paragraph style surface. Ensures the paragraph has a paragraph-mark <c>rPr</c> and exposes a font
/// over a stand-in run that writes through to it.</summary>
public sealed class Style
{
  private readonly DocumentFormat.OpenXml.Wordprocessing.Paragraph _p;

  internal Style(DocumentFormat.OpenXml.Wordprocessing.Paragraph p) { _p = p; }

  /// <summary>Character properties over a stand-in run for the paragraph mark.</summary>
  public Font Font => new(MarkRun());

  private DocumentFormat.OpenXml.Wordprocessing.Run MarkRun()
  {
    var ppr = _p.ParagraphProperties ??= new ParagraphProperties();
    // The paragraph-mark rPr is created if absent, so merely reading Font adds it to the
    // paragraph.
    var mark = ppr.ParagraphMarkRunProperties ??= new ParagraphMarkRunProperties();
    // The returned run is new and holds a copy of the mark's properties; Font copies each change
    // back to the mark.
    return ShadowRun(mark);
  }

  // Builds a new stand-in Run over a copy of the mark's rPr, tagged as a paragraph-mark shadow.
  private static DocumentFormat.OpenXml.Wordprocessing.Run ShadowRun(ParagraphMarkRunProperties mark)
  {
    var r = new DocumentFormat.OpenXml.Wordprocessing.Run();
    var rPr = new RunProperties(mark.ChildElements.Select(c => c.CloneNode(true)));
    r.AppendChild(rPr);
    // Marks the run with an attribute named "st" in namespace "x" so it can be told apart from
    // real runs.
    r.SetAttribute(new OpenXmlAttribute("st", "mark", "x", "1")); // remember we're shadowing
    r.AddAnnotation(mark);
    return r;
  }
}
