using System.Collections.Concurrent;
using ClaudeWatch.Core.Abstractions;
using ClaudeWatch.Core.Notifications;

// Pipe and root overrides are process-wide environment variables, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClaudeWatch.Tests;

/// <summary>Clock the tests move by hand.</summary>
public sealed class TestClock : IClock
{
    public DateTimeOffset UtcNow { get; set; } = new(2026, 12, 18, 10, 0, 0, TimeSpan.Zero);
}

/// <summary>Keeps every line logged, level first.</summary>
public sealed class TestLogger : IAppLogger
{
    public ConcurrentQueue<string> Lines { get; } = new();
    public void Info(string message) => Lines.Enqueue("INFO " + message);
    public void Warn(string message) => Lines.Enqueue("WARN " + message);
    public void Error(string message, Exception? exception = null) => Lines.Enqueue("ERROR " + message);
}

/// <summary>Records the requests it is given; throws instead when asked to.</summary>
public sealed class RecordingSink(bool fails = false) : INotificationSink
{
    public BlockingCollection<NotificationRequest> Requests { get; } = new();

    public void Notify(NotificationRequest request)
    {
        if (fails) throw new InvalidOperationException("sink failed");
        Requests.Add(request);
    }
}
