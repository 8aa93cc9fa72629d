/*
 * Production IClock that returns the real UTC time through one shared static instance.
 */
namespace ClaudeWatch.Core.Abstractions;

public sealed class SystemClock : IClock
{
    public static readonly SystemClock Instance = new();
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
