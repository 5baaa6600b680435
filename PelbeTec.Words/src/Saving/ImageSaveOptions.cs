/*
 * Image output options: a fixed format, JPEG quality, one shared resolution and an optional page
 * set.
 */
namespace PelbeTec.Words.Saving;

/// <summary>Page-set selection (first page index).</summary>
public sealed class PageSet
{
    public PageSet(int index) { FirstIndex = index; }
    public int FirstIndex { get; }
}

public sealed class ImageSaveOptions
{
    public ImageSaveOptions(SaveFormat fmt) { SaveFormat = fmt; }
    public SaveFormat SaveFormat { get; }
    public int JpegQuality { get; set; } = 90;
    public double Resolution { get; set; } = 96;
    public PageSet PageSet { get; set; }
    /// <summary>
    /// Both axis properties read and write the single Resolution value, so setting either one
    /// changes the other too.
    /// </summary>
    public double HorizontalResolution { get => Resolution; set => Resolution = value; }
    public double VerticalResolution { get => Resolution; set => Resolution = value; }
}
