/*
 * Finds the work area, in device pixels, of the monitor that holds a rectangle given in device
 * pixels, through Windows Forms' Screen.
 */
using System.Windows;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace ClaudeWatch.App.Interop;

/// <summary>モニタの作業領域（ピクセル）。</summary>
public static class MonitorLayout
{
    public static Rect WorkAreaFor(Rect boundsPx) =>
        ToRect(Forms.Screen.FromRectangle(new Drawing.Rectangle(
            (int)boundsPx.X, (int)boundsPx.Y, (int)boundsPx.Width, (int)boundsPx.Height)).WorkingArea);

    internal static Rect ToRect(Drawing.Rectangle area) => new(area.X, area.Y, area.Width, area.Height);
}
