/*
 * Exercises the desktop app layer against in-memory doubles: the file logger's retention sweep,
 * the sound and toast sinks with their fallbacks, the view models that turn a registry snapshot
 * into list, usage-card, settings-form and compact-window state, and the single-instance guard.
 * Each test builds its objects directly and drives them synchronously. Where a sink takes a
 * scheduler, `work => work()` runs the work inline, so results are ready when Notify returns. The
 * logger test moves the data root through the CLAUDE_WATCH_ROOT environment variable, which is
 * process-wide, so it relies on the assembly-level setting that runs tests one at a time.
 */
using ClaudeWatch.App;
using ClaudeWatch.App.Logging;
using ClaudeWatch.App.Notifications;
using ClaudeWatch.App.ViewModels;
using ClaudeWatch.Core.Infrastructure;
using ClaudeWatch.Core.Models;
using ClaudeWatch.Core.Notifications;
using ClaudeWatch.Core.Sessions;
using ClaudeWatch.Core.Settings;

namespace ClaudeWatch.Tests;

public class AppTests
{
    /// <summary>
    /// Shared request with sound on and Info severity. Tests derive variants with `with`, so only
    /// the field they name changes.
    /// </summary>
    private static readonly NotificationRequest Request = new("s", "app", "完了しました", NotificationSeverity.Info, WithSound: true);

    /// <summary>
    /// Player double that records each played path, or "system" for the system sound. With fails
    /// set, PlayFile throws IOException instead, so the sink's error path can be reached.
    /// </summary>
    private sealed class RecordingPlayer(bool fails = false) : ISoundPlayer
    {
        public List<string> Played { get; } = [];
        /// <summary>
        /// The throw expression sits inside the Add argument, so a failing player records nothing
        /// in Played.
        /// </summary>
        public void PlayFile(string path) => Played.Add(fails ? throw new IOException("busy") : path);
        public void PlaySystemSound() => Played.Add("system");
    }

