/*
 * The small borderless topmost window with the counts. It opens at the saved anchor (device
 * pixels), else at the bottom right of the primary work area shifted by the offset. A left click
 * asks to toggle the list and a right click for the tray menu; dragging works only when the
 * edition allows it. When the displays change and the window is no longer inside a work area, it
 * is put back and the new anchor is saved.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ClaudeWatch.App.Interop;
using ClaudeWatch.App.ViewModels;
using Microsoft.Win32;

namespace ClaudeWatch.App.Views;

/// <summary>コンパクト UI。</summary>
public partial class CompactWindow : Window
{
    private const double EdgeMargin = 16;
    private readonly Point? _savedAnchorPx;
    private readonly double _offsetX;
    private readonly Action<Point> _saveAnchor;

    public CompactWindow(CompactViewModel viewModel, Point? savedAnchorPx, double offsetX, Action<Point> saveAnchor)
    {
        InitializeComponent();
        DataContext = viewModel;
        _savedAnchorPx = savedAnchorPx;
        _offsetX = offsetX;
        _saveAnchor = saveAnchor;
        Loaded += (_, _) => PlaceInitially();
        MouseLeftButtonDown += OnLeftButtonDown;
        MouseRightButtonUp += (_, _) => MenuRequested?.Invoke(this, EventArgs.Empty);
        SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        Closed += (_, _) => SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
    }

    public event EventHandler? ToggleRequested;
    public event EventHandler? MenuRequested;

    /// <summary>DPI の拡大率（表示前は 1）。</summary>
    public double Scale => IsLoaded ? VisualTreeHelper.GetDpi(this).DpiScaleX : 1.0;

    /// <summary>ウィンドウの位置と大きさ（ピクセル）。表示前は null。</summary>
    public Rect? BoundsPx => IsLoaded
        ? new Rect(Left * Scale, Top * Scale, ActualWidth * Scale, ActualHeight * Scale)
        : null;

    private void PlaceInitially()
    {
        if (_savedAnchorPx is { } anchor)
        {
            Left = anchor.X / Scale;
            Top = anchor.Y / Scale;
            return;
        }
        var work = NotificationPlacement.Primary.WorkAreaPx;
        Left = work.Right / Scale - ActualWidth - EdgeMargin + _offsetX;
        Top = work.Bottom / Scale - ActualHeight - EdgeMargin;
    }

    private void OnLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (ProductInfo.CompactWindowMovementEnabled)
        {
            var before = new Point(Left, Top);
            DragMove();
            if (before != new Point(Left, Top))
            {
                _saveAnchor(new Point(Left * Scale, Top * Scale));
                return;
            }
        }
        ToggleRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnDisplaySettingsChanged(object? sender, EventArgs e) => Dispatcher.BeginInvoke(() =>
    {
        if (BoundsPx is not { } bounds) return;
        var work = MonitorLayout.WorkAreaFor(bounds);
        if (work.Contains(bounds)) return;
        var x = Math.Clamp(bounds.X, work.Left, Math.Max(work.Left, work.Right - bounds.Width));
        var y = Math.Clamp(bounds.Y, work.Top, Math.Max(work.Top, work.Bottom - bounds.Height));
        Left = x / Scale;
        Top = y / Scale;
        _saveAnchor(new Point(x, y));
    });
}
