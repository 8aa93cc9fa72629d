/*
 * One row of the expanded list, from a session: name, state in Japanese, time in the state, last
 * message, model and folder, the activation target, and a note when activation failed.
 */
using ClaudeWatch.App.Interop;
using ClaudeWatch.Core.Models;

namespace ClaudeWatch.App.ViewModels;

/// <summary>一覧の 1 行。</summary>
public sealed class SessionItemViewModel : ObservableObject
{
    private readonly DateTimeOffset _stateSince;
    private string _elapsedText = string.Empty;
    private string? _activationFailedText;

    public SessionItemViewModel(SessionInfo session, DateTimeOffset now)
    {
        SessionId = session.SessionId;
        DisplayName = session.DisplayName;
        StateText = StateTextOf(session.State);
        LastMessage = session.LastMessage;
        Model = session.Model;
        Folder = ActivationTarget.FolderNameOf(session.Cwd);
        Target = new ActivationTarget(session.HostWindowHandle, session.HostProcessId, Folder);
        _stateSince = session.StateSince;
        Refresh(now);
    }

    public string SessionId { get; }
    public string DisplayName { get; }
    public string StateText { get; }
    public string? LastMessage { get; }
    public string? Model { get; }
    public string? Folder { get; }
    public ActivationTarget Target { get; }
    /// <summary>その状態になってからの時間。</summary>
    public string ElapsedText { get => _elapsedText; private set => Set(ref _elapsedText, value); }
    public string? ActivationFailedText { get => _activationFailedText; private set => Set(ref _activationFailedText, value); }

    public void Refresh(DateTimeOffset now) => ElapsedText = DurationText(now - _stateSince);

    public void NotifyActivationFailed(DateTimeOffset at) =>
        ActivationFailedText = $"{at.ToLocalTime():HH:mm} にウィンドウへ移動できませんでした";

    internal static string DurationText(TimeSpan elapsed) => elapsed.TotalMinutes switch
    {
        < 1 => "1 分未満",
        < 60 => $"{(int)elapsed.TotalMinutes} 分",
        _ => $"{(int)elapsed.TotalHours} 時間 {elapsed.Minutes} 分",
    };

    private static string StateTextOf(SessionState state) => state switch
    {
        SessionState.Running => "実行中",
        SessionState.WaitingApproval => "承認待ち",
        SessionState.WaitingInput => "入力待ち",
        SessionState.Completed => "完了",
        SessionState.Error => "エラー",
        SessionState.Ended => "終了",
        _ => "待機中",
    };
}
