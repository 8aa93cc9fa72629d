/*
 * The settings form: the user-editable settings as form fields (numbers as the text typed, the
 * excluded paths one per line) and the start-with-Windows switch. TryApplyTo checks every value
 * first and then writes them all, or changes nothing and says what was wrong.
 */
using System.IO;
using ClaudeWatch.Core.Settings;

namespace ClaudeWatch.App.ViewModels;

/// <summary>設定画面の入力値。</summary>
public sealed class SettingsViewModel : ObservableObject
{
    public SettingsViewModel(AppSettings settings)
    {
        NotifyOnApproval = settings.NotifyOnApproval;
        NotifyOnInput = settings.NotifyOnInput;
        NotifyOnError = settings.NotifyOnError;
        NotifyOnCompleted = settings.NotifyOnCompleted;
        SoundEnabled = settings.SoundEnabled;
        SoundFilePath = settings.SoundFilePath ?? string.Empty;
        DimWhenAllQuiet = settings.DimWhenAllQuiet;
        ExitWithClaudeApp = settings.ExitWithClaudeApp;
        CompletedRetentionMinutes = settings.CompletedRetentionMinutes.ToString();
        SessionTtlMinutes = settings.SessionTtlMinutes.ToString();
        WaitingSectionMaxItems = settings.WaitingSectionMaxItems.ToString();
        LogRetentionDays = settings.LogRetentionDays.ToString();
        ExcludedPaths = string.Join(Environment.NewLine, settings.ExcludedPathPatterns);
        StartWithWindows = settings.StartWithWindows;
    }

    public bool NotifyOnApproval { get; set; }
    public bool NotifyOnInput { get; set; }
    public bool NotifyOnError { get; set; }
    public bool NotifyOnCompleted { get; set; }
    public bool SoundEnabled { get; set; }
    /// <summary>空なら既定の音。</summary>
    public string SoundFilePath { get; set; }
    public bool DimWhenAllQuiet { get; set; }
    public bool ExitWithClaudeApp { get; set; }
    public string CompletedRetentionMinutes { get; set; }
    public string SessionTtlMinutes { get; set; }
    public string WaitingSectionMaxItems { get; set; }
    public string LogRetentionDays { get; set; }
    /// <summary>除外するフォルダ（1 行に 1 つ）。</summary>
    public string ExcludedPaths { get; set; }
    public bool StartWithWindows { get; set; }

    public bool TryApplyTo(AppSettings settings, out string? error)
    {
        var retention = Number(CompletedRetentionMinutes, 0, 1440);
        var ttl = Number(SessionTtlMinutes, 1, 1440);
        var waiting = Number(WaitingSectionMaxItems, 0, 100);
        var logDays = Number(LogRetentionDays, 1, 365);
        var sound = string.IsNullOrWhiteSpace(SoundFilePath) ? null : SoundFilePath.Trim();
        error = retention is null ? "完了の表示保持は 0〜1440 分で入力してください。"
            : ttl is null ? "セッションの有効期間は 1〜1440 分で入力してください。"
            : waiting is null ? "待機中の表示件数は 0〜100 件で入力してください。"
            : logDays is null ? "ログの保持日数は 1〜365 日で入力してください。"
            : sound is not null && !File.Exists(sound) ? $"通知音のファイルが見つかりません: {sound}"
            : null;
        if (error is not null) return false;

        settings.NotifyOnApproval = NotifyOnApproval;
        settings.NotifyOnInput = NotifyOnInput;
        settings.NotifyOnError = NotifyOnError;
        settings.NotifyOnCompleted = NotifyOnCompleted;
        settings.SoundEnabled = SoundEnabled;
        settings.SoundFilePath = sound;
        settings.DimWhenAllQuiet = DimWhenAllQuiet;
        settings.ExitWithClaudeApp = ExitWithClaudeApp;
        settings.CompletedRetentionMinutes = retention!.Value;
        settings.SessionTtlMinutes = ttl!.Value;
        settings.WaitingSectionMaxItems = waiting!.Value;
        settings.LogRetentionDays = logDays!.Value;
        settings.ExcludedPathPatterns = ExcludedPaths
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        settings.StartWithWindows = StartWithWindows;
        return true;
    }

    private static int? Number(string text, int min, int max) =>
        int.TryParse(text.Trim(), out var number) && number >= min && number <= max ? number : null;
}
