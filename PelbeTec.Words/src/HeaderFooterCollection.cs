using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace PelbeTec.Words;

/// <summary>Collection over <see cref="Document"/>'s six standard header/footer positions. Resolves the
/// <c>r:id</c> attached to each <c>HeaderReference</c>/<c>FooterReference</c> inside <c>sectPr</c> to the
/// corresponding <see cref="Header"/>/<see cref="DocumentFormat.OpenXml.Wordprocessing.Footer"/> part.</summary>
public sealed class HeaderFooterCollection
{
  private readonly Document _doc;

  internal HeaderFooterCollection(Document doc) { _doc = doc; }

  public HeaderFooter? this[HeaderFooterType t]
  {
    get
    {
      var mainPart = _doc.Package.MainDocumentPart;
      if (mainPart == null) return null;
      // Without a main document part no header or footer can be resolved, so every position yields
      // null. A primary position with no default reference falls back to a part that no first or
      // even reference takes.
      return t switch
      {
        HeaderFooterType.HeaderPrimary => Wrap(HeaderBy(HeaderFooterValues.Default) ?? mainPart.HeaderParts.FirstOrDefault(h => h != HeaderBy(HeaderFooterValues.First) && h != HeaderBy(HeaderFooterValues.Even))),
        HeaderFooterType.HeaderFirst => Wrap(HeaderBy(HeaderFooterValues.First)),
        HeaderFooterType.HeaderEven => Wrap(HeaderBy(HeaderFooterValues.Even)),
        HeaderFooterType.FooterPrimary => Wrap(FooterBy(HeaderFooterValues.Default) ?? mainPart.FooterParts.FirstOrDefault(f => f != FooterBy(HeaderFooterValues.First) && f != FooterBy(HeaderFooterValues.Even))),
        HeaderFooterType.FooterFirst => Wrap(FooterBy(HeaderFooterValues.First)),
        HeaderFooterType.FooterEven => Wrap(FooterBy(HeaderFooterValues.Even)),
        _ => null
      };
    }
  }

  /// <summary>
  /// Positions that resolve to nothing are skipped, so the enumeration can be shorter than six
  /// entries or empty.
  /// </summary>
  public System.Collections.Generic.IEnumerator<HeaderFooter> GetEnumerator()
  {
    foreach (HeaderFooterType t in System.Enum.GetValues(typeof(HeaderFooterType)))
    {
      var hf = this[t];
      if (hf != null) yield return hf;
    }
  }

  public void LinkToPrevious(bool value) { /* no-op */ }
  public void LinkToPrevious(HeaderFooterType type) { /* no-op */ }
  public void LinkToPrevious(HeaderFooterType type, bool value) { /* no-op */ }

  private HeaderPart? HeaderBy(HeaderFooterValues type)
  {
    // A reference without a type attribute counts as the default type.
    foreach (var r in _doc.DocEl.Descendants<HeaderReference>()
        .Where(r => (r.Type?.Value ?? HeaderFooterValues.Default) == type))
    {
      // References with an empty id are skipped rather than passed to GetPartById.
      if (string.IsNullOrEmpty(r.Id?.Value)) continue;
      // The first reference that resolves to a header part wins; later duplicates of the same type
      // are ignored.
      if (_doc.Package.MainDocumentPart!.GetPartById(r.Id!.Value!) is HeaderPart h) return h;
    }
    return null;
  }
  private FooterPart? FooterBy(HeaderFooterValues type)
  {
    foreach (var r in _doc.DocEl.Descendants<FooterReference>()
        .Where(r => (r.Type?.Value ?? HeaderFooterValues.Default) == type))
    {
      if (string.IsNullOrEmpty(r.Id?.Value)) continue;
      if (_doc.Package.MainDocumentPart!.GetPartById(r.Id!.Value!) is FooterPart f) return f;
    }
    return null;
  }
  /// <summary>
  /// Parts with no root header element are treated as absent.
  /// </summary>
  private HeaderFooter? Wrap(HeaderPart? part) => part?.Header != null ? new HeaderFooter(_doc, part.Header) : null;
  private HeaderFooter? Wrap(FooterPart? part) => part?.Footer != null ? new HeaderFooter(_doc, part.Footer) : null;
}
