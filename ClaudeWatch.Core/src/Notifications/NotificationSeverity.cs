/*
 * The three severity levels a notification request can carry.
 */
namespace ClaudeWatch.Core.Notifications;

public enum NotificationSeverity { Info, Warning, Error }
