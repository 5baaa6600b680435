using System;
using System.IO;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Vml.Office;

namespace PelbeTec.Words.Drawing;

/// <summary>
/// Embedded OLE object of a VML shape. The bytes are copied out of the package
/// part at access time.
/// </summary>
public sealed class OleFormat
{
    private readonly OleObject _ole;
    private readonly Document _doc;
    internal OleFormat(OleObject ole, Document doc) { _ole = ole; _doc = doc; }

    public string ProgId => _ole?.ProgId?.Value ?? "";
    /// <summary>
    /// Always the empty GUID; the class id is not read from the object.
    /// </summary>
    public Guid Clsid => Guid.Empty;

    /// <summary>Raw embedded object bytes. Null when the part is absent or cannot be read.</summary>
    public byte[] GetRawData()
    {
        try
        {
            string relId = _ole?.Id?.Value;
            // A missing relationship id or main part gives null instead of throwing.
            if (string.IsNullOrEmpty(relId) || _doc?.Package?.MainDocumentPart == null) return null;
            var part = _doc.Package.MainDocumentPart.GetPartById(relId);
            if (part == null) return null;
            // The part is copied into memory, so the returned bytes stay valid after the stream is
            // closed.
            using var src = part.GetStream();
            using var ms = new MemoryStream();
            src.CopyTo(ms);
            return ms.ToArray();
        }
        catch { return null; }
    }
}
