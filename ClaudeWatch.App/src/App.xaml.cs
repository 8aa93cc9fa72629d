/*
 * Starts the tray utility, builds every component in one place and tears them all down on exit.
 * OnStartup hooks the unhandled-exception handlers first, then takes the single-instance lock; a
 * second copy logs and shuts down before anything is built. Compose loads settings once with a
 * default logger so the real logger can use the configured log retention, resolves the usage CLI
 * once, and wires the watch service, notification sinks and shell together around one shared
 * settings object. Watch-service events arrive off the UI thread and are marshalled through the
 * Dispatcher. When the assistant's app exits, a resume marker file is written before shutdown, and
 * each successful start deletes it.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;
using ClaudeWatch.App.Interop;
using ClaudeWatch.App.Logging;
using ClaudeWatch.App.Notifications;
using ClaudeWatch.Core.Abstractions;
using ClaudeWatch.Core.Notifications;
using ClaudeWatch.Core.Providers;
using ClaudeWatch.Core.Settings;
using ClaudeWatch.Core.Infrastructure;
using ClaudeWatch.Core.Models;
using ClaudeWatch.Core.Sessions;

namespace ClaudeWatch.App;

/// <summary>アプリの起動・終了と、各コンポーネントの配線（composition root）を担う。</summary>
public partial class App : Application
{
    /// <summary>
    /// Held for the whole run; disposing it in OnExit closes the mutex handle so a later start can
    /// create the name anew.
    /// </summary>
    private SingleInstanceGuard? _instanceGuard;
    private WatchService? _watchService;
    private ShellController? _shell;
    /// <summary>
    /// Null until Compose runs; Log falls back to a fresh FileLogger so that failures before then
    /// are still written.
    /// </summary>
    private IAppLogger? _logger;
    private SystemSoundPlayer? _soundPlayer;

    protected override void OnStartup(StartupEventArgs e)
    {
        // Both handlers are attached before the single-instance check, so a failure during startup
        // or composition is still logged.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;

        // A losing second copy skips base.OnStartup and Compose, so it never creates a window, a
        // tray icon or a watch service.
        if (!TryAcquireSingleInstance())
        {
            new FileLogger().Info("既に起動しているため終了します。");
            Shutdown();
            return;
        }

        base.OnStartup(e);
        Compose();
    }

    private void Compose()
    {
        var bootstrapLogger = new FileLogger();
        // This first load exists only to learn LogRetentionDays; the store kept for later saves
        // gets the retention-aware logger instead.
        var settings = new SettingsStore(logger: bootstrapLogger).Load();
        var logger = new FileLogger(retentionDays: settings.LogRetentionDays);
        var store = new SettingsStore(logger: logger);
        var clock = SystemClock.Instance;

        // 使用量取得の CLI 解決は一度だけ行い、自動更新の配線と一覧画面のボタンの有効/無効の双方に使う
        var usageExecutable = UsageCliReader.TryResolveExecutablePath();
        // With no CLI found, usageProvider stays null, automatic refresh is turned off and the
        // list's manual refresh button is disabled.
        var usageRefreshAvailable = usageExecutable is not null;
        Func<CancellationToken, Task<UsageInfo?>>? usageProvider = usageExecutable is null
            ? null : new UsageCliReader(clock, logger, usageExecutable).ReadAsync;

        _logger = logger;
        ProcessJob.TryAttachCurrentProcess(logger);
        _soundPlayer = new SystemSoundPlayer();
        // The same settings instance goes to the registry, decider, service and shell, so a change
        // posted through PostSettingsChanged reaches all of them.
        _watchService = new WatchService(
            new SessionRegistry(clock, settings, null, ProductInfo.SessionLimit), new NotificationDecider(clock, settings),
            new ClaudeCodeProvider(clock), settings, CreateSinks(settings, _soundPlayer, logger),
            new WatchServiceOptions { UsageRefreshInterval = ProductInfo.AutomaticUsageRefreshInterval, UsageRefreshEnabled = usageRefreshAvailable },
            clock, logger, usageProvider: usageProvider);
        // The shell gets settings changes and usage refreshes only as delegates into the watch
        // service, never as direct access to it.
        _shell = new ShellController(
            settings, store, clock, logger, _watchService.PostSettingsChanged,
            onCompleted => _watchService.RequestUsageRefresh(onCompleted), usageRefreshAvailable);
        _shell.Show();

        // Handlers are attached after the shell is shown, so every snapshot has a shell to apply
        // to, and before Start.
        _watchService.SnapshotChanged += OnSnapshotChanged;
        _watchService.ClaudeAppExited += OnClaudeAppExited;
        _watchService.Start();
        // Deleting here, after a successful start, consumes the marker left by a previous exit.
        ClearResumeMarker();
        logger.Info($"{ProductInfo.DisplayName} を開始しました。");
    }

    /// <summary>
    /// The banner lambdas read _shell when they are called, because the sinks are built while the
    /// watch service is constructed, before _shell is assigned. Banner clicks go to
    /// ShellController.ActivateSession, and banners use the compact window's monitor, or the
    /// primary one until a shell exists. Sound work runs through Task.Run on the thread pool.
    /// </summary>
    private IReadOnlyList<INotificationSink> CreateSinks(
        AppSettings settings, ISoundPlayer soundPlayer, IAppLogger logger)
    {
        return
        [
            new ToastSink(
                new WindowsToastPlatform(),
                new BannerSink(Dispatcher,
                    sessionId => _shell?.ActivateSession(sessionId) ?? false,
                    () => _shell?.NotificationPlacement ?? NotificationPlacement.Primary,
                    logger,
                    ProductInfo.SessionActivationEnabled),
                logger),
            new SoundSink(settings, soundPlayer, logger, work => Task.Run(work)),
        ];
    }

    private void OnSnapshotChanged(object? sender, WatchSnapshot snapshot)
    {
        // BeginInvoke queues Apply on the UI thread without blocking the thread that raised the
        // event.
        Dispatcher.BeginInvoke(() => _shell?.Apply(snapshot));
    }

    private void OnClaudeAppExited(object? sender, EventArgs e)
    {
        // Claude Code の終了で監視が止まるので、次の Claude Code の起動で復帰できるよう目印を置く。
        Dispatcher.BeginInvoke(() => { MarkResumeOnNextSession(); Shutdown(); });
    }

    /// <summary>Claude Code の次の起動で自動復帰できるよう、復帰の目印を置く。</summary>
    private void MarkResumeOnNextSession()
    {
        try
        {
            // The data folder may not exist yet; the marker is an empty file, so only its presence
            // matters.
            Directory.CreateDirectory(ClaudeWatchPaths.Root);
            File.WriteAllText(ClaudeWatchPaths.ResumeMarkerFile, string.Empty);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger?.Warn($"自動復帰の目印を置けませんでした（次回は手動で起動してください）: {ex.Message}");
        }
    }

    /// <summary>終了後の復帰は一度きり。古い目印が残ると、後の hook のたびに復帰を試みてしまう。</summary>
    private void ClearResumeMarker()
    {
        // File.Delete does nothing when the file is absent, so an ordinary start without a marker
        // takes no error path.
        try { File.Delete(ClaudeWatchPaths.ResumeMarkerFile); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger?.Warn($"自動復帰の目印を消せませんでした（hook のたびに起動を試みます）: {ex.Message}");
        }
    }

    /// <summary>単一インスタンスを確保する。判定そのものに失敗した場合は起動を続ける。</summary>
    private bool TryAcquireSingleInstance()
    {
        try
        {
            // False only when the named mutex already existed, meaning another copy holds it.
            return SingleInstanceGuard.TryAcquire(IpcNames.SingleInstanceMutex, out _instanceGuard);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or WaitHandleCannotBeOpenedException)
        {
            new FileLogger().Warn($"単一インスタンスの判定に失敗したため続行します: {ex.Message}");
            // When the check cannot be made, startup continues with _instanceGuard left null, so
            // OnExit has nothing to release.
            return true;
        }
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Log("UI スレッドで未処理の例外が発生したため終了します。", e.Exception);
        // Marking the exception handled stops WPF's default crash, and Shutdown then runs OnExit
        // so that the services are disposed.
        e.Handled = true;
        Shutdown();
    }

    private void OnDomainUnhandledException(object? sender, UnhandledExceptionEventArgs e)
    {
        // This path only logs, because the runtime ends the process afterwards. ExceptionObject
        // may not be an Exception, in which case null is logged in its place.
        Log("未処理の例外が発生しました。", e.ExceptionObject as Exception);
    }

    private void Log(string message, Exception? exception)
    {
        (_logger ?? new FileLogger()).Error(message, exception);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_watchService is not null)
        {
            // Unsubscribing before Dispose keeps late events from queuing work for a shell that is
            // being torn down.
            _watchService.SnapshotChanged -= OnSnapshotChanged;
            _watchService.ClaudeAppExited -= OnClaudeAppExited;
            _watchService.Dispose();
        }
        _shell?.Dispose();
        _soundPlayer?.Dispose();
        _logger?.Info($"{ProductInfo.DisplayName} を終了しました。");
        // The guard is released last, after the exit is logged, so a new copy cannot start while
        // this one is still disposing.
        _instanceGuard?.Dispose();
        base.OnExit(e);
    }
}
