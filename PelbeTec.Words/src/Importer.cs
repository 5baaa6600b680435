/*
 * Clones an OpenXML element and, when it moves between two different main document parts, makes
 * what the clone points at resolve in the destination. Relationship ids of pictures, embedded
 * objects, header/footer references and hyperlinks are re-created there through CopyPart and
 * CopyChildParts. List numbering ids are mapped to an equivalent or newly added definition through
 * CopyNumbering, ResolveAbstract and Signature. Referenced styles the destination lacks are
 * copied. Only the clone and destination parts are edited; the source element and source document
 * are only read, and copy failures are swallowed rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Vml.Office;
using DocumentFormat.OpenXml.Wordprocessing;

namespace PelbeTec.Words;

/// <summary>
/// Style & asset IMPORTER for transplanting content between .docx files.
/// Operates on DocumentFormat.OpenXml elements/parts.
/// </summary>
internal static class Importer
{
    /// <summary>
    /// Clone an element; when source and destination documents differ, re-point
    /// rels into the destination, rebind list numbering and, unless the mode is
    /// Raw, copy missing styles.
    /// </summary>
    public static OpenXmlElement Import(OpenXmlElement srcXml, bool deep, MainDocumentPart? srcMain, MainDocumentPart? dstMain, ImportFormatMode mode)
    {
        // The remaps below rewrite this copy, never srcXml; with deep false only the element
        // itself is copied, so only the checks that include the root element itself can still find
        // anything.
        OpenXmlElement xml = srcXml.CloneNode(deep);

        // ReferenceEquals compares part instances: within one document, or when either part is
        // null, the ids in the clone already resolve and nothing is remapped.
        if (srcMain != null && dstMain != null && !ReferenceEquals(srcMain, dstMain))
        {
            RemapImages(xml, srcMain, dstMain);
            RemapNumbering(xml, srcMain, dstMain);
            // In Raw mode style ids are kept as they are even when the destination has no such
            // style.
            if (mode != ImportFormatMode.Raw)
                ImportStyles(xml, srcMain, dstMain);
        }

        return xml;
    }

    // ---------- part transplant ----------

    /// <summary>Copy a part (by rid) into dstMain; returns the new rid, or null.</summary>
    private static string? CopyPart(string rid, MainDocumentPart srcMain, MainDocumentPart dstMain)
    {
        // A null result tells the caller no copy exists: pictures then keep the source id, header
        // and footer references are removed.
        if (string.IsNullOrEmpty(rid)) return null;
        try
        {
            // GetPartById throws for an unknown id; the catch below turns that into null.
            OpenXmlPart p = srcMain.GetPartById(rid);
            switch (p)
            {
                case ImagePart ip:
                {
                    // No cache is kept, so two references to the same source id in one clone
                    // produce two separate destination parts with different ids.
                    ImagePart np = dstMain.AddNewPart<ImagePart>(ip.ContentType);
                    using var s = ip.GetStream();
                    np.FeedData(s);
                    return dstMain.GetIdOfPart(np);
                }
                case EmbeddedObjectPart ep:
                {
                    EmbeddedObjectPart np = dstMain.AddNewPart<EmbeddedObjectPart>(ep.ContentType);
                    using var s = ep.GetStream();
                    np.FeedData(s);
                    return dstMain.GetIdOfPart(np);
                }
                case EmbeddedPackagePart pp:
                {
                    EmbeddedPackagePart np = dstMain.AddNewPart<EmbeddedPackagePart>(pp.ContentType);
                    using var s = pp.GetStream();
                    np.FeedData(s);
                    return dstMain.GetIdOfPart(np);
                }
                case HeaderPart hp:
                {
                    // The header part is created without a content type argument and filled with
                    // the raw bytes of the source header.
                    HeaderPart np = dstMain.AddNewPart<HeaderPart>();
                    using (var s = hp.GetStream()) np.FeedData(s);
                    // Header and footer markup is copied byte for byte, so the parts and links it
                    // refers to must be copied too under the same ids.
                    CopyChildParts(hp, np);
                    return dstMain.GetIdOfPart(np);
                }
                case FooterPart fp:
                {
                    FooterPart np = dstMain.AddNewPart<FooterPart>();
                    using (var s = fp.GetStream()) np.FeedData(s);
                    CopyChildParts(fp, np);
                    return dstMain.GetIdOfPart(np);
                }
                // Any other part type yields null, so the reference is left unchanged or removed
                // as described above.
                default:
                    return null;
            }
        }
        catch { return null; }
    }

    /// <summary>
    /// Re-creates each child relationship of a copied header or footer under the same relationship
    /// id, so the byte-copied markup still resolves. Image parts get fresh data streams; other
    /// parts are passed to AddPart. A failing child is skipped so the rest are still copied.
    /// </summary>
    private static void CopyChildParts(OpenXmlPart src, OpenXmlPart dst)
    {
        foreach (var pair in src.Parts)
        {
            try
            {
                switch (pair.OpenXmlPart)
                {
                    case ImagePart im:
                    {
                        ImagePart np = dst.AddNewPart<ImagePart>(im.ContentType, pair.RelationshipId);
                        using var s = im.GetStream();
                        np.FeedData(s);
                        break;
                    }
                    // Any other child part is copied whole under its id as well.
                    default: dst.AddPart(pair.OpenXmlPart, pair.RelationshipId); break;
                }
            }
            catch { /* ignore */ }
        }
        // Hyperlinks and other external targets are relationships, not parts, and keep their ids too.
        foreach (var h in src.HyperlinkRelationships) dst.AddHyperlinkRelationship(h.Uri, h.IsExternal, h.Id);
        // External relationships are re-added with their source type, target and id.
        foreach (var e in src.ExternalRelationships) dst.AddExternalRelationship(e.RelationshipType, e.Uri, e.Id);
    }

    // ---------- image / picture remap ----------

    private static void RemapImages(OpenXmlElement clone, MainDocumentPart srcMain, MainDocumentPart dstMain)
    {
        // Pictures: a:blip r:embed
        foreach (var blip in clone.Descendants<DocumentFormat.OpenXml.Drawing.Blip>().Concat(clone is DocumentFormat.OpenXml.Drawing.Blip b ? new[] { b } : System.Array.Empty<DocumentFormat.OpenXml.Drawing.Blip>()))
        {
            string? rid = blip.Embed?.Value;
            if (string.IsNullOrEmpty(rid)) continue;
            // An id that cannot be copied leaves Embed pointing at the source id.
            string? nr = CopyPart(rid, srcMain, dstMain);
            if (nr != null) blip.Embed = nr;
        }

        // Headers/footers inside imported markup (w:headerReference / w:footerReference)
        foreach (var hr in clone.Descendants<HeaderReference>().Concat(clone is HeaderReference h ? new[] { h } : System.Array.Empty<HeaderReference>()).ToList())
        {
            string? rid = hr.Id?.Value;
            string? nr = string.IsNullOrEmpty(rid) ? null : CopyPart(rid, srcMain, dstMain);
            // Unlike pictures, a reference that cannot be copied is removed; the list was
            // materialized with ToList so removing elements does not disturb the enumeration.
            if (nr != null) hr.Id = nr; else hr.Remove();
        }
        foreach (var fr in clone.Descendants<FooterReference>().Concat(clone is FooterReference f ? new[] { f } : System.Array.Empty<FooterReference>()).ToList())
        {
            string? rid = fr.Id?.Value;
            string? nr = string.IsNullOrEmpty(rid) ? null : CopyPart(rid, srcMain, dstMain);
            if (nr != null) fr.Id = nr; else fr.Remove();
        }

        // Links: w:hyperlink r:id names a link relationship of the source, which is added anew.
        foreach (var hl in clone.Descendants<Hyperlink>().Concat(clone is Hyperlink l ? new[] { l } : System.Array.Empty<Hyperlink>()))
        {
            // Only the source main part's hyperlink relationships are searched; when no match is
            // found the id stays as it is. Each hyperlink gets a new relationship, even when
            // several share one address.
            var rel = srcMain.HyperlinkRelationships.FirstOrDefault(r => r.Id == hl.Id?.Value);
            if (rel != null) hl.Id = dstMain.AddHyperlinkRelationship(rel.Uri, rel.IsExternal).Id;
        }

        // VML pictures/objects: v:imagedata r:id, o:OLEObject r:id
        foreach (var idat in clone.Descendants<DocumentFormat.OpenXml.Vml.ImageData>())
        {
            // VML image data and OLE objects take the same CopyPart path, but only descendants are
            // searched, not the clone itself.
            string? rid = idat.RelationshipId?.Value;
            if (!string.IsNullOrEmpty(rid))
            {
                string? nr = CopyPart(rid, srcMain, dstMain);
                if (nr != null) idat.RelationshipId = nr;
            }
        }
        foreach (var ole in clone.Descendants<OleObject>())
        {
            string? rid = ole.Id?.Value;
            if (!string.IsNullOrEmpty(rid))
            {
                string? nr = CopyPart(rid, srcMain, dstMain);
                if (nr != null) ole.Id = nr;
            }
        }
    }

    // ---------- list numbering remap ----------

    private static void RemapNumbering(OpenXmlElement clone, MainDocumentPart srcMain, MainDocumentPart dstMain)
    {
        // w:numId / val>0 (only valid numbering instances; 0 = no numbering)
        var numIdEls = clone.Descendants<NumberingId>()
            .Where(n => n.Parent is NumberingProperties && n.Val?.Value is > 0)
            .ToList();
        // Returning early leaves the destination numbering part untouched when nothing in the
        // clone is numbered.
        if (numIdEls.Count == 0) return;

        // Without a source numbering part every id maps to 0, which turns numbering off for those
        // paragraphs.
        Numbering? srcNum = srcMain.NumberingDefinitionsPart?.Numbering;
        // Each distinct source numId is resolved once per call: three paragraphs with numId 5 all
        // get the same new id, say 7.
        var map = new Dictionary<int, int>();

        foreach (var el in numIdEls)
        {
            int srcId = el.Val!.Value;
            if (!map.TryGetValue(srcId, out int newId))
            {
                newId = srcNum == null ? 0 : CopyNumbering(srcId, srcNum, dstMain);
                map[srcId] = newId;
            }
            el.Val = newId;
        }
    }

    private static int CopyNumbering(int srcId, Numbering srcNumbering, MainDocumentPart dstMain)
    {
        // A missing w:num instance, or one without an abstractNumId, yields 0.
        NumberingInstance? src = srcNumbering.Elements<NumberingInstance>().FirstOrDefault(n => n.NumberID != null && n.NumberID.Value == srcId);
        int? srcAbsId = src?.AbstractNumId?.Val?.Value;
        if (srcAbsId == null) return 0;

        AbstractNum? srcAbs = ResolveAbstract(srcNumbering, srcAbsId.Value);
        if (srcAbs == null) return 0;

        // Destination numbering part and its root are created on demand.
        NumberingDefinitionsPart nPart = dstMain.NumberingDefinitionsPart ?? dstMain.AddNewPart<NumberingDefinitionsPart>();
        Numbering numbering = nPart.Numbering ?? (nPart.Numbering = new Numbering());

        // An existing destination instance whose abstract definition and overrides give the same
        // signature is reused instead of adding a copy.
        string sig = Signature(srcAbs, src!);
        foreach (var existing in numbering.Elements<NumberingInstance>())
        {
            int? absId = existing.AbstractNumId?.Val?.Value;
            if (absId == null) continue;
            var def = numbering.Elements<AbstractNum>().FirstOrDefault(a => a.AbstractNumberId != null && a.AbstractNumberId.Value == absId.Value);
            if (def != null && Signature(def, existing) == sig)
                return existing.NumberID?.Value ?? 0;  // existing equivalent definition -> reuse
        }

        // Worked example: abstract ids 0 and 3 give 4, none gives -1 + 1 = 0; instance ids 1 and 2
        // give 3, none gives 1, since numId 0 means no numbering.
        int newAbsId = (numbering.Elements<AbstractNum>().Select(a => a.AbstractNumberId?.Value ?? 0).DefaultIfEmpty(-1).Max()) + 1;
        int newNumId = (numbering.Elements<NumberingInstance>().Select(n => n.NumberID?.Value ?? 0).DefaultIfEmpty(0).Max()) + 1;

        var newAbs = (AbstractNum)srcAbs.CloneNode(true);
        newAbs.AbstractNumberId = newAbsId;
        // The clone is the resolved definition, so its style link is dropped, and its nsid is
        // removed so it carries no identifier from the source.
        newAbs.RemoveAllChildren<NumberingStyleLink>();
        newAbs.RemoveAllChildren<Nsid>();

        var newInst = (NumberingInstance)src!.CloneNode(true);
        newInst.NumberID = newNumId;
        newInst.AbstractNumId = new AbstractNumId { Val = newAbsId };

        // New abstract definitions go before the first w:num, keeping all abstractNum elements
        // ahead of the num elements; the new instance is appended at the end.
        var firstInst = numbering.Elements<NumberingInstance>().FirstOrDefault();
        if (firstInst != null) numbering.InsertBefore(newAbs, firstInst);
        else numbering.AppendChild(newAbs);
        numbering.AppendChild(newInst);

        return newNumId;
    }

    /// <summary>
    /// Starts at the abstract definition with the given id and, while it has a numStyleLink, jumps
    /// to the definition whose styleLink has the same value. For example, A linking to "X" resolves
    /// to the definition carrying styleLink "X". At most four jumps are followed.
    /// </summary>
    private static AbstractNum? ResolveAbstract(Numbering numbering, int abstractId)
    {
        var abs = numbering.Elements<AbstractNum>().FirstOrDefault(a => a.AbstractNumberId != null && a.AbstractNumberId.Value == abstractId);
        for (int i = 0; i < 4 && abs != null; i++)   // follow numStyleLink (cap 4)
        {
            var link = abs.GetFirstChild<NumberingStyleLink>()?.Val?.Value;
            if (string.IsNullOrEmpty(link)) break;
            var next = numbering.Elements<AbstractNum>().FirstOrDefault(a => a.GetFirstChild<StyleLink>()?.Val?.Value == link);
            // A missing target or a link back to the same definition stops the walk and keeps the
            // current definition.
            if (next == null || ReferenceEquals(next, abs)) break;
            abs = next;
        }
        return abs;
    }

    /// <summary>
    /// Builds the comparison key used by CopyNumbering: the outer XML of the abstract definition's
    /// children, excluding nsid and template code, then "|", then the instance's level overrides.
    /// Matching is exact text, so any difference in the serialized markup makes two signatures
    /// differ.
    /// </summary>
    private static string Signature(AbstractNum abs, NumberingInstance num)
    {
        string overrides = string.Concat(num.Elements<LevelOverride>().Select(o => o.OuterXml));
        string defs = string.Concat(abs.ChildElements.Where(c => c is not Nsid && c is not TemplateCode).Select(c => c.OuterXml));
        return defs + "|" + overrides;
    }

    // ---------- style import ----------

    private static void ImportStyles(OpenXmlElement clone, MainDocumentPart srcMain, MainDocumentPart dstMain)
    {
        // Ordinal comparison: style ids differing only in case are kept apart.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var el in clone.Descendants<ParagraphStyleId>()) { var v = el.Val?.Value; if (v != null) ids.Add(v); }
        foreach (var el in clone.Descendants<RunStyle>()) { var v = el.Val?.Value; if (v != null) ids.Add(v); }
        foreach (var el in clone.Descendants<TableStyle>()) { var v = el.Val?.Value; if (v != null) ids.Add(v); }
        if (ids.Count == 0) return;

        Styles? srcStyles = srcMain.StyleDefinitionsPart?.Styles;
        if (srcStyles == null) return;

        var dstPart = dstMain.StyleDefinitionsPart ?? dstMain.AddNewPart<StyleDefinitionsPart>();
        dstPart.Styles ??= new Styles();

        // Styles already in the destination are kept as they are, even when the source definition
        // differs.
        var existing = new HashSet<string>(dstPart.Styles.Elements<DocumentFormat.OpenXml.Wordprocessing.Style>().Select(s => s.StyleId?.Value).Where(x => x != null)!, StringComparer.Ordinal);
        foreach (var id in ids)
        {
            if (existing.Contains(id)) continue;
            // Only styles named directly in the clone are copied; styles those refer to, such as
            // their base style, are not looked up by this loop.
            var def = srcStyles.Elements<DocumentFormat.OpenXml.Wordprocessing.Style>().FirstOrDefault(s => s.StyleId?.Value == id);
            if (def != null)
            {
                dstPart.Styles.AppendChild(def.CloneNode(true));
                existing.Add(id);
            }
        }
    }
}
