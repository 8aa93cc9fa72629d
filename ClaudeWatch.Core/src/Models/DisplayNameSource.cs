namespace ClaudeWatch.Core.Models;

/// <summary>
/// Confidence ladder for <see cref="SessionInfo.DisplayName"/> (weakest → strongest).
/// Provenance keeps a weaker fallback from replacing better identity information:
/// session_id-only → cwd → provisional prompt title → a per-prompt session_title wins outright.
/// </summary>
public enum DisplayNameSource
{
    /// <summary>
    /// Declared weakest to strongest so sources can be compared numerically; adding a level means
    /// keeping that order.
    /// </summary>
    SessionId = 0,
    Cwd = 1,
    // Heuristic first-prompt text. Ranked below session_title, which is authoritative
    // about the same prompt and outranks it.
    ProvisionalPrompt = 2,
    // Claude Code's auto-generated per-prompt session_title. Authoritative, but only for
    // the current prompt: a later prompt's own title replaces an earlier one.
    SessionTitle = 3,
}
