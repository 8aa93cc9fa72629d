/*
 * Shows each request as a Windows toast; when the toast cannot be shown it logs why and hands the
 * request to the fallback sink (the banner).
 */
using ClaudeWatch.Core.Abstractions;
using ClaudeWatch.Core.Notifications;

namespace ClaudeWatch.App.Notifications;

/// <summary>トースト通知の通知先。出せないときは代わりの通知先へ渡す。</summary>
public sealed class ToastSink : INotificationSink
{
    private readonly WindowsToastPlatform _platform;
    private readonly INotificationSink _fallback;
    private readonly IAppLogger _logger;

    public ToastSink(WindowsToastPlatform platform, INotificationSink fallback, IAppLogger logger)
    {
        _platform = platform;
        _fallback = fallback;
        _logger = logger;
    }

    public void Notify(NotificationRequest request)
    {
        try
        {
            if (_platform.TryShow(request)) return;
            _logger.Warn("この環境ではトースト通知を出せないため、バナーで通知します。");
        }
        catch (Exception ex)
        {
            _logger.Error("トースト通知を出せなかったため、バナーで通知します。", ex);
        }
        _fallback.Notify(request);
    }
}
