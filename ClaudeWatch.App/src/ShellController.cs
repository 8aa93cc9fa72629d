/*
 * Owns the compact window, the expanded session list, the settings dialog and the tray icon, and
 * routes tray and compact-window events into them. Apply pushes each watch snapshot into the two
 * view models and the tray badge on the UI thread. Every settings change, from saving the window
 * anchor to snoozing, is sent as a closure through the postSettingsChange delegate, which applies
 * it to the shared settings and saves it there. A manual usage refresh marks the list as busy,
 * asks the watch side, and marshals the result back through the Dispatcher. Show must run before
 * the expanded list, the settings dialog or the notification placement can use the compact window.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using ClaudeWatch.App.Interop;
using ClaudeWatch.App.Tray;
using ClaudeWatch.App.ViewModels;
using ClaudeWatch.App.Views;
using ClaudeWatch.Core.Abstractions;
using ClaudeWatch.Core.Infrastructure;
using ClaudeWatch.Core.Models;
using ClaudeWatch.Core.Settings;

namespace ClaudeWatch.App;

/// <summary>
/// コンパクト UI と拡張 UI、トレイの表示制御を一か所に集める。<br/>
/// 同時に開くのは一度だけで、もう一度押したときは閉じる（トグル）。
/// </summary>
public sealed class ShellController : IDisposable
{
    /// <summary>閉じた直後の再表示を抑える猶予。セグメントを押したさい、同じ押下で一覧を開かないための保険。</summary>
    private static readonly TimeSpan ReopenGuard = TimeSpan.FromMilliseconds(300);

    private readonly AppSettings _settings;
    private readonly SettingsStore _store;
    private readonly IClock _clock;
    private readonly IAppLogger _logger;
    private readonly Action<Action<AppSettings>> _postSettingsChange;
    private readonly Action<Action<bool>> _requestUsageRefresh;

    private readonly CompactViewModel _compactViewModel;
    private readonly SessionListViewModel _listViewModel = new();
    private readonly TrayIconHost _tray = new();

    private CompactWindow? _compactWindow;
    private ExpandedWindow? _expandedWindow;
    private SettingsWindow? _settingsWindow;
    /// <summary>
    /// MinValue lets the first toggle pass the reopen guard.
    /// </summary>
    private DateTimeOffset _expandedClosedAt = DateTimeOffset.MinValue;

    /// <param name="postSettingsChange">
    /// 設定の更新を直列化する窓口（WatchService.PostSettingsChanged）。<br/>
    /// 監視スレッドが設定を読んでいる最中に UI スレッドで書かないよう、更新はこの引数経由でだけ行う。
    /// </param>
    public ShellController(
        AppSettings settings, SettingsStore store, IClock clock, IAppLogger logger,
        Action<Action<AppSettings>> postSettingsChange, Action<Action<bool>> requestUsageRefresh,
        bool usageRefreshAvailable)
    {
        _settings = settings;
        _store = store;
        _clock = clock;
        _logger = logger;
        _postSettingsChange = postSettingsChange;
        _requestUsageRefresh = requestUsageRefresh;

        _compactViewModel = new CompactViewModel(settings);
        // Disables the list's refresh button when no usage CLI was found.
        _listViewModel.Usage.SetRefreshAvailability(usageRefreshAvailable);

        _tray.ToggleExpandedRequested += (_, _) => ToggleExpanded();
        _tray.SettingsRequested += (_, _) => ShowSettings();
        _tray.DiagnosticsRequested += (_, _) => ShowDiagnostics();
        _tray.OpenLogsRequested += (_, _) => OpenLogs();
        _tray.AboutRequested += (_, _) => ShowAbout();
        _tray.SnoozeRequested += (_, duration) => Snooze(duration);
        // Exiting through Application.Shutdown runs App.OnExit, which disposes this controller and
        // the watch service.
        _tray.ExitRequested += (_, _) => System.Windows.Application.Current.Shutdown();
    }

    public void Show()
    {
        // A null anchor makes the window use its default position; SaveCompactWindowAnchor is
        // called back whenever the window is moved.
        _compactWindow = new CompactWindow(_compactViewModel, SavedAnchorPx(), _settings.CompactWindowOffsetX, SaveCompactWindowAnchor);
        _compactWindow.ToggleRequested += (_, _) => ToggleExpanded();
        _compactWindow.MenuRequested += (_, _) => _tray.ShowMenuAtCursor();
        _compactWindow.Show();
    }

    /// <summary>
    /// 通知の出し先。コンパクト UI のあるモニタの作業領域を使い、コンパクト UI が無いときは主モニタを使う。
    /// </summary>
    public NotificationPlacement NotificationPlacement =>
        _compactWindow?.BoundsPx is Rect bounds
            ? new NotificationPlacement(MonitorLayout.WorkAreaFor(bounds), _compactWindow.Scale)
            : NotificationPlacement.Primary;

    /// <summary>最新の状態をコンパクト UI・拡張 UI・トレイへ反映する（UI スレッドで呼ぶ）。</summary>
    public void Apply(WatchSnapshot snapshot)
    {
        _compactViewModel.Apply(snapshot);
        _listViewModel.Apply(snapshot, _clock.UtcNow);
        _tray.UpdateBadge(snapshot.AttentionCount, snapshot.RunningCount);
    }

    /// <summary>対象ウィンドウを前面に出して作業の再開を求める。</summary>
    public bool ActivateSession(string sessionId)
    {
        // Always false in this edition, so a banner click never brings a window forward.
        if (!ProductInfo.SessionActivationEnabled)
        {
            return false;
        }
        var item = _listViewModel.Find(sessionId);
        if (item is null)
        {
            _logger.Warn($"復帰の対象が一覧にありません: {sessionId}");
            return false;
        }
        return Activate(item);
    }

    private bool Activate(SessionItemViewModel item)
    {
        if (!ProductInfo.SessionActivationEnabled)
        {
            return false;
        }
        if (WindowActivator.Activate(item.Target, _logger))
        {
            return true;
        }
        // A failed activation is recorded on the item with the current time and reported to the
        // caller as false.
        item.NotifyActivationFailed(_clock.UtcNow);
        return false;
    }

    public void Dispose()
    {
        // The expanded window's Closed handler clears _expandedWindow, so it is closed before the
        // compact window that it is placed under.
        _expandedWindow?.CloseOnce();
        _compactWindow?.Close();
        _tray.Dispose();
    }

    /// <summary>保存済みの表示位置を、復元に使える形で返す。未保存なら既定値を使うため null。</summary>
    private Point? SavedAnchorPx() =>
        _settings.CompactWindowAnchorXPx is double x && _settings.CompactWindowAnchorYPx is double y
            ? new Point(x, y) : null;

    /// <summary>コンパクトを動かした（ドラッグ・モニタの再配置）都度、表示位置を保存する。</summary>
    private void SaveCompactWindowAnchor(Point anchorPx)
    {
        // The anchor is stored through the watch side's settings path, never written straight from
        // the UI thread.
        _postSettingsChange(settings =>
        {
            settings.CompactWindowAnchorXPx = anchorPx.X;
            settings.CompactWindowAnchorYPx = anchorPx.Y;
            _store.Save(settings);
        });
    }

    /// <summary>
    /// Rules in order: an open list is closed; nothing opens while the settings dialog is up,
    /// before Show, within 300 ms of the last close, or while the compact window has no bounds. For
    /// example, a list closed at t ignores a click at t+200 ms and opens on a click at t+400 ms.
    /// </summary>
    private void ToggleExpanded()
    {
        if (_expandedWindow is not null)
        {
            _expandedWindow.CloseOnce();
            return;
        }
        if (_settingsWindow is not null)
        {
            return;
        }
        if (_compactWindow is null || _clock.UtcNow - _expandedClosedAt < ReopenGuard)
        {
            return;
        }
        if (_compactWindow.BoundsPx is not Rect anchor)
        {
            return;
        }

        var window = new ExpandedWindow(
            _listViewModel, _clock,
            item => Activate(item),
            RefreshUsage);
        // Clearing the field and stamping the close time is what lets the next toggle open a new
        // window, after the guard period.
        window.Closed += (_, _) =>
        {
            _expandedWindow = null;
            _expandedClosedAt = _clock.UtcNow;
        };
        _expandedWindow = window;
        window.PlaceUnder(anchor);
        window.Show();
        // 表示後の寸法で位置を合わせ直す
        window.PlaceUnder(anchor);
        window.Activate();
    }

    /// <summary>手動の再取得を監視スレッドへ依頼し、完了を UI スレッドで伝える。</summary>
    private void RefreshUsage()
    {
        // BeginRefresh marks the list as busy; the completion may arrive on the watch thread, so
        // EndRefresh is queued on the UI dispatcher, and is skipped if the application is already
        // gone.
        _listViewModel.Usage.BeginRefresh();
        _requestUsageRefresh(succeeded =>
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => _listViewModel.Usage.EndRefresh(succeeded)));
    }

    /// <summary>設定画面。監視の稼働中も開けるが、監視へ渡す反映は完了時にだけ行う。</summary>
    private void ShowSettings()
    {
        if (_settingsWindow is not null)
        {
            _settingsWindow.Activate();
            return;
        }
        if (_compactWindow is null)
        {
            return;
        }
        // ShowDialog blocks here until the dialog closes; while _settingsWindow is set, tray
        // clicks only reactivate it and ToggleExpanded refuses to open the list.
        var window = new SettingsWindow(_settings) { Owner = _compactWindow };
        _settingsWindow = window;
        bool completed;
        try
        {
            completed = window.ShowDialog() == true;
        }
        finally
        {
            // Cleared in finally so the dialog cannot stay marked as open if ShowDialog throws.
            _settingsWindow = null;
        }
        // A cancelled dialog changes nothing, not even the autostart shortcut.
        if (!completed)
        {
            return;
        }

        var viewModel = window.ViewModel;
        // The form values are applied inside the posted closure on the watch side; a rejected
        // input is logged and the save is skipped.
        _postSettingsChange(settings =>
        {
            if (!viewModel.TryApplyTo(settings, out var error))
            {
                _logger.Warn($"設定を反映できませんでした: {error}");
                return;
            }
            // 保存するのは反映した後だけ。反映に失敗した入力値を次回以降に繰り越さない。
            _store.Save(settings);
        });
        // The startup shortcut is updated here on the UI thread, outside the posted closure.
        ApplyStartWithWindows(viewModel.StartWithWindows);
    }

    /// <summary>Windows の起動時に自動で開くためのショートカットを置く／外す。</summary>
    private void ApplyStartWithWindows(bool enabled)
    {
        // Process.MainModule が保護された環境でも確実に取れる実行ファイルのパス
        var executablePath = Environment.ProcessPath;
        // ProcessPath can be null or empty, and without it no shortcut target exists.
        if (string.IsNullOrEmpty(executablePath))
        {
            _logger.Warn("実行ファイルのパスを取得できないため自動起動を設定できません。");
            return;
        }
        if (!StartupShortcut.Apply(enabled, executablePath, logger: _logger))
        {
            System.Windows.MessageBox.Show(
                "自動起動の設定を反映できませんでした。詳細はログを確認してください。",
                "AI Work Watch for Claude", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Snooze(TimeSpan? duration)
    {
        // A null duration clears the snooze. A 30-minute snooze clicked at 10:00 UTC gives
        // SnoozeUntil 10:30 UTC, because the end time is computed here before posting.
        var until = duration.HasValue ? _clock.UtcNow + duration.Value : (DateTimeOffset?)null;
        _postSettingsChange(settings =>
        {
            settings.SnoozeUntil = until;
            _store.Save(settings);
            _logger.Info(until.HasValue ? $"通知を {until:yyyy-MM-dd HH:mm:ss} (UTC) まで一時停止します。" : "通知の一時停止を解除しました。");
        });
    }

    private void ShowDiagnostics()
    {
        System.Windows.MessageBox.Show(
            ClaudeCodeIntegration.Describe(),
            "Claude Code 連携の状態",
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>バージョン情報。コンパクト UI があれば、それを親にして出す。</summary>
    private void ShowAbout()
    {
        var assembly = typeof(ShellController).Assembly;
        // Any '+' suffix is cut from the informational version, so 1.2.3+abc shows as 1.2.3;
        // without that attribute, the first three parts of the assembly version are used.
        var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion?.Split('+')[0]
            ?? assembly.GetName().Version?.ToString(3)
            ?? "不明";
        var copyright = assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright
            ?? "© 2026 Example Corp.";
        var notice = "\n監視対象: 1セッション\n使用量の自動更新: 15分ごと（手動更新可）\n対象ウィンドウへの移動: 利用不可";
        var body =
            $"{ProductInfo.DisplayName}\n" +
            $"バージョン {version}{notice}\n\n" +
            copyright;
        // Parenting the box on the compact window keeps it tied to that window; before Show it is
        // shown without an owner.
        if (_compactWindow is not null)
        {
            System.Windows.MessageBox.Show(
                _compactWindow, body, $"{ProductInfo.DisplayName} のバージョン情報",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        System.Windows.MessageBox.Show(
            body, $"{ProductInfo.DisplayName} のバージョン情報",
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void OpenLogs()
    {
        try
        {
            // The folder is created first so the shell always has a folder to open, and
            // UseShellExecute hands the path to the shell's default handler.
            Directory.CreateDirectory(ClaudeWatchPaths.Logs);
            using var process = Process.Start(new ProcessStartInfo(ClaudeWatchPaths.Logs) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            _logger.Error($"ログフォルダを開けませんでした: {ClaudeWatchPaths.Logs}", ex);
        }
    }
}
