namespace PelbeTec.Words;

/// <summary>Result of <see cref="FileFormatUtil.DetectFileFormat(string)"/>.</summary>
public sealed class FileFormatInfo
{
  public LoadFormat LoadFormat { get; internal set; }
  public bool IsEncrypted { get; internal set; }
}

/// <summary>Guesses the document format from a file extension or the leading bytes of a stream.</summary>
public static class FileFormatUtil
{
  public static FileFormatInfo DetectFileFormat(string path)
  {
    // The extension is compared in lower case, so ".DOCX" matches; an unknown or missing extension
    // gives Auto.
    var ext = System.IO.Path.GetExtension(path)?.ToLowerInvariant();
    return new FileFormatInfo
    {
      LoadFormat = ext switch
      {
        ".docx" => LoadFormat.Docx,
        ".doc"  => LoadFormat.Doc,
        ".rtf"  => LoadFormat.Rtf,
        ".htm" or ".html" => LoadFormat.Html,
        ".txt"  => LoadFormat.Text,
        _ => LoadFormat.Auto,
      },
    };
  }

  public static FileFormatInfo DetectFileFormat(System.IO.Stream stream)
  {
    // Sniff the first few bytes: OOXML zip starts with "PK", legacy Word with the OLE magic.
    var info = new FileFormatInfo { LoadFormat = LoadFormat.Auto };
    // Any read or seek failure, such as a non-seekable stream, leaves the result as Auto.
    try
    {
      var pos = stream.Position;
      var buf = new byte[4];
      // A single Read may return fewer than four bytes, hence the length checks below.
      var read = stream.Read(buf, 0, 4);
      // The position is restored so the caller can still load the stream from where it was.
      stream.Position = pos;
      // Any zip starting with "PK" is reported as Docx, whatever the archive actually holds.
      if (read >= 2 && buf[0] == 'P' && buf[1] == 'K') info.LoadFormat = LoadFormat.Docx;
      else if (read >= 4 && buf[0] == 0xD0 && buf[1] == 0xCF) info.LoadFormat = LoadFormat.Doc;
      else if (read >= 1 && buf[0] == '{') info.LoadFormat = LoadFormat.Rtf;
    }
    catch { }
    return info;
  }

  /// <summary>
  /// A null info gives an empty string.
  /// </summary>
  public static string GetFileFormatDescription(FileFormatInfo info) => info?.LoadFormat.ToString() ?? "";
}
