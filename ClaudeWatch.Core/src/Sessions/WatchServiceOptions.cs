namespace ClaudeWatch.Core.Sessions;

/// <summary>WatchService の周期と使用量の自動取得の設定。</summary>
public sealed class WatchServiceOptions
{
    /// <summary>Prune と Claude アプリの監視を行う周期。</summary>
    public TimeSpan TickInterval { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>プラン使用量の自動取得の間隔。</summary>
    public TimeSpan UsageRefreshInterval { get; init; } = TimeSpan.FromMinutes(15);

    /// <summary>プラン使用量を起動時と一定間隔で自動取得するかどうか。</summary>
    public bool UsageRefreshEnabled { get; init; }
}
