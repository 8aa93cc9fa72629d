/*
 * Checks core rules without the app: hook payloads parsed and applied to the session registry, the
 * session state machine's transition table, settings persistence, and path exclusion. A hand-moved
 * TestClock separates events in time, so results do not depend on the wall clock.
 */
using ClaudeWatch.Core.Models;
using ClaudeWatch.Core.Providers;
using ClaudeWatch.Core.Sessions;
using ClaudeWatch.Core.Settings;

namespace ClaudeWatch.Tests;

public class CoreRulesTests
{
    [Fact]
    public void HookPayloadLandsInItsSnapshotSection()
    {
        var clock = new TestClock();
        var registry = new SessionRegistry(clock, new AppSettings(), selfPath: "/opt/claude-watch");
        var provider = new ClaudeCodeProvider(clock);

        // A UserPromptSubmit hook becomes an event that moves the session to Running. The prompt
        // text becomes its display name.
        Assert.True(provider.TryParseHookPayload(
            """{"session_id":"s-1","hook_event_name":"UserPromptSubmit","cwd":"/work/app","prompt":"fix the bug"}""", out var prompt));
        Assert.Equal(SessionState.Running, registry.Apply(prompt)!.To);
        Assert.Equal("fix the bug", Assert.Single(registry.Snapshot().Running).DisplayName);

        clock.UtcNow += TimeSpan.FromSeconds(10);
        // A permission_prompt notification for the same session takes it out of Running and into
        // Attention as WaitingApproval. Its message is kept as LastMessage.
        Assert.True(provider.TryParseHookPayload(
            """{"session_id":"s-1","hook_event_name":"Notification","notification_type":"permission_prompt","message":"Bash を許可しますか"}""", out var approval));
        registry.Apply(approval);
        var snapshot = registry.Snapshot();
        Assert.Empty(snapshot.Running);
        Assert.Equal(SessionState.WaitingApproval, Assert.Single(snapshot.Attention).State);
        Assert.Equal("Bash を許可しますか", snapshot.Attention[0].LastMessage);
    }

    [Theory]
    [InlineData(SessionState.Idle, AgentEventKind.PromptSubmitted, SessionState.Running)]
    [InlineData(SessionState.Running, AgentEventKind.NeedsApproval, SessionState.WaitingApproval)]
    [InlineData(SessionState.Running, AgentEventKind.NeedsInput, SessionState.WaitingInput)]
    [InlineData(SessionState.Running, AgentEventKind.TurnCompleted, SessionState.Completed)]
    [InlineData(SessionState.Running, AgentEventKind.TurnFailed, SessionState.Error)]
    [InlineData(SessionState.WaitingInput, AgentEventKind.ProgressObserved, SessionState.Running)]
    [InlineData(SessionState.Running, AgentEventKind.SessionStarted, SessionState.Running)]
    [InlineData(SessionState.Ended, AgentEventKind.SessionStarted, SessionState.Idle)]
    [InlineData(SessionState.Ended, AgentEventKind.TurnFailed, SessionState.Ended)]
    [InlineData(SessionState.Ended, AgentEventKind.Heartbeat, SessionState.Idle)]
    [InlineData(SessionState.Running, AgentEventKind.SubagentCompleted, SessionState.Running)]
    [InlineData(SessionState.WaitingApproval, AgentEventKind.SessionEnded, SessionState.Ended)]
    public void StateMachineTable(SessionState from, AgentEventKind kind, SessionState expected) =>
        Assert.Equal(expected, SessionStateMachine.Next(from, kind));

    [Fact]
    public void SettingsRoundTripAndUnreadablePropertyKeepsTheOthers()
    {
        // The folder does not exist yet, so Save is expected to create it.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "settings.json");
        var store = new SettingsStore(path);
        store.Save(new AppSettings { SoundEnabled = false, WaitingSectionMaxItems = 4, ExcludedPathPatterns = ["C:\\tmp"] });
        var loaded = store.Load();
        Assert.False(loaded.SoundEnabled);
        Assert.Equal(4, loaded.WaitingSectionMaxItems);
        Assert.Equal(["C:\\tmp"], loaded.ExcludedPathPatterns);

        // sessionTtlMinutes has the wrong JSON type. Load keeps the two readable properties and
        // gives that one its default of 30.
        File.WriteAllText(path, """{"soundEnabled": false, "sessionTtlMinutes": "many", "logRetentionDays": 3}""");
        loaded = store.Load();
        Assert.False(loaded.SoundEnabled);
        Assert.Equal(3, loaded.LogRetentionDays);
        Assert.Equal(30, loaded.SessionTtlMinutes);
    }

    [Theory]
    [InlineData("C:\\Work\\App", true)]
    [InlineData("c:/work/app/src", true)]
    [InlineData("C:\\Work\\AppOther", false)]
    [InlineData(null, false)]
    public void PathMatcherExcludesTheFolderAndBelow(string? path, bool excluded) =>
        Assert.Equal(excluded, PathMatcher.IsExcluded(path, ["C:\\work\\app\\", "  "]));
}
