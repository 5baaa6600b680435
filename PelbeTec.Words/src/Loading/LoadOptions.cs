/*
 * Option bags for loading a document. Each sealed subclass's parameterless constructor presets
 * LoadFormat, so callers only fill in password, base URI or encoding.
 */
using System.Text;

namespace PelbeTec.Words.Loading;

public class LoadOptions
{
    public LoadFormat LoadFormat { get; set; }
    public string? Password { get; set; }
    public string? BaseUri { get; set; }
    public Encoding? Encoding { get; set; }
}

public sealed class HtmlLoadOptions : LoadOptions
{
    public HtmlLoadOptions()
    {
        LoadFormat = LoadFormat.Html;
    }
    /// <summary>
    /// This overload sets LoadFormat to whatever fmt is passed, so it need not stay Html.
    /// </summary>
    public HtmlLoadOptions(LoadFormat fmt, string? password, string? baseUri)
    {
        LoadFormat = fmt;
        Password   = password;
        BaseUri    = baseUri;
    }
    public int WebRequestTimeout { get; set; }
}

public sealed class RtfLoadOptions : LoadOptions
{
    public RtfLoadOptions()
    {
        LoadFormat = LoadFormat.Rtf;
    }
}
public sealed class TxtLoadOptions : LoadOptions
{
    public TxtLoadOptions()
    {
        LoadFormat = LoadFormat.Text;
    }
}
