using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using ClaudeWatch.Core.Abstractions;
using ClaudeWatch.Core.Infrastructure;
using ClaudeWatch.Core.Models;
using ClaudeWatch.Core.Notifications;
using ClaudeWatch.Core.Providers;
using ClaudeWatch.Core.Settings;

namespace ClaudeWatch.Core.Sessions;

/// <summary>
/// 監視の本体。パイプで受けた hook / status をプロバイダで解析してレジストリへ適用し、
/// 遷移を通知判定してシンクへ渡し、スナップショットを公開する。
/// レジストリと設定に触れるのは監視スレッド（イベントループ）だけ。
/// </summary>
public sealed class WatchService : IDisposable
{
    private readonly SessionRegistry _registry;
    private readonly NotificationDecider _decider;
    private readonly IAgentProvider _provider;
    private readonly AppSettings _settings;
    private readonly IReadOnlyList<INotificationSink> _sinks;
    private readonly WatchServiceOptions _options;
    private readonly IClock _clock;
    private readonly IAppLogger _logger;
    private readonly Func<CancellationToken, Task<UsageInfo?>>? _usageProvider;

    private readonly BlockingCollection<Action> _queue = new();
    private readonly CancellationTokenSource _cancellation = new();
    private readonly List<Task> _listeners = new();
    private Thread? _loop;
    private bool _claudeAppSeenRunning;
    private bool _claudeAppExitRaised;

    public WatchService(
        SessionRegistry registry, NotificationDecider decider, IAgentProvider provider, AppSettings settings,
        IReadOnlyList<INotificationSink> sinks, WatchServiceOptions options, IClock clock, IAppLogger logger,
        Func<CancellationToken, Task<UsageInfo?>>? usageProvider = null)
    {
        _registry = registry;
        _decider = decider;
        _provider = provider;
        _settings = settings;
        _sinks = sinks;
        _options = options;
        _clock = clock;
        _logger = logger;
        _usageProvider = usageProvider;
    }

    /// <summary>監視スレッドから発生する。UI 側で自スレッドへ移して使う。</summary>
    public event EventHandler<WatchSnapshot>? SnapshotChanged;

    /// <summary>見えていた Claude アプリが終了したとき、一度だけ発生する。</summary>
    public event EventHandler? ClaudeAppExited;

    public void Start()
    {
        _loop = new Thread(RunLoop) { IsBackground = true, Name = "ClaudeWatch.Watch" };
        _loop.Start();
        var pipeName = IpcNames.Pipe;
        // Called directly, each listener opens its pipe instance before Start returns; where pipes
        // share one socket, a lone early instance closing would drop a message already queued on it.
        for (var i = 0; i < IpcNames.PipeMaxServerInstances; i++)
            _listeners.Add(ListenAsync(pipeName, _cancellation.Token));
        if (_options.UsageRefreshEnabled && _usageProvider is not null) Post(() => ReadUsage(null));
        Post(Publish);
    }

    /// <summary>設定の変更を監視スレッドで適用し、スナップショットを公開する。</summary>
    public void PostSettingsChanged(Action<AppSettings> change) => Post(() =>
    {
        change(_settings);
        Publish();
    });

    /// <summary>使用量を今すぐ取得する。取得できたら true で、できなければ false で完了を伝える。</summary>
    public void RequestUsageRefresh(Action<bool> onCompleted) => Post(() => ReadUsage(onCompleted));

    public void Dispose()
    {
        _cancellation.Cancel();
        _queue.CompleteAdding();
        if (_loop is not null && _loop != Thread.CurrentThread) _loop.Join();
        try { Task.WaitAll(_listeners.ToArray()); }
        catch (AggregateException) { /* listeners end by cancellation */ }
        _cancellation.Dispose();
    }

    private void Post(Action work)
    {
        try { _queue.Add(work); }
        catch (InvalidOperationException) { /* disposed: late work is dropped */ }
    }

