namespace PelbeTec.Core.Services;

/// <summary>
/// Shared places of the app.
/// </summary>
public static class AppServices
{
    /// <summary>
    /// The app's settings and log folder (ApplicationData/PelbeTec), the folder LegacyShims.LogError
    /// writes to, whether or not ApplicationData exists yet (on Linux ~/.config). Callers create it
    /// before writing.
    /// </summary>
    public static string SettingPath { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "PelbeTec");
}
