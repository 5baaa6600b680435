/*
 * Holds character formatting as plain properties and copies it onto a run only when Apply is
 * called, so later changes do not touch runs already written. After ClearFormatting, Apply adds
 * nothing.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using DrawingColor = System.Drawing.Color;

namespace PelbeTec.Words;

/// <summary>Character formatting applied to new runs.</summary>
public sealed class BuilderFont
{
  public bool Bold { get; set; }
  public bool Italic { get; set; }
  public Underline Underline { get; set; }
  public DrawingColor Color { get; set; } = DrawingColor.Empty;
  public double Size { get; set; }
  public string? Name { get; set; }

  /// <summary>Resets every formatting attribute to its default.</summary>
  public void ClearFormatting()
  {
    Bold = Italic = false;
    Underline = Underline.None;
    Size = 0;
    Name = null;
    Color = DrawingColor.Empty;
  }

  /// <summary>
  /// Returns early when no attribute is set, so an unformatted run gets no empty rPr. Underline
  /// values other than Single add no underline element.
  /// </summary>
  internal void Apply(DocumentFormat.OpenXml.Wordprocessing.Run r)
  {
    if (!Bold && !Italic && Underline == Underline.None && Size <= 0 && Name == null && Color.IsEmpty) return;
    var rPr = new RunProperties();
    if (Bold) rPr.Bold = new DocumentFormat.OpenXml.Wordprocessing.Bold();
    if (Italic) rPr.Italic = new DocumentFormat.OpenXml.Wordprocessing.Italic();
    if (Underline == Underline.Single) rPr.Underline = new DocumentFormat.OpenXml.Wordprocessing.Underline { Val = UnderlineValues.Single };
    // Size is written in half-points and truncated: 10.5 pt gives "21", 10.3 pt gives "20".
    if (Size > 0) rPr.FontSize = new FontSize { Val = ((int)(Size * 2)).ToString() };
    if (Name != null) rPr.RunFonts = new RunFonts { Ascii = Name, HighAnsi = Name };
    // Six hex digits with alpha dropped, e.g. R=255, G=0, B=128 gives "FF0080".
    if (!Color.IsEmpty) rPr.Color = new DocumentFormat.OpenXml.Wordprocessing.Color { Val = $"{Color.R:X2}{Color.G:X2}{Color.B:X2}" };
    // Prepended so the properties sit before any content already in the run.
    r.PrependChild(rPr);
  }
}
