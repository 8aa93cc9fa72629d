/*
 * The usage card of the expanded list: the five-hour percentage and reset, the seven-day
 * percentage, the Fable window when present, the age of the figures, a text saying why there are
 * none, and the refresh button's state (unavailable without the CLI, busy while a refresh runs, a
 * note when the last one failed).
 */
using ClaudeWatch.Core.Models;

namespace ClaudeWatch.App.ViewModels;

/// <summary>プラン使用量のカード。</summary>
public sealed class UsageCardViewModel : ObservableObject
{
    private WatchSnapshot _snapshot = new();
    private bool _refreshAvailable;

    public string? FiveHourText { get; private set; }
    public string? SevenDayText { get; private set; }
    public string? FableText { get; private set; }
    public string? AgeText { get; private set; }
    /// <summary>数値を出せない理由。出せるときは null。</summary>
    public string? StatusText { get; private set; }
    public bool IsBusy { get; private set; }
    public bool CanRefresh => _refreshAvailable && !IsBusy;
    public string? RefreshErrorText { get; private set; }

    public void Apply(WatchSnapshot snapshot, DateTimeOffset now)
    {
        _snapshot = snapshot;
        Refresh(now);
    }

    public void Refresh(DateTimeOffset now)
    {
        var usage = _snapshot.Usage;
        FiveHourText = usage?.FiveHourUsedPercent is { } five
            ? $"5 時間枠: {five:0}%" + (usage.FiveHourResetsAt is { } reset ? $"（リセット {reset.ToLocalTime():M/d HH:mm}）" : string.Empty)
            : null;
        SevenDayText = usage is null ? null : $"7 日間: {usage.SevenDayUsedPercent:0}%";
        FableText = _snapshot.FableUsage is { } fable
            ? $"Fable: {fable.UsedPercent:0}%（リセット {fable.ResetsAt.ToLocalTime():M/d HH:mm}）"
            : null;
        AgeText = _snapshot.UsageCapturedAt is { } captured
            ? now - captured < TimeSpan.FromMinutes(1) ? "たった今取得" : $"{SessionItemViewModel.DurationText(now - captured)}前に取得"
            : null;
        StatusText = _snapshot.UsageAvailability switch
        {
            UsageAvailability.NeverReceived => "使用量はまだ届いていません",
            UsageAvailability.WindowReset => "5 時間枠がリセットされました（次の取得を待っています）",
            UsageAvailability.SourceLost => "使用量の更新が届かなくなっています",
            UsageAvailability.WindowMissing => "使用量に 5 時間枠の数値がありません",
            _ => null,
        };
        Raise(string.Empty);
    }

    /// <summary>使用量の CLI が見つからないときは更新ボタンを使えなくする。</summary>
    public void SetRefreshAvailability(bool available)
    {
        _refreshAvailable = available;
        Raise(nameof(CanRefresh));
    }

    public void BeginRefresh()
    {
        IsBusy = true;
        RefreshErrorText = null;
        Raise(string.Empty);
    }

    public void EndRefresh(bool succeeded)
    {
        IsBusy = false;
        RefreshErrorText = succeeded ? null : "使用量を取得できませんでした";
        Raise(string.Empty);
    }
}
