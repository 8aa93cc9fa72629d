namespace ClaudeWatch.Core.Notifications;

/// <summary>
/// 通知の出し先（トースト・バナー・音）。WatchService が判定済みの要求を渡す。
/// </summary>
public interface INotificationSink
{
    void Notify(NotificationRequest request);
}
