namespace ClaudeWatch.Core.Abstractions;

/// <summary>
/// The owner's clock. Injectable so state-machine tests can drive
/// StateSince without sleeping.
/// </summary>
public interface IClock
{
    /// <summary>
    /// Always UTC so durations such as StateSince are unaffected by local time changes.
    /// </summary>
    DateTimeOffset UtcNow { get; }
}
