/*
 * Creates or removes the shortcut to the executable in the user's Startup folder, through the
 * Windows Script Host's shell object; a failure is logged and reported as false.
 */
using System.IO;
using ClaudeWatch.Core.Abstractions;

namespace ClaudeWatch.App;

/// <summary>Windows の起動時に開くためのショートカット。</summary>
public static class StartupShortcut
{
    public static bool Apply(bool enabled, string executablePath, IAppLogger? logger = null)
    {
        var shortcutPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Startup), ProductInfo.DisplayName + ".lnk");
        try
        {
            if (!enabled)
            {
                File.Delete(shortcutPath);
                return true;
            }
            var shellType = Type.GetTypeFromProgID("WScript.Shell")
                            ?? throw new InvalidOperationException("WScript.Shell がありません。");
            dynamic shell = Activator.CreateInstance(shellType)!;
            var shortcut = shell.CreateShortcut(shortcutPath);
            shortcut.TargetPath = executablePath;
            shortcut.WorkingDirectory = Path.GetDirectoryName(executablePath);
            shortcut.Save();
            return true;
        }
        catch (Exception ex)
        {
            logger?.Error($"自動起動のショートカットを{(enabled ? "作成" : "削除")}できませんでした: {shortcutPath}", ex);
            return false;
        }
    }
}
