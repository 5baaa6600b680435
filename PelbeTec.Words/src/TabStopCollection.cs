/*
 * Adds and clears explicit tab stops in one paragraph's w:tabs. Positions are taken in points,
 * stored in twips, and appended in call order.
 */
using System;
using DocumentFormat.OpenXml.Wordprocessing;

namespace PelbeTec.Words;

/// <summary>Wraps a paragraph's <c>w:tabs</c>.</summary>
public sealed class TabStopCollection
{
  private readonly DocumentFormat.OpenXml.Wordprocessing.Paragraph _p;

  internal TabStopCollection(DocumentFormat.OpenXml.Wordprocessing.Paragraph p) { _p = p; }

  /// <summary>
  /// Creates pPr and then w:tabs when either is missing, so Add on a bare paragraph builds both.
  /// </summary>
  private Tabs Tabs => _p.ParagraphProperties?.Tabs ?? (_p.ParagraphProperties ??= new ParagraphProperties()).Tabs ?? (_p.ParagraphProperties.Tabs = new Tabs());

  public void Add(double position, TabAlignment alignment, TabLeader leader)
  {
    var t = Tabs;
    // The position is rounded to twips: 72 pt becomes 1440. Dashes map to hyphen leaders and Line
    // to underscore leaders.
    var ts = new DocumentFormat.OpenXml.Wordprocessing.TabStop
    {
      Position = (int)System.Math.Round(position * 20),
      Val = alignment switch
      {
        TabAlignment.Center => DocumentFormat.OpenXml.Wordprocessing.TabStopValues.Center,
        TabAlignment.Right => DocumentFormat.OpenXml.Wordprocessing.TabStopValues.Right,
        TabAlignment.Decimal => DocumentFormat.OpenXml.Wordprocessing.TabStopValues.Decimal,
        TabAlignment.Bar => DocumentFormat.OpenXml.Wordprocessing.TabStopValues.Bar,
        _ => DocumentFormat.OpenXml.Wordprocessing.TabStopValues.Left,
      },
      Leader = leader switch
      {
        TabLeader.Dots => DocumentFormat.OpenXml.Wordprocessing.TabStopLeaderCharValues.Dot,
        TabLeader.Dashes => DocumentFormat.OpenXml.Wordprocessing.TabStopLeaderCharValues.Hyphen,
        TabLeader.Line => DocumentFormat.OpenXml.Wordprocessing.TabStopLeaderCharValues.Underscore,
        TabLeader.MiddleDot => DocumentFormat.OpenXml.Wordprocessing.TabStopLeaderCharValues.MiddleDot,
        _ => DocumentFormat.OpenXml.Wordprocessing.TabStopLeaderCharValues.None,
      },
    };
    // Appended with no sorting and no check for an existing stop at the same position, so repeated
    // Adds keep every stop.
    t.Append(ts);
  }

  public void Add(double position) => Add(position, TabAlignment.Left, TabLeader.None);

  /// <summary>
  /// Removes the tabs element but leaves pPr in place; does nothing when the paragraph has no pPr.
  /// </summary>
  public void Clear() => _p.ParagraphProperties?.RemoveAllChildren<Tabs>();
}
