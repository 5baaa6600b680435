using System.Drawing;

namespace PelbeTec.Words;

/// <summary>Inert node-renderer surface, kept so call sites that reference node/page rendering still compile.</summary>
public sealed class NodeRendererStub
{
  /// <summary>
  /// Always reports an empty size and empty bounds, and the save methods write nothing.
  /// </summary>
  public SizeF GetSizeInPoints() => new(0, 0);
  public RectangleF BoundsInPoints => RectangleF.Empty;

  public void Save(string fileName, object? options) { }
  public void Save(System.IO.Stream stream, object? options) { }
}
