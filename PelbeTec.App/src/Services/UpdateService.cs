/*
 * Checks a per-OS Velopack release feed, downloads any newer release, and asks the user whether to
 * restart to apply it. Each step is appended to a log file in the settings folder. Extra toasts
 * appear only when a diagnostic environment variable is set. The whole flow runs inside one
 * try/catch, so a failed check is logged and not thrown to the caller.
 */
using Avalonia.Controls;
using PelbeTec.Core.Services;
using Velopack;

namespace PelbeTec.App.Services;

/// <summary>
/// Auto-update qua Velopack.
/// </summary>
public static class UpdateService
{
    /// <summary>
    /// Feed URL theo nền tảng (win / osx / linux).
    /// </summary>
    public static string FeedUrl
    {
        get
        {
            if (OperatingSystem.IsWindows()) return "https://downloads.updates.example/app/win";
            if (OperatingSystem.IsMacOS())   return "https://downloads.updates.example/app/osx";
            if (OperatingSystem.IsLinux())   return "https://downloads.updates.example/app/linux";
            // Any OS other than the three checked falls back to the Windows feed.
            return "https://downloads.updates.example/app/win";
        }
    }

    private static string LogPath => Path.Combine(AppServices.SettingPath, "update.log");

    /// <summary>
    /// Any non-empty value turns diagnostic toasts on; unset or empty leaves them off.
    /// </summary>
    private static bool DiagnosticToasts =>
        !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PELBETEC_UPDATE_DIAGNOSTIC"));

    /// <summary>
    /// Errors are swallowed so that logging can never break the update check itself.
    /// </summary>
    private static void Log(string line)
    {
        try
        {
            // The folder is created first, so appending works on a first run when it does not yet
            // exist.
            Directory.CreateDirectory(AppServices.SettingPath);
            File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {line}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    public static async Task CheckAsync(Window owner)
    {
        try
        {
            Log("=== Update check started. Feed: " + FeedUrl);
            var mgr = new UpdateManager(FeedUrl);
            // Copies not installed through Velopack cannot update, so the check stops here.
            if (!mgr.IsInstalled)
            {
                Log("IsInstalled = false -> skipped. The app is not running from a Velopack install (e.g. it was launched from bin\\ or a portable unzip, not via Setup.exe). Auto-update only works for the installed copy.");
                return; // portable build / chạy từ bin — không update
            }
            Log("IsInstalled = true. Current version: " + (mgr.CurrentVersion?.ToString() ?? "(unknown)"));

            // ConfigureAwait(true) keeps the continuation on the calling context, where the dialog
            // windows and toasts are created later.
            var info = await mgr.CheckForUpdatesAsync().ConfigureAwait(true);
            // Null means the feed offered nothing newer than the installed version.
            if (info is null)
            {
                Log("CheckForUpdatesAsync returned null -> the feed has no release newer than the installed version (already up to date, OR the feed manifest still advertises the old version / wrong channel).");
                if (DiagnosticToasts)
                    ToastService.ShowInfo("Update: đã là bản mới nhất (feed không có bản mới hơn).");
                return;
            }

            var newVersion = info.TargetFullRelease.Version.ToString();
            Log("Update found: " + newVersion + ". Downloading...");
            // The download finishes before the user is asked, so choosing restart can apply the
            // update at once.
            await mgr.DownloadUpdatesAsync(info).ConfigureAwait(true);
            Log("Download complete for " + newVersion + ".");

            var loc = Localizer.Instance;
            var title = loc.T("update_available_title", "Có bản cập nhật mới");
            var msgTpl = loc.T("update_available_msg", "Phiên bản {0} đã sẵn sàng. Khởi động lại để cài đặt?");
            // For example, with version 1.2.3 the {0} placeholder in the template becomes "1.2.3".
            var msg = string.Format(msgTpl, newVersion);
            var yes = loc.T("update_restart_now", "Khởi động lại");
            var no  = loc.T("update_restart_later", "Để sau");

            var confirm = await ConfirmDialog.ShowAsync(owner, title, msg, yes, no).ConfigureAwait(true);
            if (confirm)
            {
                Log("User chose restart -> applying " + newVersion + ".");
                // Applying and restarting is left to Velopack.
                mgr.ApplyUpdatesAndRestart(info);
            }
            else
            {
                // The downloaded release stays staged. The toast says it installs on the next
                // launch.
                Log("User postponed -> " + newVersion + " staged for next launch.");
                ToastService.ShowInfo(loc.T("update_will_apply_on_exit", "Bản cập nhật sẽ được cài đặt vào lần mở tiếp theo."));
            }
        }
        catch (Exception ex)
        {
            // Không để auto-update fail làm crash app startup.
            Log($"Check FAILED: {ex.GetType().Name}: {ex.Message}{Environment.NewLine}{ex}");
            // The failure also goes to trace output, in addition to the log file.
            System.Diagnostics.Trace.WriteLine($"[UpdateService] Check failed: {ex.Message}");
            if (DiagnosticToasts)
                ToastService.ShowError("Update: lỗi kiểm tra cập nhật — " + ex.Message);
        }
    }
}
