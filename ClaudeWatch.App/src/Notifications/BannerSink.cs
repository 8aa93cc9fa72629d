/*
 * The fallback notification: on the UI thread, a small topmost banner with the title and body at
 * the bottom right of the placement's work area, closing by itself after a few seconds. A click
 * asks to activate the session only when activation is enabled, and closes the banner.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ClaudeWatch.App.Interop;
using ClaudeWatch.Core.Abstractions;
using ClaudeWatch.Core.Notifications;

namespace ClaudeWatch.App.Notifications;

/// <summary>アプリ自身が出す通知バナー。</summary>
public sealed class BannerSink : INotificationSink
{
    private const double Width = 320;
    private const double Margin = 12;
    private static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(6);

    private readonly Dispatcher _dispatcher;
    private readonly Func<string, bool> _activateSession;
    private readonly Func<NotificationPlacement> _placement;
    private readonly IAppLogger _logger;
    private readonly bool _activationEnabled;

    public BannerSink(
        Dispatcher dispatcher, Func<string, bool> activateSession, Func<NotificationPlacement> placement,
        IAppLogger logger, bool activationEnabled)
    {
        _dispatcher = dispatcher;
        _activateSession = activateSession;
        _placement = placement;
        _logger = logger;
        _activationEnabled = activationEnabled;
    }

    public void Notify(NotificationRequest request) => _dispatcher.BeginInvoke(() =>
    {
        try { Show(request); }
        catch (Exception ex) { _logger.Error("通知バナーを表示できませんでした。", ex); }
    });

    private void Show(NotificationRequest request)
    {
        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = request.Title, FontWeight = FontWeights.Bold, TextTrimming = TextTrimming.CharacterEllipsis });
        text.Children.Add(new TextBlock { Text = request.Body, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
        var banner = new Window
        {
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            Topmost = true,
            ShowInTaskbar = false,
            ShowActivated = false,
            Width = Width,
            SizeToContent = SizeToContent.Height,
            Background = request.Severity == NotificationSeverity.Error ? Brushes.MistyRose : Brushes.WhiteSmoke,
            Content = new Border { Padding = new Thickness(12), BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Child = text },
        };
        var placement = _placement();
        var workArea = placement.WorkAreaPx;
        banner.Loaded += (_, _) =>
        {
            banner.Left = workArea.Right / placement.Scale - Width - Margin;
            banner.Top = workArea.Bottom / placement.Scale - banner.ActualHeight - Margin;
        };
        banner.MouseLeftButtonUp += (_, _) =>
        {
            if (_activationEnabled) _activateSession(request.SessionId);
            banner.Close();
        };
        var timer = new DispatcherTimer { Interval = Lifetime };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            banner.Close();
        };
        banner.Closed += (_, _) => timer.Stop();
        banner.Show();
        timer.Start();
    }
}
