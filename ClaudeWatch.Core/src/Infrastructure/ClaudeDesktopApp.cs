using System.Diagnostics;
using System.ComponentModel;

namespace ClaudeWatch.Core.Infrastructure;

/// <summary>
/// Unknown means a "Claude" process existed but its path could not be read, so packaged-app
/// presence cannot be ruled out.
/// </summary>
public enum ClaudeAppPresence { Running, NotRunning, Unknown }

/// <summary>
/// Detection of the real Claude Desktop app: the packaged build only — process "Claude"
/// with MainModule under the WindowsApps path. Detection only; the app never writes to
/// this process.
/// </summary>
public static class ClaudeDesktopApp
{
    public const string ProcessName = "Claude";
    private const string PackagedAppMarker = @"\WindowsApps\";

    /// <summary>
    /// A single packaged match wins even if other processes were unreadable; Unknown is returned
    /// only when nothing matched and at least one read failed.
    /// </summary>
    public static ClaudeAppPresence Detect()
    {
        var processes = Process.GetProcessesByName(ProcessName);
        try
        {
            var unknown = false;
            foreach (var process in processes)
            {
                string? path;
                // Reading MainModule can throw for elevated or exited processes; such a process
                // counts as unreadable rather than failing detection.
                try { path = process.MainModule?.FileName; }
                catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException)
                {
                    unknown = true;
                    continue;
                }
                // Only a path under WindowsApps counts, so a same-named unpackaged process reports
                // NotRunning.
                if (path is not null && path.Contains(
                        PackagedAppMarker, StringComparison.OrdinalIgnoreCase))
                    return ClaudeAppPresence.Running;
            }
            return unknown ? ClaudeAppPresence.Unknown : ClaudeAppPresence.NotRunning;
        }
        finally
        {
            // Every Process from GetProcessesByName holds a handle, so all are disposed, including
            // on the early return.
            foreach (var process in processes) process.Dispose();
        }
    }
}
