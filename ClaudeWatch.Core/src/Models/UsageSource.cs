namespace ClaudeWatch.Core.Models;

/// <summary>
/// StatusLine figures arrive pushed by the client; Cli figures are polled by the owner.
/// </summary>
public enum UsageSource
{
    /// <summary>Pushed via StatusLine (hook `usage-snap`).</summary>
    StatusLine,

    /// <summary>Fetched by the owner's CLI fallback.</summary>
    Cli,
}
