/*
 * Immutable notification for one session: title, body, severity and whether to play a sound.
 */
namespace ClaudeWatch.Core.Notifications;

public sealed record NotificationRequest(
    string SessionId, string Title, string Body, NotificationSeverity Severity, bool WithSound);
