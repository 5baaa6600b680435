using System;
using System.Diagnostics;
using System.IO;

namespace PelbeTec.Ooxml;

/// <summary>
/// Static settings, so Sink and LogDirectory apply to every caller in the process.
/// </summary>
public static class Logging
{
    public static string? LogDirectory { get; set; }

    /// <summary>Allow the client to override the destination.</summary>
    public static Action<string>? Sink { get; set; }

    /// <summary>
    /// Best‑effort error logger — NEVER throws:
    /// • writes to Sink(message) if set
    /// • else writes to Debug/Trace, and
    /// • appends to LogDirectory/LogError.txt (if LogDirectory set)
    ///   or logs/LogError.txt inside AppContext.BaseDirectory
    /// </summary>
    public static void LogError(this string message)
    {
        // Null or empty messages are dropped before anything is written.
        if (string.IsNullOrEmpty(message)) return;

        try
        {
            // 1. a client-supplied sink wins
            if (Sink != null)
            {
                // When a Sink is set the method returns here, so neither trace nor file output
                // happens.
                Sink(message);
                return;
            }

            // 2. fallback: Trace/Debug
            Trace.WriteLine(message);

            // 3. optional file log
            string? dir = LogDirectory;
            // With no LogDirectory the log goes to a logs folder under the app's base directory.
            if (string.IsNullOrEmpty(dir))
                dir = Path.Combine(AppContext.BaseDirectory, "logs");
            // Creates the folder if needed; it does nothing when the folder already exists.
            Directory.CreateDirectory(dir);

            string file   = Path.Combine(dir, "LogError.txt");
            // Each entry starts with a local timestamp and ends with a blank line between entries.
            string line   = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {message}{Environment.NewLine}{Environment.NewLine}";
            File.AppendAllText(file, line);
        }
        catch
        {
            // Swallow any IO/security exceptions — diagnostics must not crash the app
        }
    }
}
