namespace ClaudeWatch.Core.Settings;

// アプリ設定。
public sealed class AppSettings
{
    // 通知音の音源にするファイルの絶対パス（既定の音を鳴らすときは null）
    public string? SoundFilePath { get; set; }
    // 通知を一時停止する期限（停止していなければ null）
    public DateTimeOffset? SnoozeUntil { get; set; }
    // Windows の起動時に開始する
    public bool StartWithWindows { get; set; }
    // すべてのセッションが静かなときに表示を淡くする
    public bool DimWhenAllQuiet { get; set; }
    // コンパクトウィンドウの横方向オフセット
    public double CompactWindowOffsetX { get; set; }
    // コンパクトウィンドウのアンカー位置（ピクセル。未設定なら null）
    public double? CompactWindowAnchorXPx { get; set; }
    /// <summary>
    /// Both anchor coordinates are nullable together; a null means no saved position, unlike
    /// CompactWindowOffsetX, which always has a value.
    /// </summary>
    public double? CompactWindowAnchorYPx { get; set; }
    // Toast 通知を出す状態
    public bool NotifyOnApproval { get; set; } = true;
    /// <summary>
    /// These four flags default to true, so a settings file that lacks them still notifies for
    /// every state.
    /// </summary>
    public bool NotifyOnInput { get; set; } = true;
    public bool NotifyOnError { get; set; } = true;
    public bool NotifyOnCompleted { get; set; } = true;
    // 通知音の有効状態
    public bool SoundEnabled { get; set; } = true;
    // 同一セッション・同一状態の Toast 狭義デデュプ
    public TimeSpan NotificationDebounce { get; set; } = TimeSpan.FromSeconds(30);
    // アクティブ（非終端）セッションのフックイベント未受信 TTL
    public int SessionTtlMinutes { get; set; } = 30;
    // Completed/Error の表示保持（分）。0 = 即時除外
    public int CompletedRetentionMinutes { get; set; } = 30;
    // Waiting セクション内の表示上限
    public int WaitingSectionMaxItems { get; set; } = 10;
    // Waiting に入ってから Toast 監視対象になるまでの最小滞留
    public TimeSpan MinWaitDwell { get; set; } = TimeSpan.FromSeconds(3);
    // プロセス消失から Completed/Error へ遷移するまでの猶予
    public TimeSpan GhostGracePeriod { get; set; } = TimeSpan.FromSeconds(5);
    // 待機入り時刻不明のまま放置された Waiting を Completed とみなすまでの静穏期間
    public TimeSpan DeferredCompletionQuietPeriod { get; set; } = TimeSpan.FromMinutes(10);
    // 監視対象から除外するディレクトリ
    public string[] ExcludedPathPatterns { get; set; } = Array.Empty<string>();
    // Claude Code アプリの終了を監視して ClaudeWatch も終了させる
    public bool ExitWithClaudeApp { get; set; } = true;
    // 受理済み記録の保存からの保持日数
    public int LogRetentionDays { get; set; } = 7;
}
