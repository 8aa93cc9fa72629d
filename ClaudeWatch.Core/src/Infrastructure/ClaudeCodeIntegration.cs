using System.Text;
using System.Text.Json;
using ClaudeWatch.Core.Providers;

namespace ClaudeWatch.Core.Infrastructure;

/// <summary>
/// Claude Code との連携が何に依存しているか（ユーザー設定のフックとステータスライン、パイプ名、
/// データフォルダ、使用量の CLI）を利用者向けの文章にする。
/// </summary>
public static class ClaudeCodeIntegration
{
    /// <summary>The hook events that <see cref="ClaudeCodeProvider"/> maps.</summary>
    private static readonly string[] HookEvents =
    [
        "SessionStart", "UserPromptSubmit", "Stop", "StopFailure", "PostToolBatch",
        "SubagentStart", "SubagentStop", "SessionEnd", "PermissionRequest", "Notification",
    ];

    public static string Describe()
    {
        var settingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "settings.json");
        var text = new StringBuilder();
        text.AppendLine($"Claude Code のユーザー設定: {settingsPath}");
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(settingsPath));
            var root = document.RootElement;
            var hooks = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("hooks", out var h)
                && h.ValueKind == JsonValueKind.Object ? h : (JsonElement?)null;
            foreach (var hookEvent in HookEvents)
            {
                var configured = hooks is { } all && all.TryGetProperty(hookEvent, out var entries)
                    && entries.ValueKind == JsonValueKind.Array && entries.GetArrayLength() > 0;
                text.AppendLine($"  フック {hookEvent}: {(configured ? "設定あり" : "未設定")}");
            }
            var statusLine = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("statusLine", out var s)
                && s.ValueKind == JsonValueKind.Object && s.TryGetProperty("command", out var command)
                && command.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(command.GetString());
            text.AppendLine($"  ステータスライン: {(statusLine ? "設定あり" : "未設定")}");
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            text.AppendLine("  設定ファイルがありません（フックとステータスラインは未設定です）。");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            text.AppendLine($"  設定ファイルを読み取れません: {ex.Message}");
        }

        text.AppendLine($"パイプ名: {IpcNames.Pipe}");
        text.AppendLine($"データフォルダ: {ClaudeWatchPaths.Root}");
        var cli = UsageCliReader.TryResolveExecutablePath();
        text.Append(cli is null ? "使用量の CLI: 見つかりません（使用量の自動更新は行いません）" : $"使用量の CLI: {cli}");
        return text.ToString();
    }
}
