using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using ClaudeWatch.Core.Abstractions;
using ClaudeWatch.Core.Infrastructure;
using ClaudeWatch.Core.Models;
using ClaudeWatch.Core.Notifications;
using ClaudeWatch.Core.Providers;
using ClaudeWatch.Core.Sessions;
using ClaudeWatch.Core.Settings;

namespace ClaudeWatch.Tests;

public sealed class WatchServiceTests : IDisposable
{
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(10);
    /// <summary>
    /// App-exit watching is off by default; only the app-exit test turns it on.
    /// </summary>
    private readonly AppSettings _settings = new() { ExitWithClaudeApp = false };
    private readonly RecordingSink _sink = new();
    private readonly TestLogger _logger = new();
    private readonly BlockingCollection<WatchSnapshot> _snapshots = new();
    private WatchService? _service;
    private Process? _claudeApp;

    public WatchServiceTests()
    {
        // A per-test pipe name keeps each test's messages to its own service.
        Environment.SetEnvironmentVariable("CLAUDE_WATCH_PIPE", "cw-test-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("CLAUDE_WATCH_ROOT", Path.Combine(Path.GetTempPath(), "cw-test-root"));
    }

    public void Dispose()
    {
        _service?.Dispose();
        if (_claudeApp is null) return;
        // Ended through its own Process, which knows its id and does nothing once the process has
        // exited, so no other process named Claude, nor one reusing the id, is touched.
        _claudeApp.Kill();
        _claudeApp.WaitForExit();
        _claudeApp.Dispose();
    }

    private WatchService Start(Func<CancellationToken, Task<UsageInfo?>>? usageProvider = null)
    {
        var clock = SystemClock.Instance;
        // Registry, decider and test share one settings object, so changes made by the test or the
        // loop are seen by all. The throwing sink comes first, to show its failure is logged and
        // the next sink still receives the request.
        _service = new WatchService(
            new SessionRegistry(clock, _settings), new NotificationDecider(clock, _settings), new ClaudeCodeProvider(clock),
            _settings, [new RecordingSink(fails: true), _sink], new WatchServiceOptions { TickInterval = TimeSpan.FromMilliseconds(100) },
            clock, _logger, usageProvider);
        // Subscribing before Start keeps the first snapshot from being missed.
        _service.SnapshotChanged += (_, snapshot) => _snapshots.Add(snapshot);
        _service.Start();
        return _service;
    }

    private static void Send(string kind, string json)
    {
        // Wire format is the message kind, a newline, then the JSON body.
        var message = kind + "\n" + json;
        using var pipe = new NamedPipeClientStream(".", IpcNames.Pipe, PipeDirection.Out);
        pipe.Connect(Patience);
        pipe.Write(Encoding.UTF8.GetBytes(message));
    }

    private WatchSnapshot WaitFor(Func<WatchSnapshot, bool> wanted)
    {
        // One deadline covers the whole loop, so total waiting stays within Patience however many
        // unwanted snapshots arrive.
        var deadline = DateTime.UtcNow + Patience;
        while (_snapshots.TryTake(out var snapshot, deadline - DateTime.UtcNow))
            if (wanted(snapshot)) return snapshot;
        throw new TimeoutException("no such snapshot");
    }

    [Fact]
    public void HookThroughThePipeReachesTheSnapshotAndTheSinks()
    {
        Start();
        // Unparseable input is logged as a WARN and must not stop the next message being handled.
        Send("hook", "not json");
        Send("hook", """{"session_id":"s-1","hook_event_name":"UserPromptSubmit","cwd":"/work/app","prompt":"add tests"}""");
        Assert.Equal("add tests", WaitFor(s => s.RunningCount == 1).Running[0].DisplayName);

        Send("hook", """{"session_id":"s-1","hook_event_name":"Notification","notification_type":"idle_prompt","message":"続けますか"}""");
        Assert.Equal("s-1", WaitFor(s => s.AttentionCount == 1).Attention[0].SessionId);
        Assert.True(_sink.Requests.TryTake(out var request, Patience));
        // The notification's title is the session's display name, taken from the prompt; the idle
        // prompt gives Warning severity.
        Assert.Equal(("add tests", NotificationSeverity.Warning), (request.Title, request.Severity));
        Assert.Contains(_logger.Lines, line => line.StartsWith("WARN 受信したメッセージを解析できなかった"));
        Assert.Contains(_logger.Lines, line => line.StartsWith("ERROR 通知の出し先"));
    }

    [Fact]
    public void TickEndsASessionWhoseHostProcessExited()
    {
        // true exits at once, so its pid names a host that is already gone. A tick should end the
        // session, so RunningCount goes from 1 back to 0.
        using var host = Process.Start("true");
        host.WaitForExit();
        Start();
        Send("hook", $$"""{"session_id":"s-2","hook_event_name":"UserPromptSubmit","cwd":"/work/app","prompt":"x","cw_host_pid":{{host.Id}}}""");
        WaitFor(s => s.RunningCount == 1);
        WaitFor(s => s.RunningCount == 0);
    }

    [Fact]
    public void ClaudeAppExitIsRaisedOnceAfterTheAppWasSeen()
    {
        // On Linux a copy of sleep stands in for the packaged app: its name is Claude and its path
        // holds a folder literally named \WindowsApps\.
        var folder = Directory.CreateTempSubdirectory().CreateSubdirectory(@"\WindowsApps\").FullName;
        var executable = Path.Combine(folder, ClaudeDesktopApp.ProcessName);
        File.Copy("/usr/bin/sleep", executable);
        // Runs for 60 seconds, long enough for the service to see it before it is killed.
        _claudeApp = Process.Start(executable, "60");
        _settings.ExitWithClaudeApp = true;
        var exits = new BlockingCollection<bool>();
        Start().ClaudeAppExited += (_, _) => exits.Add(true);
        WaitFor(_ => true);
        WaitFor(_ => true); // the second snapshot comes from a tick, which has seen the app

        _claudeApp.Kill();
        _claudeApp.WaitForExit();
        // Exactly one exit event is expected: one within Patience, then none in the next half
        // second.
        Assert.True(exits.TryTake(out _, Patience));
        Assert.False(exits.TryTake(out _, TimeSpan.FromMilliseconds(500)));
    }

    [Fact]
    public void UsageRefreshCompletesWithWhetherFiguresCame()
    {
        var usage = new UsageInfo
        {
            FiveHourUsedPercent = 40, FiveHourResetsAt = DateTimeOffset.UtcNow.AddHours(2),
            CapturedAt = DateTimeOffset.UtcNow, Source = UsageSource.Cli,
        };
        // The provider returns fixed figures, so the callback gets true and a snapshot carries
        // 40%.
        var service = Start(_ => Task.FromResult<UsageInfo?>(usage));
        var completed = new BlockingCollection<bool>();
        service.RequestUsageRefresh(completed.Add);
        Assert.True(completed.TryTake(out var succeeded, Patience) && succeeded);
        Assert.Equal(40, WaitFor(s => s.Usage is not null).Usage!.FiveHourUsedPercent);

        service.Dispose();
        // A fresh service with no usage provider must still call back, with false.
        Start().RequestUsageRefresh(completed.Add);
        Assert.True(completed.TryTake(out succeeded, Patience));
        Assert.False(succeeded);
    }

    [Fact]
    public void PostedSettingsChangeRunsOnTheLoopAndIsPublished()
    {
        var service = Start();
        string? thread = null;
        // The action runs on the watch loop's thread, named ClaudeWatch.Watch, and edits the
        // shared settings.
        service.PostSettingsChanged(settings =>
        {
            settings.WaitingSectionMaxItems = 0;
            thread = Thread.CurrentThread.Name;
        });
        WaitFor(_ => thread is not null);
        Assert.Equal("ClaudeWatch.Watch", thread);
        Assert.Equal(0, _settings.WaitingSectionMaxItems);
    }

    [Fact]
    public void DeciderSwitchesSnoozeAndDebounce()
    {
        var clock = new TestClock();
        var settings = new AppSettings { NotifyOnInput = false, SoundEnabled = false };
        var decider = new NotificationDecider(clock, settings);
        var session = new SessionInfo { SessionId = "s", DisplayName = "app", LastMessage = "Bash: ls" };
        StateTransition Into(SessionState to) => new(session, SessionState.Running, to, clock.UtcNow, clock.UtcNow);

        // Input notices are off in settings, and Idle never notifies.
        Assert.Null(decider.Decide(Into(SessionState.WaitingInput)));
        Assert.Null(decider.Decide(Into(SessionState.Idle)));
        // The approval body is a heading plus the last message. Sound is false because
        // SoundEnabled is off. An immediate repeat for the same state is suppressed.
        Assert.Equal(new NotificationRequest("s", "app", "承認を待っています\nBash: ls", NotificationSeverity.Warning, false),
            decider.Decide(Into(SessionState.WaitingApproval)));
        Assert.Null(decider.Decide(Into(SessionState.WaitingApproval)));
        Assert.Equal(NotificationSeverity.Error, decider.Decide(Into(SessionState.Error))!.Severity);

        // After 31 seconds a 30-minute snooze suppresses Completed. Once the clock passes the
        // snooze, Completed comes back as Info and approval notifies again.
        clock.UtcNow += TimeSpan.FromSeconds(31);
        settings.SnoozeUntil = clock.UtcNow.AddMinutes(30);
        Assert.Null(decider.Decide(Into(SessionState.Completed)));
        clock.UtcNow += TimeSpan.FromMinutes(31);
        Assert.Equal(NotificationSeverity.Info, decider.Decide(Into(SessionState.Completed))!.Severity);
        Assert.NotNull(decider.Decide(Into(SessionState.WaitingApproval)));
    }
}
