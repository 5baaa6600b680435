namespace PelbeTec.Core.Services;

/// <summary>
/// Shared places of the app.
/// </summary>
public static class AppServices
{
    /// <summary>
    /// The app's settings and log folder (ApplicationData/PelbeTec), the folder LegacyShims.LogError
    /// writes to. Callers create it before writing.
    /// </summary>
    public static string SettingPath { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelbeTec");
}
