using System.Drawing;

namespace PelbeTec.Words;

/// <summary>Node renderer with no layout behind it: the package model has no pages to measure or draw.</summary>
public sealed class NodeRenderer
{
  /// <summary>
  /// Always reports an empty size and empty bounds, and the save methods write nothing.
  /// </summary>
  public SizeF GetSizeInPoints() => new(0, 0);
  public RectangleF BoundsInPoints => RectangleF.Empty;

  public void Save(string fileName, object? options) { }
  public void Save(System.IO.Stream stream, object? options) { }
}
