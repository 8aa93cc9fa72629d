/*
 * Carries the window handle, process id and working-folder name that pick which editor window to
 * raise, and derives the folder name from a raw working-directory path.
 */
namespace ClaudeWatch.App.Interop;

/// <summary>
/// How a session row identifies the VS Code window it should raise. It is handed to
/// <see cref="WindowActivator.Activate"/>.
/// </summary>
/// <remarks>
/// There is deliberately no Window Title here, and no session id, file name, body text or agent
/// name.
/// <para/>
/// What it carries: the window handle, the Claude process id of the session, and the
/// working-directory folder name.
/// </remarks>
public readonly record struct ActivationTarget(
    long? WindowHandle,
    int? ProcessId,
    string? CwdFolderName)
{
    public const int MinFolderNameLength = 2;

    /// <summary>
    /// Last path segment of <paramref name="cwd"/>, or null when there is none (empty path or a
    /// bare drive root).
    /// </summary>
    public static string? FolderNameOf(string? cwd)
    {
        if (string.IsNullOrWhiteSpace(cwd))
        {
            return null;
        }

        // Either slash style is accepted, and trailing slashes are dropped so that "C:\src\app\"
        // becomes "C:/src/app" and yields "app".
        var normalized = cwd.Replace('\\', '/').TrimEnd('/');
        var lastSlash = normalized.LastIndexOf('/');
        var name = lastSlash < 0 ? normalized : normalized.Substring(lastSlash + 1);

        // "C:\" trims to "C:", which ends with a colon and gives null; "/" trims to empty and also
        // gives null.
        if (name.Length != 0 && !name.EndsWith(':'))
        {
            return name;
        }

        return null;
    }
}
