namespace ClaudeWatch.Core.Infrastructure;

/// <summary>
/// Named pipe and mutex names; both scoped to this user.
/// </summary>
public static class IpcNames
{
    // Malformed or local-path override values are ignored and the user-scoped pipe name
    // is used.
    private const string PipeOverrideVariable = "CLAUDE_WATCH_PIPE";

    // Named-pipe cap for concurrent Owner listeners in one logon session.
    public const int PipeMaxServerInstances = 8;

    public static string Pipe
    {
        get
        {
            // A value containing a backslash looks like a full pipe path instead of a bare name,
            // so it falls back to the default.
            var overridePipe = Environment.GetEnvironmentVariable(PipeOverrideVariable);
            if (string.IsNullOrWhiteSpace(overridePipe) || overridePipe.Contains('\\'))
                return "claude-watch." + Environment.UserName + ".v1";
            return overridePipe;
        }
    }
    /// <summary>
    /// The Local\ prefix limits the mutex to the current logon session.
    /// </summary>
    public static string SingleInstanceMutex => "Local\\claude-watch." + Environment.UserName;
}
