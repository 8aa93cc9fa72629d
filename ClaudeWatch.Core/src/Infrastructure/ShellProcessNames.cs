namespace ClaudeWatch.Core.Infrastructure;

/// <summary>
/// Process names treated as "shell, not terminal" for self-window exclusion.
/// </summary>
public static class ShellProcessNames
{
    /// <summary>
    /// Accepts a name with or without ".exe", since process names usually lack the extension;
    /// comparison ignores case.
    /// </summary>
    public static bool Contains(string processName)
    {
        if (string.IsNullOrEmpty(processName)) return false;
        return Names.Contains(processName) || Names.Contains(processName + ".exe");
    }

    private static readonly HashSet<string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        "explorer.exe", "sihost.exe", "dwm.exe", "ApplicationFrameHost.exe",
    };
}
