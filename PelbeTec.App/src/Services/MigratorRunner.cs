using System.Diagnostics;

namespace PelbeTec.App.Services;

/// <summary>
/// Khởi chạy PelbeTec.Migrator.exe (đặt kèm trong thư mục Migrator của app).
/// Migrator chỉ chạy được trên Windows.
/// </summary>
public static class MigratorRunner
{
    /// <summary>
    /// The migrator is expected in a Migrator subfolder beside the app binaries.
    /// </summary>
    private static string MigratorExePath() =>
        Path.Combine(AppContext.BaseDirectory, "Migrator", "PelbeTec.Migrator.exe");

    /// <summary>
    /// False on any non-Windows platform even if the file exists.
    /// </summary>
    public static bool IsAvailable() =>
        OperatingSystem.IsWindows() && File.Exists(MigratorExePath());

    public class Result
    {
        public bool Success { get; init; }
        public int ExitCode { get; init; }
        public string Output { get; init; } = "";
        public string Error { get; init; } = "";
    }

    /// <summary>
    /// Never throws: a missing exe or a start failure becomes a Result with ExitCode -1 and the
    /// message in Error.
    /// </summary>
    public static async Task<Result> RunAsync(params string[] args)
    {
        var exe = MigratorExePath();
        if (!File.Exists(exe))
            return new Result { Success = false, ExitCode = -1, Error = $"Không tìm thấy PelbeTec.Migrator.exe tại: {exe}" };

        var psi = new ProcessStartInfo
        {
            FileName = exe,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList passes each argument separately, so paths with spaces need no manual
        // quoting.
        foreach (var a in args) psi.ArgumentList.Add(a);

        try
        {
            using var p = Process.Start(psi)!;
            // Stdout and stderr are read together, so a full pipe on either cannot stall the other;
            // output is collected fully before the exit code is checked.
            var stdoutRead = p.StandardOutput.ReadToEndAsync();
            var stderr = await p.StandardError.ReadToEndAsync().ConfigureAwait(false);
            var stdout = await stdoutRead.ConfigureAwait(false);
            await p.WaitForExitAsync().ConfigureAwait(false);
            // Success means exit code 0; anything else keeps the captured output for display.
            return new Result { Success = p.ExitCode == 0, ExitCode = p.ExitCode, Output = stdout, Error = stderr };
        }
        catch (Exception ex)
        {
            return new Result { Success = false, ExitCode = -1, Error = ex.Message };
        }
    }

    /// <summary>Chạy import bank.</summary>
    public static Task<Result> MigrateBankAsync(string folder) =>
        RunAsync("bank", folder);

    /// <summary>Chạy convert settings.</summary>
    public static Task<Result> MigrateSettingsAsync(string settingPath) =>
        RunAsync("settings", settingPath);
}
