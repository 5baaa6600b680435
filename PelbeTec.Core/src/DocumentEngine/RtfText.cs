using System.Text;

namespace PelbeTec.Core.DocumentEngine;

// Bank text fields may hold raw RTF; the UI binds them into plain text boxes,
// so we convert at the load boundary.
public static class RtfText
{
    // Passes non-RTF strings through unchanged.
    public static string ToPlainText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        // Only strings that start with "{\rtf" after leading whitespace are parsed; anything else,
        // and any text that fails to parse, is returned unchanged.
        if (!value.TrimStart().StartsWith("{\\rtf", StringComparison.Ordinal)) return value;
        try
        {
            // The RTF is fed to the parser as UTF-8 bytes; non-ASCII text in it is expected as RTF
            // escapes.
            using var ms = new MemoryStream(Encoding.UTF8.GetBytes(value));
            var doc = new PelbeTec.Words.Document(ms);
            // Line endings become LF and trailing breaks and spaces are trimmed, so a round trip
            // does not grow blank lines.
            return doc.ToString(PelbeTec.Words.SaveFormat.PlainText).Replace("\r\n", "\n").TrimEnd('\n', '\r', '\f', ' ', '\t');
        }
        catch
        {
            return value;
        }
    }

    // Returns a whole-string bold RTF blob (empty for empty input); does not
    // echo legacy's leading-space concatenation quirk.
    public static string ToBoldRtf(string? plain)
    {
        if (string.IsNullOrEmpty(plain)) return "";

        var sb = new StringBuilder();
        sb.Append(@"{\rtf1\ansi\ansicpg1252\deff0{\fonttbl{\f0\froman Times New Roman;}}");
        sb.Append(@"\f0\fs26\b ");
        foreach (char c in plain)
        {
            switch (c)
            {
                case '\r':
                    // Normalize CRLF -> LF; emit the \par on the \n.
                    continue;
                case '\\':
                    sb.Append(@"\\");
                    break;
                case '{':
                    sb.Append(@"\{");
                    break;
                case '}':
                    sb.Append(@"\}");
                    break;
                case '\n':
                    sb.Append(@"\par ");
                    break;
                case '\t':
                    sb.Append(@"\tab ");
                    break;
                default:
                    if (c < 128)
                    {
                        sb.Append(c);
                    }
                    else
                    {
                        // Word's RTF reader expects signed 16-bit for \u.
                        sb.Append(@"\u").Append((int)(short)c).Append('?');
                    }
                    break;
            }
        }
        sb.Append(@"\b0}");
        return sb.ToString();
    }
}
