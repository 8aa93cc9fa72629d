/*
 * Writes timestamped log lines (level, message, exception) to one file per day under the data
 * folder's logs folder, and, when built with a retention, deletes its files older than that. A
 * failure to write or delete is swallowed: logging never breaks the caller.
 */
using System.IO;
using ClaudeWatch.Core.Abstractions;
using ClaudeWatch.Core.Infrastructure;

namespace ClaudeWatch.App.Logging;

/// <summary>日ごとのファイルへ追記するロガー。</summary>
public sealed class FileLogger : IAppLogger
{
    private const string FilePrefix = "claude-watch-";
    // One lock for every instance: the bootstrap logger and the real one write the same file.
    private static readonly object Gate = new();

    /// <param name="retentionDays">この日数より古いログを消す。null なら消さない（設定を読む前の仮のロガー）。</param>
    public FileLogger(int? retentionDays = null)
    {
        if (retentionDays is { } days) DeleteOlderThan(TimeSpan.FromDays(days));
    }

    public void Info(string message) => Write("INFO", message, null);

    public void Warn(string message) => Write("WARN", message, null);

    public void Error(string message, Exception? exception = null) => Write("ERROR", message, exception);

    private static void Write(string level, string message, Exception? exception)
    {
        var now = DateTimeOffset.Now;
        var line = $"{now:yyyy-MM-dd HH:mm:ss.fff zzz} [{level}] {message}{Environment.NewLine}";
        if (exception is not null) line += exception + Environment.NewLine;
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(ClaudeWatchPaths.Logs);
                File.AppendAllText(Path.Combine(ClaudeWatchPaths.Logs, $"{FilePrefix}{now:yyyyMMdd}.log"), line);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Nowhere left to report a logging failure.
        }
    }

    private static void DeleteOlderThan(TimeSpan retention)
    {
        try
        {
            if (!Directory.Exists(ClaudeWatchPaths.Logs)) return;
            var cutoff = DateTime.UtcNow - retention;
            foreach (var file in Directory.EnumerateFiles(ClaudeWatchPaths.Logs, FilePrefix + "*.log"))
            {
                if (File.GetLastWriteTimeUtc(file) < cutoff) File.Delete(file);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Write("WARN", $"古いログを削除できませんでした: {ex.Message}", null);
        }
    }
}
