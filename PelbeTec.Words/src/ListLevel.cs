namespace PelbeTec.Words;

/// <summary>Level of a list, as held by a <c>lvl</c> element of <c>word/numbering.xml</c>.</summary>
public sealed class ListLevel
{
  public NumberStyle NumberStyle { get; set; }
  public string NumberFormat { get; set; }
  public double NumberPosition { get; set; }
  public double TextPosition { get; set; }
  public double TabPosition { get; set; }
  public ParagraphAlignment Alignment { get; set; }
  public char TrailingCharacter { get; set; }
  public int StartAt { get; set; }

  /// <summary>Font for the number marker, backed by one detached run kept with the level.</summary>
  public Font Font { get; } = new(new DocumentFormat.OpenXml.Wordprocessing.Run(new DocumentFormat.OpenXml.Wordprocessing.RunProperties()));
}
