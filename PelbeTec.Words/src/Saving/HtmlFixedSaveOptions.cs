/*
 * Plain property bag for fixed-layout HTML output; all three embed switches start on, and the
 * encoding starts as UTF-8.
 */
using System.Text;

namespace PelbeTec.Words.Saving;

/// <summary>Fixed-layout HTML save options.</summary>
public sealed class HtmlFixedSaveOptions
{
    public bool ExportEmbeddedCss { get; set; } = true;
    public bool ExportEmbeddedFonts { get; set; } = true;
    public bool ExportEmbeddedImages { get; set; } = true;
    /// <summary>
    /// Null until assigned.
    /// </summary>
    public string ResourcesFolder { get; set; }
    public Encoding Encoding { get; set; } = Encoding.UTF8;
    public HtmlFixedSaveOptions() { }
}