    private void RunLoop()
    {
        var tickMs = (long)_options.TickInterval.TotalMilliseconds;
        var usageMs = (long)_options.UsageRefreshInterval.TotalMilliseconds;
        // Scheduling uses the monotonic tick count, not the injected clock.
        var nextTick = Environment.TickCount64 + tickMs;
        var nextUsage = _options.UsageRefreshEnabled && _usageProvider is not null
            ? Environment.TickCount64 + usageMs
            : long.MaxValue;
        while (true)
        {
            var wait = Math.Clamp(Math.Min(nextTick, nextUsage) - Environment.TickCount64, 0, int.MaxValue);
            try
            {
                if (_queue.TryTake(out var work, (int)wait, _cancellation.Token)) Run(work);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            var now = Environment.TickCount64;
            if (now >= nextTick)
            {
                Run(Tick);
                nextTick = now + tickMs;
            }
            if (now >= nextUsage)
            {
                Run(() => ReadUsage(null));
                nextUsage = now + usageMs;
            }
        }
    }

    private void Run(Action work)
    {
        try { work(); }
        catch (Exception ex)
        {
            _logger.Error("監視スレッドの処理で例外が発生しました（監視は続けます）。", ex);
        }
    }

    private async Task ListenAsync(string pipeName, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                await using var server = new NamedPipeServerStream(
                    pipeName, PipeDirection.In, IpcNames.PipeMaxServerInstances, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await server.WaitForConnectionAsync(token);
                using var reader = new StreamReader(server, new UTF8Encoding(false));
                var message = await reader.ReadToEndAsync(token);
                Post(() => HandleMessage(message));
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.Warn($"パイプの受信に失敗しました（待ち受けを続けます）: {ex.Message}");
                try { await Task.Delay(TimeSpan.FromSeconds(1), token); }
                catch (OperationCanceledException) { return; }
            }
        }
    }

    /// <summary>1 行目が hook / status、残りがペイロードの JSON。</summary>
    private void HandleMessage(string message)
    {
        var newline = message.IndexOf('\n');
        var kind = (newline < 0 ? message : message[..newline]).Trim();
        var json = newline < 0 ? string.Empty : message[(newline + 1)..];
        var evt = new AgentEvent();
        var parsed = kind == "hook"
            ? _provider.TryParseHookPayload(json, out evt)
            : kind == "status" && _provider.TryParseStatusPayload(json, _clock.UtcNow, out evt);
        if (!parsed)
        {
            _logger.Warn($"受信したメッセージを解析できなかったため破棄します（種別: {kind}）。");
            return;
        }

        Notify(_registry.Apply(evt));
        Publish();
    }

    private void Tick()
    {
        foreach (var transition in _registry.Prune(IsProcessAlive)) Notify(transition);
        if (_settings.ExitWithClaudeApp) WatchClaudeApp();
        Publish();
    }

    private void WatchClaudeApp()
    {
        switch (ClaudeDesktopApp.Detect())
        {
            case ClaudeAppPresence.Running:
                _claudeAppSeenRunning = true;
                break;
            case ClaudeAppPresence.NotRunning when _claudeAppSeenRunning && !_claudeAppExitRaised:
                _claudeAppExitRaised = true;
                _logger.Info("Claude アプリの終了を検出しました。");
                ClaudeAppExited?.Invoke(this, EventArgs.Empty);
                break;
        }
    }

    private static bool IsProcessAlive(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            // A process that cannot be inspected is taken as alive; TTL still ends it.
            return true;
        }
    }

    private void Notify(StateTransition? transition)
    {
        if (transition is null || _decider.Decide(transition) is not { } request) return;
        foreach (var sink in _sinks)
        {
            try { sink.Notify(request); }
            catch (Exception ex)
            {
                _logger.Error($"通知の出し先 {sink.GetType().Name} で失敗しました。", ex);
            }
        }
    }

    private void ReadUsage(Action<bool>? onCompleted)
    {
        if (_usageProvider is null)
        {
            onCompleted?.Invoke(false);
            return;
        }
        _ = ReadUsageAsync(_usageProvider, onCompleted);
    }

    private async Task ReadUsageAsync(Func<CancellationToken, Task<UsageInfo?>> provider, Action<bool>? onCompleted)
    {
        UsageInfo? usage = null;
        try
        {
            usage = await provider(_cancellation.Token);
        }
        catch (Exception ex)
        {
            _logger.Error("プラン使用量を取得できませんでした。", ex);
        }
        Post(() =>
        {
            _registry.UpdateUsage(usage);
            Publish();
            onCompleted?.Invoke(usage is not null);
        });
    }

    private void Publish() => SnapshotChanged?.Invoke(this, _registry.Snapshot());
}
