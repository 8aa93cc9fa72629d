using ClaudeWatch.Core.Abstractions;
using ClaudeWatch.Core.Models;
using ClaudeWatch.Core.Settings;

namespace ClaudeWatch.Core.Notifications;

/// <summary>
/// 状態遷移を通知するかを決める（状態ごとの有効設定・一時停止・同一状態の連続抑止・音の有無）。
/// 監視スレッドでだけ呼ぶ。
/// </summary>
public sealed class NotificationDecider
{
    private readonly IClock _clock;
    private readonly AppSettings _settings;
    private readonly Dictionary<(string SessionId, SessionState State), DateTimeOffset> _lastNotifiedAt = new();

    public NotificationDecider(IClock clock, AppSettings settings)
    {
        _clock = clock;
        _settings = settings;
    }

    /// <summary>通知するなら要求を、しないなら null を返す。</summary>
    public NotificationRequest? Decide(StateTransition transition)
    {
        var (enabled, stateText, severity) = transition.To switch
        {
            SessionState.WaitingApproval => (_settings.NotifyOnApproval, "承認を待っています", NotificationSeverity.Warning),
            SessionState.WaitingInput => (_settings.NotifyOnInput, "入力を待っています", NotificationSeverity.Warning),
            SessionState.Error => (_settings.NotifyOnError, "エラーで停止しました", NotificationSeverity.Error),
            SessionState.Completed => (_settings.NotifyOnCompleted, "完了しました", NotificationSeverity.Info),
            _ => (false, string.Empty, NotificationSeverity.Info),
        };
        if (!enabled) return null;

        var now = _clock.UtcNow;
        if (_settings.SnoozeUntil is { } until && until > now) return null;

        // Only a notification actually sent starts the debounce window.
        var key = (transition.Session.SessionId, transition.To);
        if (_lastNotifiedAt.TryGetValue(key, out var last) && now - last < _settings.NotificationDebounce) return null;
        _lastNotifiedAt[key] = now;

        var message = transition.Session.LastMessage;
        var body = string.IsNullOrWhiteSpace(message) ? stateText : stateText + "\n" + message;
        return new NotificationRequest(
            transition.Session.SessionId, transition.Session.DisplayName, body, severity, _settings.SoundEnabled);
    }
}
