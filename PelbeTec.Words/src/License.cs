namespace PelbeTec.Words;

/// <summary>Licensing surface kept for source compatibility with call sites that legacy Word-style components activated.
/// The formatting layer has no license state, so these are no-ops.</summary>
public sealed class License
{
  /// <summary>
  /// Both overloads accept and ignore their argument.
  /// </summary>
  public void SetLicense(string licenseName) { }
  public void SetLicense(System.IO.Stream stream) { }
}
