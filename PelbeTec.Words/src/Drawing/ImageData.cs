/*
 * Finds the image behind a VML imagedata element or a DrawingML blip by looking up its
 * relationship id in the main document part. It then reports the format from the part's content
 * type or returns the raw bytes, turning any failure into Unknown or null instead of throwing.
 */
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Vml;
using PelbeTec.Words.Drawing;

namespace PelbeTec.Words.Drawing
{
    public sealed class ImageData
    {
        private readonly DocumentFormat.OpenXml.Vml.ImageData _vml;
        private readonly Blip _blip;
        private readonly Document _doc;

        internal ImageData(DocumentFormat.OpenXml.Vml.ImageData vml, Blip blip, Document doc) { _vml = vml; _blip = blip; _doc = doc; }

        /// <summary>
        /// The VML relationship id wins; the blip's embed id is used only when the VML id is
        /// absent.
        /// </summary>
        private string? Rid => _vml?.RelationshipId?.Value ?? _blip?.Embed?.Value;

        public ImageType ImageType
        {
            get
            {
                try
                {
                    var rid = Rid; if (string.IsNullOrEmpty(rid) || _doc?.Package?.MainDocumentPart == null) return ImageType.Unknown;
                    var part = _doc.Package.MainDocumentPart.GetPartById(rid);
                    var ct = part?.ContentType ?? "";
                    // Substring checks run in this order, e.g. "image/x-wmf" gives Wmf and
                    // "image/jpeg" gives Jpeg; a missing part yields "" and so Unknown.
                    if (ct.Contains("wmf")) return ImageType.Wmf;
                    if (ct.Contains("emf")) return ImageType.Emf;
                    if (ct.Contains("png")) return ImageType.Png;
                    if (ct.Contains("jpeg") || ct.Contains("jpg")) return ImageType.Jpeg;
                    if (ct.Contains("gif")) return ImageType.Gif;
                    if (ct.Contains("bmp")) return ImageType.Bmp;
                    return ImageType.Unknown;
                }
                catch { return ImageType.Unknown; }
            }
        }

        public byte[]? ToByteArray()
        {
            try
            {
                var rid = Rid; if (string.IsNullOrEmpty(rid) || _doc?.Package?.MainDocumentPart == null) return null;
                var part = _doc.Package.MainDocumentPart.GetPartById(rid);
                if (part == null) return null;
                // Copying into memory keeps the returned array valid after both streams are
                // disposed.
                using var src = part.GetStream();
                using var ms = new System.IO.MemoryStream();
                src.CopyTo(ms);
                return ms.ToArray();
            }
            catch { return null; }
        }
    }
}
