using ClaudeWatch.Core.Abstractions;

namespace ClaudeWatch.Tests;

/// <summary>Clock the tests move by hand.</summary>
public sealed class TestClock : IClock
{
    public DateTimeOffset UtcNow { get; set; } = new(2026, 12, 18, 10, 0, 0, TimeSpan.Zero);
}
