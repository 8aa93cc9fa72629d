/*
 * Shows a request as a Windows toast (title, body, the session id as an argument) through
 * Microsoft.Toolkit.Uwp.Notifications. The toast itself is silent: the sound sink alone plays the
 * sound, as the sound switch says. On a system without toasts it says so instead of trying.
 */
using System.Runtime.CompilerServices;
using ClaudeWatch.Core.Notifications;
using Microsoft.Toolkit.Uwp.Notifications;

namespace ClaudeWatch.App.Notifications;

/// <summary>Windows のトースト通知。</summary>
public sealed class WindowsToastPlatform
{
    /// <summary>トーストを出す。出せない環境なら false。表示の失敗は例外のまま返す。</summary>
    public bool TryShow(NotificationRequest request)
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763)) return false;
        Show(request);
        return true;
    }

    // Kept apart so that the toolkit is only loaded where toasts exist.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Show(NotificationRequest request) =>
        new ToastContentBuilder()
            .AddArgument("sessionId", request.SessionId)
            .AddText(request.Title)
            .AddText(request.Body)
            .AddAudio(new ToastAudio { Silent = true })
            .Show();
}
