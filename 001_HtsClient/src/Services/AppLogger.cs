/*
 * Appends timestamped lines to per-category, per-day log files under the local application data
 * folder, and swallows every I/O error so logging never throws into the caller. Each public
 * category method forwards to one private writer with a file prefix and a tag. A static lock
 * serialises the appends within the process. Old files are deleted separately by last-write time,
 * not by the date in their names.
 */
using System;
using System.IO;

namespace HtsClient.Services;

/// <summary>
/// 단순 파일 로거 — %LOCALAPPDATA%\GTWins\RenlaTix\logs\ 에 기록.
/// 카테고리별 .log 파일 생성.
/// </summary>
public static class AppLogger
{
    private static readonly string LogDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BelriTix", "RenlaTix", "logs");
    private static readonly object _lock = new();

    public static void Strategy(string message) => Write("strategy","STRATEGY", message);
    public static void Order(string message)    => Write("order", "ORDER", message);
    public static void System(string message)   => Write("system", "SYSTEM", message);
    public static void Broadcast(string message) => Write("broadcast", "BROADCAST", message);
    public static void Mobile(string message) => Write("mobile", "MOBILE", message);

    /// <summary>logs\ 폴더의 .log 파일 중 retentionDays 보다 오래된 것 삭제</summary>
    public static void CleanOldLogs(int retentionDays = 30)
    {
        try
        {
            if (!Directory.Exists(LogDir)) return;
            // With the default of 30, any .log file last written more than 30 days before now is
            // deleted.
            var cutoff = DateTime.Now.AddDays(-retentionDays);
            foreach (var f in Directory.GetFiles(LogDir, "*.log"))
            {
                if (File.GetLastWriteTime(f) < cutoff)
                {
                    // The per-file catch keeps one locked or undeletable file from stopping the
                    // rest of the sweep.
                    try { File.Delete(f); } catch { }
                }
            }
        }
        catch { }
    }

    private static void Write(string category, string tag, string message)
    {
        try
        {
            Directory.CreateDirectory(LogDir);
            // The date in the file name starts a new file each calendar day, e.g. category "order"
            // gives order_<yyyy-MM-dd>.log.
            var today = DateTime.Now.ToString("yyyy-MM-dd", global::System.Globalization.CultureInfo.InvariantCulture);
            var ts    = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", global::System.Globalization.CultureInfo.InvariantCulture);
            var file = Path.Combine(LogDir, $"{category}_{today}.log");
            var line = $"[{ts}] [{tag}] {message}\n";
            // Only the append is locked, so concurrent writers in this process cannot interleave
            // partial lines in the same file.
            lock (_lock) { File.AppendAllText(file, line, global::System.Text.Encoding.UTF8); }
        }
        catch { }
    }
}
