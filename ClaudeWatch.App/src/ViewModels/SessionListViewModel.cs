/*
 * The expanded list: rows rebuilt from each snapshot in the sections attention, running and
 * waiting, a "+N" row for the waiting sessions that did not fit, and the usage card. Refresh keeps
 * the times current between snapshots.
 */
using ClaudeWatch.Core.Models;

namespace ClaudeWatch.App.ViewModels;

/// <summary>拡張 UI のセッション一覧。</summary>
public sealed class SessionListViewModel : ObservableObject
{
    public IReadOnlyList<SessionItemViewModel> Attention { get; private set; } = [];
    public IReadOnlyList<SessionItemViewModel> Running { get; private set; } = [];
    public IReadOnlyList<SessionItemViewModel> Waiting { get; private set; } = [];
    /// <summary>Waiting に入りきらなかった件数の行。なければ null。</summary>
    public string? OverflowText { get; private set; }
    public bool IsEmpty => Attention.Count + Running.Count + Waiting.Count == 0 && OverflowText is null;
    public UsageCardViewModel Usage { get; } = new();

    public void Apply(WatchSnapshot snapshot, DateTimeOffset now)
    {
        Attention = snapshot.Attention.Select(session => new SessionItemViewModel(session, now)).ToList();
        Running = snapshot.Running.Select(session => new SessionItemViewModel(session, now)).ToList();
        Waiting = snapshot.Waiting.Select(session => new SessionItemViewModel(session, now)).ToList();
        OverflowText = snapshot.WaitingOverflowCount > 0 ? $"+{snapshot.WaitingOverflowCount} 件" : null;
        Usage.Apply(snapshot, now);
        Raise(string.Empty);
    }

    public void Refresh(DateTimeOffset now)
    {
        foreach (var item in Items) item.Refresh(now);
        Usage.Refresh(now);
    }

    public SessionItemViewModel? Find(string sessionId) => Items.FirstOrDefault(item => item.SessionId == sessionId);

    private IEnumerable<SessionItemViewModel> Items => Attention.Concat(Running).Concat(Waiting);
}
