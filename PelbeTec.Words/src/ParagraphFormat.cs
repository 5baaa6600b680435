/*
 * Reads and writes one paragraph's properties, converting between points and the twip strings
 * OOXML stores (1 pt = 20 twips). Getters only read and return defaults when an element is
 * missing. Setters go through Ppr, Ind and Sp, which create pPr, ind or spacing on first write.
 */
using System;
using DocumentFormat.OpenXml.Wordprocessing;

namespace PelbeTec.Words;

/// <summary>Writes paragraph properties through to the underlying <c>w:pPr</c>. Reads from the DOM, live, so a
/// read after a write (<c>p.Format.Alignment = X; Console.WriteLine(p.Format.Alignment)</c>) reflects the set.</summary>
public sealed class ParagraphFormat
{
  private readonly DocumentFormat.OpenXml.Wordprocessing.Paragraph _p;

  internal ParagraphFormat(DocumentFormat.OpenXml.Wordprocessing.Paragraph p) { _p = p; }

  /// <summary>
  /// Each of these three creates and attaches its element when absent, so even a read through them
  /// changes the DOM; the public getters use null-conditional reads instead and leave it unchanged.
  /// </summary>
  private ParagraphProperties Ppr => _p.ParagraphProperties ??= new ParagraphProperties();
  private Indentation Ind => Ppr.Indentation ??= new Indentation();
  private SpacingBetweenLines Sp => Ppr.SpacingBetweenLines ??= new SpacingBetweenLines();

  public ParagraphAlignment Alignment
  {
    // Distribute has no read mapping, so a paragraph set to Distributed reads back as Left, as
    // does a missing value.
    get => _p.ParagraphProperties?.Justification?.Val?.Value switch
    {
      var v when v == JustificationValues.Center => ParagraphAlignment.Center,
      var v when v == JustificationValues.Right => ParagraphAlignment.Right,
      var v when v == JustificationValues.Both => ParagraphAlignment.Justify,
      _ => ParagraphAlignment.Left,
    };
    set => Ppr.Justification = new Justification
    {
      Val = value switch
      {
        ParagraphAlignment.Center => JustificationValues.Center,
        ParagraphAlignment.Right => JustificationValues.Right,
        ParagraphAlignment.Justify => JustificationValues.Both,
        ParagraphAlignment.Distributed => JustificationValues.Distribute,
        _ => JustificationValues.Left,
      }
    };
  }
  public double LeftIndent { get => Twip(_p.ParagraphProperties?.Indentation?.Left?.Value); set => Ind.Left = Pt20(value); }
  public double FirstLineIndent
  {
    get
    {
      var i = _p.ParagraphProperties?.Indentation;
      // A hanging indent reads as negative: Hanging "360" gives -18.
      if (i?.Hanging != null) return -Twip(i.Hanging.Value);
      return Twip(i?.FirstLine?.Value);
    }
    set
    {
      // Only one of FirstLine and Hanging is kept: setting -18 writes Hanging "360" and clears
      // FirstLine.
      if (value >= 0) { Ind.FirstLine = Pt20(value); Ind.Hanging = null; }
      else { Ind.Hanging = Pt20(-value); Ind.FirstLine = null; }
    }
  }
  public double SpaceBefore { get => Twip(_p.ParagraphProperties?.SpacingBetweenLines?.Before?.Value); set => Sp.Before = Pt20(value); }
  public double SpaceAfter { get => Twip(_p.ParagraphProperties?.SpacingBetweenLines?.After?.Value); set => Sp.After = Pt20(value); }
  /// <summary>
  /// This truncates where Pt20 rounds: 12.34 pt is written as "246" here, but Pt20 would give
  /// "247".
  /// </summary>
  public double LineSpacing { get => Twip(_p.ParagraphProperties?.SpacingBetweenLines?.Line?.Value); set => Sp.Line = ((int)(value * 20)).ToString(); }
  public LineSpacingRule LineSpacingRule
  {
    // Auto and a missing rule both read as Multiple.
    get => _p.ParagraphProperties?.SpacingBetweenLines?.LineRule?.Value switch
    {
      var v when v == LineSpacingRuleValues.AtLeast => LineSpacingRule.AtLeast,
      var v when v == LineSpacingRuleValues.Exact => LineSpacingRule.Exactly,
      _ => LineSpacingRule.Multiple,
    };
    set => Sp.LineRule = value switch
    {
      LineSpacingRule.AtLeast => LineSpacingRuleValues.AtLeast,
      LineSpacingRule.Exactly => LineSpacingRuleValues.Exact,
      _ => LineSpacingRuleValues.Auto,
    };
  }

  /// <summary>Style surface of the paragraph, exposing the paragraph-mark character formatting.</summary>
  public Style Style => new(_p);

  /// <summary>Explicit tab stops added with <c>w:tabs</c> in <c>w:pPr</c>.</summary>
  public TabStopCollection TabStops => new(_p);

  /// <summary>
  /// Rounds to whole twips: 12.34 pt is 246.8, written as "247".
  /// </summary>
  private static string Pt20(double pt) => ((int)System.Math.Round(pt * 20)).ToString();
  /// <summary>
  /// Missing or non-integer values read as 0; "360" reads as 18.
  /// </summary>
  private static double Twip(string? v) => v != null && int.TryParse(v, out var r) ? r / 20d : 0;
}
