namespace ClaudeWatch.Core.Settings;

// 設計書 5.1 のアプリ設定。plans より後から導入したものは既定値あり。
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
    // Toast 通知を出す状態（設計書 5.5 / 6.3）
    public bool NotifyOnApproval { get; set; } = true;
    /// <summary>
    /// These four flags default to true, so a settings file that lacks them still notifies for
    /// every state.
    /// </summary>
    public bool NotifyOnInput { get; set; } = true;
    public bool NotifyOnError { get; set; } = true;
    public bool NotifyOnCompleted { get; set; } = true;
    // 通知音の有効状態（設計書 7.2 OPEN-05）
    public bool SoundEnabled { get; set; } = true;
    // 同一セッション・同一状態の Toast 狭義デデュプ（設計書 6.3）
    public TimeSpan NotificationDebounce { get; set; } = TimeSpan.FromSeconds(30);
    // アクティブ（非終端）セッションのフックイベント未受信 TTL（設計書 6.2 OPEN-06）
    public int SessionTtlMinutes { get; set; } = 30;
    // Completed/Error の表示保持（分、設計書 6.1 SR-EP-02 / 5.2）。0 = 即時除外
    public int CompletedRetentionMinutes { get; set; } = 30;
    // Waiting セクション内の表示上限（設計書 5.4）
    public int WaitingSectionMaxItems { get; set; } = 10;
    // Waiting に入ってから Toast 監視対象になるまでの最小滞留（設計書 7.1 OPEN-01）
    public TimeSpan MinWaitDwell { get; set; } = TimeSpan.FromSeconds(3);
    // プロセス消失から Completed/Error へ遷移するまでの猶予（設計書 6.1 SR-RE-06）
    public TimeSpan GhostGracePeriod { get; set; } = TimeSpan.FromSeconds(5);
    // 待機入り時刻不明のまま放置された Waiting を Completed とみなすまでの静穏期間（設計書 7.1 OPEN-07）
    public TimeSpan DeferredCompletionQuietPeriod { get; set; } = TimeSpan.FromMinutes(10);
    // 監視対象から除外するディレクトリ（設計書 7.4 OPEN-02）
    public string[] ExcludedPathPatterns { get; set; } = Array.Empty<string>();
    // Claude Code アプリの終了を監視して ClaudeWatch も終了させる（設計書 7.7 KG-01）
    public bool ExitWithClaudeApp { get; set; } = true;
    // 受理済み記録の保存からの保持日数（設計書 8.2）
    public int LogRetentionDays { get; set; } = 7;
}
