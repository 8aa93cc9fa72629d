/*
 * Decides whether a working directory falls under any excluded pattern. Both the path and each
 * pattern go through Normalize, and the path matches when it equals a pattern or starts with that
 * pattern plus '/'.
 */
namespace ClaudeWatch.Core.Settings;

/// <summary>作業ディレクトリが除外対象かを判定する。</summary>
public static class PathMatcher
{
    /// <summary>
    /// パスがいずれかの除外パターン配下にあるかを判定する。
    /// パターンは Windows 区切り・大文字小文字を無視して正規化した上でプレフィックス比較する。
    /// </summary>
    public static bool IsExcluded(string? path, IEnumerable<string>? patterns)
    {
        if (patterns is null) return false;
        var normalizedPath = Normalize(path);
        if (normalizedPath is null) return false;

        foreach (var pattern in patterns)
        {
            var normalizedPattern = Normalize(pattern);
            if (normalizedPattern is null) continue;

            // 完全一致、またはパターン配下の階層
            if (normalizedPath.Equals(normalizedPattern, StringComparison.Ordinal)
                || normalizedPath.StartsWith(normalizedPattern + "/", StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>パスを正規化する（区切り統一・末尾区切り除去・大文字小文字無視で比較用文字列化）。</summary>
    public static string? Normalize(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;

        var normalized = path.Trim().Replace('\\', '/');

        // 先頭の ~ は区切り統一後に判定し、'/' 区切りのユーザープロファイルに展開する
        if (normalized == "~" || normalized.StartsWith("~/", StringComparison.Ordinal))
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).Replace('\\', '/').TrimEnd('/');
            // The slice keeps the separator after '~', so '~/src' becomes the profile path
            // followed by '/src'.
            normalized = home + normalized[1..];
        }

        normalized = normalized.TrimEnd('/');
        // An input made only of separators, such as '/', trims to empty and returns null, so
        // IsExcluded skips it.
        return normalized.Length == 0 ? null : normalized.ToLowerInvariant();
    }
}
