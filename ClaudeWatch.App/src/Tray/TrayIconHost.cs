/*
 * The notification-area icon and its menu. A left click and the first menu item ask to toggle the
 * expanded list; the other items raise snooze (30 minutes, 1 hour, 3 hours, resume), settings,
 * diagnostics, logs, about and exit requests. UpdateBadge puts the counts in the tooltip and
 * switches the icon while something needs attention. The icons are blank placeholders.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ClaudeWatch.App.Tray;

/// <summary>トレイアイコンとそのメニュー。</summary>
public sealed class TrayIconHost : IDisposable
{
    private readonly Icon _normalIcon = BlankIcon();
    private readonly Icon _attentionIcon = BlankIcon();
    private readonly ContextMenuStrip _menu = new();
    private readonly NotifyIcon _icon;

    public TrayIconHost()
    {
        _menu.Items.Add("一覧を開く／閉じる", null, (_, _) => ToggleExpandedRequested?.Invoke(this, EventArgs.Empty));
        var snooze = new ToolStripMenuItem("通知を一時停止");
        snooze.DropDownItems.Add("30 分", null, (_, _) => SnoozeRequested?.Invoke(this, TimeSpan.FromMinutes(30)));
        snooze.DropDownItems.Add("1 時間", null, (_, _) => SnoozeRequested?.Invoke(this, TimeSpan.FromHours(1)));
        snooze.DropDownItems.Add("3 時間", null, (_, _) => SnoozeRequested?.Invoke(this, TimeSpan.FromHours(3)));
        snooze.DropDownItems.Add("通知を再開", null, (_, _) => SnoozeRequested?.Invoke(this, null));
        _menu.Items.Add(snooze);
        _menu.Items.Add("設定…", null, (_, _) => SettingsRequested?.Invoke(this, EventArgs.Empty));
        _menu.Items.Add("Claude Code 連携の状態…", null, (_, _) => DiagnosticsRequested?.Invoke(this, EventArgs.Empty));
        _menu.Items.Add("ログフォルダを開く", null, (_, _) => OpenLogsRequested?.Invoke(this, EventArgs.Empty));
        _menu.Items.Add("バージョン情報", null, (_, _) => AboutRequested?.Invoke(this, EventArgs.Empty));
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add("終了", null, (_, _) => ExitRequested?.Invoke(this, EventArgs.Empty));

        _icon = new NotifyIcon { Icon = _normalIcon, Text = ProductInfo.DisplayName, ContextMenuStrip = _menu, Visible = true };
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left) ToggleExpandedRequested?.Invoke(this, EventArgs.Empty);
        };
    }

    public event EventHandler? ToggleExpandedRequested;
    /// <summary>一時停止の長さ。null は再開。</summary>
    public event EventHandler<TimeSpan?>? SnoozeRequested;
    public event EventHandler? SettingsRequested;
    public event EventHandler? DiagnosticsRequested;
    public event EventHandler? OpenLogsRequested;
    public event EventHandler? AboutRequested;
    public event EventHandler? ExitRequested;

    public void UpdateBadge(int attentionCount, int runningCount)
    {
        _icon.Text = $"Claude Watch: 要対応 {attentionCount} / 実行中 {runningCount}";
        _icon.Icon = attentionCount > 0 ? _attentionIcon : _normalIcon;
    }

    public void ShowMenuAtCursor() => _menu.Show(Cursor.Position);

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
        _menu.Dispose();
        _normalIcon.Dispose();
        _attentionIcon.Dispose();
    }

    private static Icon BlankIcon()
    {
        using var bitmap = new Bitmap(16, 16);
        return Icon.FromHandle(bitmap.GetHicon());
    }
}
