/*
 * The expanded session list under the compact window: the sections, the "+N" row and the usage
 * card with its refresh button. A timer keeps the times current from the clock. It closes once,
 * through CloseOnce or when it loses focus; a row click asks to activate that session.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ClaudeWatch.App.Interop;
using ClaudeWatch.App.ViewModels;
using ClaudeWatch.Core.Abstractions;

namespace ClaudeWatch.App.Views;

/// <summary>拡張 UI（セッション一覧と使用量）。</summary>
public partial class ExpandedWindow : Window
{
    private const double Gap = 4;
    private readonly Func<SessionItemViewModel, bool> _activate;
    private readonly Action _refreshUsage;
    private readonly DispatcherTimer _timer;
    private bool _closing;

    public ExpandedWindow(SessionListViewModel list, IClock clock, Func<SessionItemViewModel, bool> activate, Action refreshUsage)
    {
        InitializeComponent();
        DataContext = list;
        _activate = activate;
        _refreshUsage = refreshUsage;
        _timer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => list.Refresh(clock.UtcNow), Dispatcher);
        Deactivated += (_, _) => CloseOnce();
        Closed += (_, _) => _timer.Stop();
    }

    /// <summary>一度だけ閉じる（閉じる途中の Deactivated で二重に閉じない）。</summary>
    public void CloseOnce()
    {
        if (_closing) return;
        _closing = true;
        Close();
    }

    /// <summary>コンパクト UI（ピクセル）の下へ置く。下に収まらなければ上へ置き、作業領域からはみ出さない。</summary>
    public void PlaceUnder(Rect anchorPx)
    {
        var scale = IsLoaded ? VisualTreeHelper.GetDpi(this).DpiScaleX : 1.0;
        var work = MonitorLayout.WorkAreaFor(anchorPx);
        var width = double.IsNaN(ActualWidth) || ActualWidth == 0 ? Width : ActualWidth;
        var height = ActualHeight;
        var left = anchorPx.Right / scale - width;
        var top = anchorPx.Bottom / scale + Gap;
        if (top + height > work.Bottom / scale) top = anchorPx.Top / scale - height - Gap;
        Left = Math.Clamp(left, work.Left / scale, Math.Max(work.Left / scale, work.Right / scale - width));
        Top = Math.Max(top, work.Top / scale);
    }

    private void OnRowClicked(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: SessionItemViewModel item }) _activate(item);
    }

    private void OnRefreshClicked(object sender, RoutedEventArgs e) => _refreshUsage();
}
