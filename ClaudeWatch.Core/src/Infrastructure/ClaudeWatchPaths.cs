namespace ClaudeWatch.Core.Infrastructure;

/// <summary>
/// %LOCALAPPDATA%\ClaudeWatch layout:
///   status\      one JSON per session (StatusLine sink)
///   tmp\         atomic-write staging
///   spool\       Relay's durable storage when the pipe is unreachable
///   logs\        observer logs
///   settings.json      SoundEnabled + NotificationsEnabled
///   resume-on-session  resume marker
/// </summary>
public static class ClaudeWatchPaths
{
    /// <summary>
    /// Lets tests or side-by-side setups move all storage; relative or blank values are ignored.
    /// </summary>
    private const string RootOverrideVariable = "CLAUDE_WATCH_ROOT";

    public static string Root
    {
        get
        {
            var overrideRoot = Environment.GetEnvironmentVariable(RootOverrideVariable);
            // A relative override would resolve against the current directory and differ between
            // processes, so only fully qualified paths are accepted.
            if (!string.IsNullOrWhiteSpace(overrideRoot) && Path.IsPathFullyQualified(overrideRoot))
                return overrideRoot;

            return Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "ClaudeWatch");
        }
    }

    /// <summary>
    /// Each subpath is recomputed from Root on every access, so a changed override takes effect
    /// without a restart.
    /// </summary>
    public static string Status => Path.Combine(Root, "status");
    public static string Tmp => Path.Combine(Root, "tmp");
    public static string Spool => Path.Combine(Root, "spool");
    public static string Logs => Path.Combine(Root, "logs");
    public static string SettingsFile => Path.Combine(Root, "settings.json");
    public static string ResumeMarkerFile => Path.Combine(Root, "resume-on-session");
}
