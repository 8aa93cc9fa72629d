/*
 * What the compact window shows: the attention, running and waiting counts and the five-hour
 * usage figure, and whether to dim because nothing needs attention or runs (when the settings ask).
 */
using ClaudeWatch.Core.Models;
using ClaudeWatch.Core.Settings;

namespace ClaudeWatch.App.ViewModels;

/// <summary>コンパクト UI の表示内容。</summary>
public sealed class CompactViewModel : ObservableObject
{
    private readonly AppSettings _settings;
    private int _attentionCount;
    private int _runningCount;
    private int _waitingCount;
    private string _fiveHourText = "5h --";
    private bool _isQuiet;

    public CompactViewModel(AppSettings settings) => _settings = settings;

    public int AttentionCount { get => _attentionCount; private set => Set(ref _attentionCount, value); }
    public int RunningCount { get => _runningCount; private set => Set(ref _runningCount, value); }
    public int WaitingCount { get => _waitingCount; private set => Set(ref _waitingCount, value); }
    public string FiveHourText { get => _fiveHourText; private set => Set(ref _fiveHourText, value); }
    /// <summary>淡く表示するかどうか。</summary>
    public bool IsQuiet { get => _isQuiet; private set => Set(ref _isQuiet, value); }

    public void Apply(WatchSnapshot snapshot)
    {
        AttentionCount = snapshot.AttentionCount;
        RunningCount = snapshot.RunningCount;
        WaitingCount = snapshot.Waiting.Count + snapshot.WaitingOverflowCount;
        FiveHourText = snapshot.Usage?.FiveHourUsedPercent is { } percent ? $"5h {percent:0}%" : "5h --";
        IsQuiet = _settings.DimWhenAllQuiet && AttentionCount == 0 && RunningCount == 0;
    }
}
