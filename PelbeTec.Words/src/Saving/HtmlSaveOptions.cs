/*
 * Holds settable HTML output choices, plus a separate argument type describing one saved image:
 * its file names, its stream and whether that stream stays open.
 */
using System.IO;
using System.Text;

namespace PelbeTec.Words.Saving;

/// <summary>HTML save options. Defaults: embedded stylesheet, 96 DPI images, MathML output.</summary>
public sealed class HtmlSaveOptions
{
    public HtmlSaveOptions() { }
    public HtmlSaveOptions(SaveFormat fmt) { }

    public string ResourceFolder { get; set; }
    public string ImagesFolder { get; set; }
    public bool ExportImagesAsBase64 { get; set; }
    public int ImageResolution { get; set; } = 96;
    public HtmlOfficeMathOutputMode OfficeMathOutputMode { get; set; } = HtmlOfficeMathOutputMode.MathML;
    public CssStyleSheetType CssStyleSheetType { get; set; } = CssStyleSheetType.Embedded;
    public Encoding Encoding { get; set; } = Encoding.UTF8;
    public bool UseHighQualityRendering { get; set; } = false;
    /// <summary>
    /// Null unless assigned.
    /// </summary>
    public IImageSavingCallback ImageSavingCallback { get; set; }
}

public sealed class ImageSavingArgs
{
    public string ImageFileName { get; set; }
    /// <summary>
    /// Settable only inside this assembly, so callers can read it but not assign it.
    /// </summary>
    public string CurrentFileName { get; internal set; }
    public Stream ImageStream { get; set; }
    public bool KeepImageStreamOpen { get; set; }
}
