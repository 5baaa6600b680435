/*
 * Wraps one header or footer element: only one of the two fields is set, depending on the
 * constructor used, and Range is built over whichever is present.
 */
using DocumentFormat.OpenXml.Wordprocessing;

namespace PelbeTec.Words;

/// <summary>Wraps an OOXML header or footer. Returned by <see cref="HeaderFooterCollection"/>.</summary>
public sealed class HeaderFooter
{
  private readonly Document _doc;
  private readonly Header? _header;
  private readonly DocumentFormat.OpenXml.Wordprocessing.Footer? _footer;

  internal HeaderFooter(Document doc, Header header) { _doc = doc; _header = header; }
  internal HeaderFooter(Document doc, DocumentFormat.OpenXml.Wordprocessing.Footer footer) { _doc = doc; _footer = footer; }

  public Range Range => new(_header ?? (DocumentFormat.OpenXml.OpenXmlElement?)_footer, _doc);
  /// <summary>
  /// Kept only on this object and defaults to true; nothing here writes it to the document.
  /// </summary>
  public bool IsLinkedToPrevious { get; set; } = true;
}
