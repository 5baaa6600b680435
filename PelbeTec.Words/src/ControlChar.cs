/*
 * Holds the control characters found in Word text as shared constants, so callers can build or
 * match text without raw character codes. Each string field is a one-character string, except
 * CrLf, which holds two characters.
 */
namespace PelbeTec.Words;

/// <summary>
/// VBA <c>vbCr</c>/<c>vbLf</c>/<c>vbTab</c>/<c>vbFormFeed</c> → C# escape sequences.
/// </summary>
public static class ControlChar
{
    public const char LineBreakChar = (char)11;
    public static readonly string LineBreak = LineBreakChar.ToString();
    /// <summary>
    /// This is the same character as Cr, because a Word paragraph mark is stored as a carriage
    /// return.
    /// </summary>
    public static readonly string ParagraphBreak = ((char)13).ToString();
    public static readonly string PageBreak = ((char)12).ToString();
    public static readonly string Cr = ((char)13).ToString();
    public static readonly string Lf = ((char)10).ToString();
    public static readonly string CrLf = "\r\n";
    public static readonly string Tab = ((char)9).ToString();
}
