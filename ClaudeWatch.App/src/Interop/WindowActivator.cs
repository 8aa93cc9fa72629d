/*
 * Brings a session's window to the foreground: its recorded window handle, else the main window of
 * its process; a minimized window is restored first. Only reached when the edition enables
 * activation.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using ClaudeWatch.Core.Abstractions;

namespace ClaudeWatch.App.Interop;

/// <summary>対象ウィンドウを前面に出す。</summary>
public static class WindowActivator
{
    private const int SwRestore = 9;

    public static bool Activate(ActivationTarget target, IAppLogger logger)
    {
        var handle = target.WindowHandle is long value and not 0 ? new IntPtr(value) : MainWindowOf(target.ProcessId);
        if (handle == IntPtr.Zero || !IsWindow(handle))
        {
            logger.Warn($"前面に出すウィンドウが見つかりません（フォルダ: {target.CwdFolderName}）。");
            return false;
        }
        if (IsIconic(handle)) ShowWindow(handle, SwRestore);
        return SetForegroundWindow(handle);
    }

    private static IntPtr MainWindowOf(int? processId)
    {
        if (processId is not { } id) return IntPtr.Zero;
        try
        {
            using var process = Process.GetProcessById(id);
            return process.MainWindowHandle;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return IntPtr.Zero;
        }
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsIconic(IntPtr hWnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetForegroundWindow(IntPtr hWnd);
}
