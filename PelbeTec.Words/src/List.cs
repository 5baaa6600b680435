namespace PelbeTec.Words;

/// <summary>List identifier linking to a numbering definition in <c>word/numbering.xml</c>.</summary>
public sealed class List
{
  /// <summary>
  /// Holds only the id number; nothing here reads numbering.xml.
  /// </summary>
  public int ListId { get; set; }
}
