/*
 * Holds the edition constants; the feature switches derive from IsFreeEdition, so here window
 * activation and compact-window dragging are off and one session is handled.
 */
namespace ClaudeWatch.App;

/// <summary>製品情報。</summary>
public static class ProductInfo
{
    /// <summary>この成果物が無償版であることを示す、実装に記録された単一の情報源。</summary>
    public const bool IsFreeEdition = true;

    /// <summary>
    /// Used in log messages and dialog titles.
    /// </summary>
    public const string DisplayName = "AI Work Watch for Claude Free";

    /// <summary>無償版の短い名称。</summary>
    public const string ShortEditionName = "Free";

    /// <summary>無償版が扱う Claude Code のセッションの数。</summary>
    public const int SessionLimit = 1;

    /// <summary>対象ウィンドウの復帰（フォアグラウンド化）が有効かどうか。無償版では無効。</summary>
    public static readonly bool SessionActivationEnabled = !IsFreeEdition;

    /// <summary>コンパクトのドラッグ移動が有効かどうか。無償版では無効。</summary>
    public static readonly bool CompactWindowMovementEnabled = !IsFreeEdition;

    /// <summary>プラン使用量の自動再取得の間隔。</summary>
    public static readonly TimeSpan AutomaticUsageRefreshInterval = TimeSpan.FromMinutes(15);
}