    [Fact]
    public void FileLoggerWritesALineAndDropsFilesPastTheRetention()
    {
        // The temp root must be set before ClaudeWatchPaths.Logs is read, because the test expects
        // that path to follow this variable.
        Environment.SetEnvironmentVariable("CLAUDE_WATCH_ROOT", Directory.CreateTempSubdirectory().FullName);
        Directory.CreateDirectory(ClaudeWatchPaths.Logs);
        var old = Path.Combine(ClaudeWatchPaths.Logs, "claude-watch-20261201.log");
        var recent = Path.Combine(ClaudeWatchPaths.Logs, "claude-watch-20261215.log");
        File.WriteAllText(old, "old");
        File.WriteAllText(recent, "recent");
        // Ages come from last-write times relative to now: old is 8 days back and recent is 3. A
        // 7-day retention should therefore remove only old.
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-8));
        File.SetLastWriteTimeUtc(recent, DateTime.UtcNow.AddDays(-3));

        // A logger built without retentionDays must leave the 8-day-old file in place.
        new FileLogger().Info("設定を読む前");
        Assert.True(File.Exists(old));
        // With retentionDays 7, this write should delete the 8-day file and keep the 3-day one.
        new FileLogger(retentionDays: 7).Error("失敗しました", new InvalidOperationException("boom"));

        Assert.False(File.Exists(old));
        Assert.True(File.Exists(recent));
        // Both entries go to today's file, named from local time as yyyyMMdd. The exception's
        // message is expected in the text along with the error line.
        var today = File.ReadAllText(Path.Combine(ClaudeWatchPaths.Logs, $"claude-watch-{DateTime.Now:yyyyMMdd}.log"));
        Assert.Contains("[INFO] 設定を読む前", today);
        Assert.Contains("[ERROR] 失敗しました", today);
        Assert.Contains("boom", today);
    }

    [Fact]
    public void SoundSinkPlaysOnlyWithSoundAndPrefersTheSettingsFile()
    {
        // GetTempFileName creates the file, so the configured path exists and the sink should play
        // it rather than the system sound.
        var file = Path.GetTempFileName();
        var settings = new AppSettings { SoundFilePath = file };
        var player = new RecordingPlayer();
        var sink = new SoundSink(settings, player, new TestLogger(), work => work());

        // Three calls, three outcomes: without sound nothing plays, an existing file is played,
        // and a missing file falls back to the system sound. That gives exactly [file, "system"].
        sink.Notify(Request with { WithSound = false });
        sink.Notify(Request);
        settings.SoundFilePath = file + ".missing";
        sink.Notify(Request);
        Assert.Equal([file, "system"], player.Played);

        var logger = new TestLogger();
        settings.SoundFilePath = file;
        // A player that throws must not escape Notify. The sink is expected to log an ERROR line
        // instead.
        new SoundSink(settings, new RecordingPlayer(fails: true), logger, work => work()).Notify(Request);
        Assert.Contains(logger.Lines, line => line.StartsWith("ERROR 通知音を鳴らせませんでした"));
    }

    [Fact]
    public void ToastSinkHandsTheRequestToItsFallbackWhenNoToastCanBeShown()
    {
        var fallback = new RecordingSink();
        var logger = new TestLogger();
        // The test expects WindowsToastPlatform to be unable to show a toast on this host. The
        // same request therefore reaches the fallback unchanged, and exactly one log line records
        // the fallback.
        new ToastSink(new WindowsToastPlatform(), fallback, logger).Notify(Request);
        Assert.Equal(Request, Assert.Single(fallback.Requests));
        Assert.Single(logger.Lines);
    }

    [Fact]
    public void SessionListShowsTheSectionsAndTheOverflowRow()
    {
        var clock = new TestClock();
        // A cap of 1 on the waiting section means done1 and done2 cannot both show: one is listed
        // and the other becomes the "+1 件" overflow.
        var registry = new SessionRegistry(clock, new AppSettings { WaitingSectionMaxItems = 1 });
        void Apply(string id, AgentEventKind kind) =>
            registry.Apply(new AgentEvent { SessionId = id, Kind = kind, OccurredAt = clock.UtcNow, Cwd = "/work/" + id, DisplayName = id });
        // All four start running at the same instant. Two minutes later ask needs input and both
        // done sessions complete, while run stays running.
        foreach (var id in new[] { "run", "ask", "done1", "done2" }) Apply(id, AgentEventKind.PromptSubmitted);
        clock.UtcNow += TimeSpan.FromMinutes(2);
        Apply("ask", AgentEventKind.NeedsInput);
        Apply("done1", AgentEventKind.TurnCompleted);
        Apply("done2", AgentEventKind.TurnCompleted);

        var list = new SessionListViewModel();
        // The list is viewed 5 minutes after the last events. ElapsedText "5 分" shows elapsed time
        // is counted from the NeedsInput change, not from the prompt, which would give 7.
        list.Apply(registry.Snapshot(), clock.UtcNow.AddMinutes(5));

        var ask = Assert.Single(list.Attention);
        // CwdFolderName is the last segment of "/work/ask".
        Assert.Equal(("入力待ち", "5 分", "ask"), (ask.StateText, ask.ElapsedText, ask.Target.CwdFolderName));
        Assert.Equal("run", Assert.Single(list.Running).DisplayName);
        Assert.Single(list.Waiting);
        Assert.Equal("+1 件", list.OverflowText);
        Assert.Same(ask, list.Find("ask"));
        Assert.Equal("使用量はまだ届いていません", list.Usage.StatusText);
    }

    [Theory]
    [InlineData(UsageAvailability.NeverReceived, "使用量はまだ届いていません")]
    [InlineData(UsageAvailability.WindowReset, "5 時間枠がリセットされました（次の取得を待っています）")]
    [InlineData(UsageAvailability.SourceLost, "使用量の更新が届かなくなっています")]
    [InlineData(UsageAvailability.WindowMissing, "使用量に 5 時間枠の数値がありません")]
    [InlineData(UsageAvailability.Available, null)]
    public void UsageCardSaysWhyThereAreNoFiguresAndTracksRefresh(UsageAvailability availability, string? status)
    {
        // Capture time is 3 minutes before now, and UsageCapturedAt is set even when Usage is
        // null. AgeText is therefore "3 分前に取得" for every availability.
        var now = DateTimeOffset.UtcNow;
        var usage = new UsageInfo { FiveHourUsedPercent = 42, SevenDayUsedPercent = 10, CapturedAt = now.AddMinutes(-3) };
        var card = new UsageCardViewModel();
        card.Apply(new WatchSnapshot
        {
            UsageAvailability = availability, UsageCapturedAt = usage.CapturedAt,
            Usage = availability == UsageAvailability.Available ? usage : null,
        }, now);
        Assert.Equal(status, card.StatusText);
        Assert.Equal(availability == UsageAvailability.Available ? "5 時間枠: 42%" : null, card.FiveHourText);
        Assert.Equal("3 分前に取得", card.AgeText);

        // Refresh starts disabled until SetRefreshAvailability(true), and BeginRefresh disables it
        // while running. A failed EndRefresh re-enables it and sets error text; a successful one
        // clears that text.
        Assert.False(card.CanRefresh);
        card.SetRefreshAvailability(true);
        card.BeginRefresh();
        Assert.False(card.CanRefresh);
        card.EndRefresh(succeeded: false);
        Assert.True(card.CanRefresh);
        Assert.NotNull(card.RefreshErrorText);
        card.EndRefresh(succeeded: true);
        Assert.Null(card.RefreshErrorText);
    }

    [Fact]
    public void SettingsFormAppliesAllValuesOrNone()
    {
        var settings = new AppSettings();
        // Numeric fields are strings as typed. ExcludedPaths is multi-line text: blank lines are
        // dropped and each line trimmed, giving two patterns.
        var form = new SettingsViewModel(settings)
        {
            NotifyOnCompleted = false, SessionTtlMinutes = "45", ExcludedPaths = "C:\\tmp\r\n\r\n D:\\scratch ", StartWithWindows = true,
        };
        Assert.True(form.TryApplyTo(settings, out var error));
        Assert.Null(error);
        Assert.Equal((false, 45, true), (settings.NotifyOnCompleted, settings.SessionTtlMinutes, settings.StartWithWindows));
        Assert.Equal(["C:\\tmp", "D:\\scratch"], settings.ExcludedPathPatterns);

        // Each form has one invalid field: TTL 0, non-numeric retention, or a missing sound file.
        // Each also turns NotifyOnApproval off, so a settings object that stays true proves
        // nothing was applied.
        foreach (var bad in new[]
                 {
                     new SettingsViewModel(settings) { SessionTtlMinutes = "0", NotifyOnApproval = false },
                     new SettingsViewModel(settings) { LogRetentionDays = "週", NotifyOnApproval = false },
                     new SettingsViewModel(settings) { SoundFilePath = "/no/such.wav", NotifyOnApproval = false },
                 })
        {
            Assert.False(bad.TryApplyTo(settings, out error));
            Assert.NotNull(error);
            Assert.True(settings.NotifyOnApproval);
        }
    }

    [Fact]
    public void CompactWindowDimsOnlyWhenQuietAndAsked()
    {
        var settings = new AppSettings { DimWhenAllQuiet = true };
        var compact = new CompactViewModel(settings);
        // One listed waiting session plus 2 in overflow gives WaitingCount 3. Waiting alone still
        // counts as quiet.
        compact.Apply(new WatchSnapshot { Waiting = [new SessionInfo()], WaitingOverflowCount = 2 });
        Assert.Equal((true, 3), (compact.IsQuiet, compact.WaitingCount));
        // A running session ends quiet. With DimWhenAllQuiet off, even an empty snapshot is not
        // quiet.
        compact.Apply(new WatchSnapshot { Running = [new SessionInfo()] });
        Assert.False(compact.IsQuiet);
        settings.DimWhenAllQuiet = false;
        compact.Apply(new WatchSnapshot());
        Assert.False(compact.IsQuiet);
    }

    [Fact]
    public void SecondInstanceIsTurnedAwayWhileTheFirstHoldsTheName()
    {
        // A fresh GUID keeps the mutex name unique to this run.
        var name = "Local\\cw-test-" + Guid.NewGuid().ToString("N");
        // The second attempt fails with a null handle while the first is held. After disposal, the
        // name can be taken again.
        Assert.True(SingleInstanceGuard.TryAcquire(name, out var first));
        Assert.False(SingleInstanceGuard.TryAcquire(name, out var second));
        Assert.Null(second);
        first!.Dispose();
        Assert.True(SingleInstanceGuard.TryAcquire(name, out var again));
        again!.Dispose();
    }
}
