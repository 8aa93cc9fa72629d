/*
 * Where banners go: a work area in device pixels and the DPI scale to turn it into WPF units.
 * Primary is the primary screen's work area at scale 1.
 */
using System.Windows;
using Forms = System.Windows.Forms;

namespace ClaudeWatch.App.Interop;

/// <summary>通知バナーの表示先（作業領域のピクセル座標と拡大率）。</summary>
public readonly record struct NotificationPlacement(Rect WorkAreaPx, double Scale)
{
    public static NotificationPlacement Primary =>
        new(MonitorLayout.ToRect(Forms.Screen.PrimaryScreen!.WorkingArea), 1.0);
}
