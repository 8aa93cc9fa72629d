using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;
using ClaudeWatch.Core.Abstractions;
using ClaudeWatch.Core.Models;

namespace ClaudeWatch.Core.Providers;

/// <summary>
/// Claude Code integration. Hooks provide semantic transitions; the status line provides a
/// high-fidelity heartbeat (model / context / rate limits) that can fill in anything missed while
/// ClaudeWatch was not running.
/// </summary>
public sealed class ClaudeCodeProvider : IAgentProvider
{
    /// <summary>Timestamp key injected by the receivers beside the payload.</summary>
    public const string OccurredAtKey = "cw_occurred_at";

    /// <summary>Stable id of the claude ancestor the hook/statusline process ran under — the only
    /// trustworthy terminal-tab/process link, injected beside the payload by the receivers
    /// (matches <see cref="AgentEvent.HostProcessId"/>).</summary>
    public const string HostProcessIdKey = "cw_host_pid";
    /// <summary>Window handle of that host terminal, 0 when none was found.</summary>
    public const string HostWindowHandleKey = "cw_host_hwnd";

    /// <summary>Maximum display length (Unicode text elements, see prompt normalization) of a local
    /// prompt-derived name before it is truncated with an ellipsis.</summary>
    private const int ProvisionalNameMaxLength = 30;

    private static readonly char[] PathSeparators = ['\\', '/'];

    private readonly IClock _clock;

    public ClaudeCodeProvider(IClock? clock = null) => _clock = clock ?? SystemClock.Instance;

    public string Id => "claude-code";

    public bool TryParseHookPayload(string json, out AgentEvent evt)
    {
        evt = default!;
        // On success the caller owns the returned document and the using block below disposes it.
        // On any failure no document is left open.
        if (!TryParseObject(json, out var document))
        {
            return false;
        }

        using (document)
        {
            var root = document.RootElement;
            var sessionId = GetString(root, "session_id");
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                return false;
            }

            // The kind is resolved before the name and message fields, because the error text and
            // the subagent exclusion below both depend on it. Unrecognized hook names come through
            // as Unknown instead of failing the parse.
            var kind = ResolveHookKind(root);
            var sessionTitle = GetString(root, "session_title");
            var cwd = GetString(root, "cwd");
            var agentId = GetString(root, "agent_id");
            var provisionalName = BuildProvisionalName(GetString(root, "prompt"));
            // The source is decided first and the name is then read from that same source, so
            // DisplayName and DisplayNameSource always agree.
            var nameSource = ResolveDisplayNameSource(sessionTitle, provisionalName, cwd);
            evt = new AgentEvent
            {
                ProviderId = Id,
                SessionId = sessionId,
                Kind = kind,
                OccurredAt = GetOccurredAt(root),
                Cwd = cwd,
                DisplayName = ResolveDisplayName(nameSource, sessionTitle, provisionalName, cwd, sessionId),
                DisplayNameSource = nameSource,
                // Prefer the latest assistant message, when the hook supplies one, as the card snippet.
                Message = GetString(root, "last_assistant_message")
                          ?? GetString(root, "message")
                          ?? BuildPermissionMessage(root),
                ErrorType = kind == AgentEventKind.TurnFailed ? GetString(root, "error") : null,
                HostProcessId = GetInt32(root, HostProcessIdKey),
                HostWindowHandle = GetInt64(root, HostWindowHandleKey),
                // A hook carrying agent_id comes from a subagent, while the session_id stays the
                // parent's. SubagentStart/SubagentStop hooks are subagent-scoped from their kind
                // alone, even when agent_id is missing.
                FromSubagent = !string.IsNullOrWhiteSpace(agentId)
                               || kind is AgentEventKind.SubagentStarted or AgentEventKind.SubagentCompleted,
                // The background_tasks array, when present, gives the number of subagents still
                // running; hooks without it leave the count unknown.
                RunningSubagentCount = CountRunningSubagents(
                    root, kind == AgentEventKind.SubagentCompleted ? agentId : null),
                SubagentId = agentId,
            };
            return true;
        }
    }

    public bool TryParseStatusPayload(string json, DateTimeOffset capturedAt, out AgentEvent evt)
    {
        // The out value is set to an empty event before validation, so the caller sees a non-null
        // object even when this returns false.
        evt = new AgentEvent();
        if (!TryParseObject(json, out var document))
        {
            return false;
        }

        using (document)
        {
            var root = document.RootElement;
            var sessionId = GetString(root, "session_id");
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                return false;
            }

            // The workspace directory wins over the top-level cwd, and either may be absent.
            // Status payloads carry no title or prompt, so the name falls back to the cwd leaf or
            // the short session id.
            var cwd = GetString(GetObject(root, "workspace"), "current_dir")
                      ?? GetString(root, "cwd");
            var nameSource = ResolveDisplayNameSource(sessionTitle: null, provisionalName: null, cwd);
            evt = new AgentEvent
            {
                ProviderId = Id,
                SessionId = sessionId,
                Kind = AgentEventKind.Heartbeat,
                OccurredAt = capturedAt,
                Cwd = cwd,
                DisplayName = ResolveDisplayName(nameSource, sessionTitle: null, provisionalName: null, cwd, sessionId),
                DisplayNameSource = nameSource,
                Model = GetString(GetObject(root, "model"), "display_name"),
                Usage = ReadUsage(root, capturedAt),
                ProgressFingerprint = BuildFingerprint(root),
            };
            return true;
        }
    }

    // ── Payload → state ──

    private static AgentEventKind ResolveHookKind(JsonElement root) => GetString(root, "hook_event_name") switch
    {
        "SessionStart" => AgentEventKind.SessionStarted,
        "UserPromptSubmit" => AgentEventKind.PromptSubmitted,
        "Stop" => AgentEventKind.TurnCompleted,
        "StopFailure" => AgentEventKind.TurnFailed,
        "PostToolBatch" => AgentEventKind.ProgressObserved,
        "SubagentStop" => AgentEventKind.SubagentCompleted,
        "SubagentStart" => AgentEventKind.SubagentStarted,
        "SessionEnd" => AgentEventKind.SessionEnded,
        "PermissionRequest" => AgentEventKind.NeedsApproval,
        "Notification" => ResolveNotificationKind(GetString(root, "notification_type")),
        _ => AgentEventKind.Unknown,
    };

    /// <summary>
    /// Notification types outside this list map to Unknown, which leaves the state unchanged in the
    /// state machine.
    /// </summary>
    private static AgentEventKind ResolveNotificationKind(string? notificationType) => notificationType switch
    {
        "permission_prompt" => AgentEventKind.NeedsApproval,
        "idle_prompt" or "agent_needs_input" or "elicitation_dialog" => AgentEventKind.NeedsInput,
        _ => AgentEventKind.Unknown,
    };

    /// <summary>PermissionRequest never carries a message; synthesize one from the tool so the UI
    /// can say what is being approved.</summary>
    private static string? BuildPermissionMessage(JsonElement root)
    {
        var toolName = GetString(root, "tool_name");
        if (toolName is null)
        {
            return null;
        }

        var detail = GetString(GetObject(root, "tool_input"), "command")
                     ?? GetString(GetObject(root, "tool_input"), "description");
        // For example, tool "Bash" with command "ls" gives "Bash: ls", and with neither command
        // nor description it gives "Bash".
        return detail is null ? toolName : $"{toolName}: {detail}";
    }

    /// <summary>
    /// Counts the session's subagents still running, from the payload's background_tasks array.
    /// <paramref name="excludeAgentId"/> (set only on SubagentCompleted) drops the subagent whose
    /// stop hook fired, in case it is still listed as running. Null = the field is absent.
    /// </summary>
    private static int? CountRunningSubagents(JsonElement root, string? excludeAgentId)
    {
        // A missing or non-array field returns null (the count is unknown), not 0. An empty array
        // returns 0.
        if (!root.TryGetProperty("background_tasks", out var tasks) || tasks.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var count = 0;
        foreach (var task in tasks.EnumerateArray())
        {
            // Entries that are not objects, or that lack a matching type or status, are skipped
            // without error. Comparisons are ordinal, so "Running" does not count.
            if (task.ValueKind == JsonValueKind.Object
                && string.Equals(GetString(task, "type"), "subagent", StringComparison.Ordinal)
                && string.Equals(GetString(task, "status"), "running", StringComparison.Ordinal)
                && (excludeAgentId is null || !string.Equals(GetString(task, "id"), excludeAgentId, StringComparison.Ordinal)))
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>Timestamp supplied by the receivers; falls back to the local clock when it is
    /// absent or cannot be parsed.</summary>
    private DateTimeOffset GetOccurredAt(JsonElement root) =>
        GetString(root, OccurredAtKey) is { } occurredAt
        && DateTimeOffset.TryParse(occurredAt, CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed
            : _clock.UtcNow;

    private static UsageInfo? ReadUsage(JsonElement root, DateTimeOffset capturedAt)
    {
        if (GetObject(root, "rate_limits") is not { } rateLimits)
        {
            return null;
        }

        // Either window may be missing. The getters then return null for the five-hour values,
        // while the seven-day percentage defaults to 0.
        var fiveHour = GetObject(rateLimits, "five_hour");
        var sevenDay = GetObject(rateLimits, "seven_day");
        return new UsageInfo
        {
            FiveHourUsedPercent = GetDouble(fiveHour, "used_percentage"),
            FiveHourResetsAt = GetUnixSeconds(fiveHour, "resets_at"),
            // A missing 7-day percentage reads as 0.
            SevenDayUsedPercent = GetDouble(sevenDay, "used_percentage") ?? 0.0,
            SevenDayResetsAt = GetUnixSeconds(sevenDay, "resets_at"),
            CapturedAt = capturedAt,
        };
    }

    /// <summary>Cost and token counters joined into one string, so any change marks progress.</summary>
    private static string BuildFingerprint(JsonElement root)
    {
        // A missing object or counter contributes an empty segment. For example, cost 0.12 with
        // tokens 500 and 40 gives "0.12|500|40", and no data at all gives "||". The raw number
        // text is used so formatting never hides a change.
        var cost = GetObject(root, "cost");
        var contextWindow = GetObject(root, "context_window");
        return string.Join('|',
            GetRawNumber(cost, "total_cost_usd"),
            GetRawNumber(contextWindow, "total_input_tokens"),
            GetRawNumber(contextWindow, "total_output_tokens"));
    }

    /// <summary>
    /// Four-tier fallback chain, applied in priority order: LLM session title →
    /// normalized user prompt → cwd leaf folder → first 8 chars of session id.
    /// </summary>
    private static DisplayNameSource ResolveDisplayNameSource(
        string? sessionTitle, string? provisionalName, string? cwd)
    {
        if (!string.IsNullOrWhiteSpace(sessionTitle))
        {
            return DisplayNameSource.SessionTitle;
        }

        if (!string.IsNullOrWhiteSpace(provisionalName))
        {
            return DisplayNameSource.ProvisionalPrompt;
        }

        // A cwd that is only slashes or whitespace has no leaf, so it falls through to the session
        // id.
        return LeafFolderName(cwd) is not null ? DisplayNameSource.Cwd : DisplayNameSource.SessionId;
    }

    private static string ResolveDisplayName(
        DisplayNameSource source,
        string? sessionTitle,
        string? provisionalName,
        string? cwd,
        string sessionId)
    {
        // The null-forgiving operators rely on ResolveDisplayNameSource having checked that the
        // chosen input is non-blank.
        return source switch
        {
            DisplayNameSource.SessionTitle => sessionTitle!,
            DisplayNameSource.ProvisionalPrompt => provisionalName!,
            DisplayNameSource.Cwd => LeafFolderName(cwd)!,
            _ => ShortSessionId(sessionId),
        };
    }

    /// <summary>
    /// Turns the user prompt into a local fallback name: whitespace normalized, a leading path
    /// reduced to its file name (see <see cref="FileNameWithoutExtension"/>), then truncated to
    /// <see cref="ProvisionalNameMaxLength"/> display characters with an ellipsis.
    /// </summary>
    private static string? BuildProvisionalName(string? prompt)
    {
        if (string.IsNullOrWhiteSpace(prompt))
        {
            return null;
        }
        // Collapse all whitespace runs into single spaces.
        var normalized = string.Join(' ', prompt.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

        // Only the head token is inspected; a quote-wrapped head token extends to its closing
        // quote, so a path with spaces inside quotes counts as one token.
        var token = HeadToken(normalized);
        // Only a head token containing a slash or backslash is rewritten. A plain word such as
        // "fix" is left as it is.
        if (token.IndexOfAny(PathSeparators) >= 0)
        {
            // Leading token is a path, so keep only the file name.
            var fileName = FileNameWithoutExtension(token);
            var rest = normalized[token.Length..].TrimStart();
            // For example, "src/app/Main.cs fix bug" becomes "Main fix bug". A token that reduces
            // to nothing, such as "'/'", with no remaining text leaves an empty name and returns
            // null.
            normalized = rest.Length == 0 ? fileName : fileName + " " + rest;
            if (normalized.Length == 0)
            {
                return null;
            }
        }

        return TruncateToTextElements(normalized);
    }

    /// <summary>
    /// Truncates <paramref name="text"/> to
    /// <see cref="ProvisionalNameMaxLength"/> text elements, appending an ellipsis when cut.
    ///
    /// Measured in Unicode grapheme clusters via <see cref="StringInfo"/> so a truncated CJK name
    /// is not over-truncated by UTF-16 code units, and no break when the name ends exactly on the
    /// limit.
    /// </summary>
    private static string TruncateToTextElements(string text)
    {
        var enumerator = StringInfo.GetTextElementEnumerator(text);
        var elementCount = 0;
        while (enumerator.MoveNext())
        {
            // The check runs on the 31st element, so a text of exactly 30 elements is returned
            // whole. ElementIndex is that element's UTF-16 start, so the cut never splits a
            // grapheme cluster.
            if (++elementCount > ProvisionalNameMaxLength)
            {
                return text[..enumerator.ElementIndex] + "…";
            }
        }

        return text;
    }

    /// <summary>
    /// First whitespace-delimited token of a normalized, non-empty prompt — extended to the
    /// quote-wrapped token's closing quote when the prompt starts with <c>"</c> or <c>'</c> and
    /// such a quote exists, so internal spaces stay inside the token.
    /// </summary>
    private static string HeadToken(string normalized)
    {
        // The caller guarantees a non-empty string, so index 0 exists. An unmatched opening quote
        // falls back to splitting at the first space.
        if (normalized[0] is '"' or '\'')
        {
            var close = normalized.IndexOf(normalized[0], 1);
            if (close > 0)
            {
                return normalized[..(close + 1)];
            }
        }

        var space = normalized.IndexOf(' ');
        return space < 0 ? normalized : normalized[..space];
    }

    /// <summary>
    /// File name of a path token — quotes removed, trailing separators trimmed, the final extension
    /// dropped when a non-empty remainder exists (so a bare <c>.gitignore</c> keeps its name like a
    /// bare <c>Makefile</c>).
    ///
    /// The extension is dropped only when it looks like a real extension —
    /// ASCII letters and digits with at least one letter, at most 5 characters. A version-component
    /// dot (<c>call agent v1.2</c>) therefore keeps the full name instead of collapsing to
    /// <c>call agent v1</c>.
    /// </summary>
    private static string FileNameWithoutExtension(string token)
    {
        var clean = token.Trim('"', '\'').TrimEnd(PathSeparators);
        var cut = clean.LastIndexOfAny(PathSeparators);
        var fileName = cut < 0 ? clean : clean[(cut + 1)..];
        var dot = fileName.LastIndexOf('.');
        // dot > 0 keeps a leading-dot name such as ".gitignore" whole, and the upper bound ignores
        // a trailing dot. For example, "notes.md" becomes "notes", while "v1.2" keeps "v1.2"
        // because its extension "2" has no letter.
        if (dot > 0 && dot < fileName.Length - 1)
        {
            var extension = fileName[(dot + 1)..];
            if (extension.Length <= 5 && extension.All(char.IsAsciiLetterOrDigit) && extension.Any(char.IsAsciiLetter))
            {
                fileName = fileName[..dot];
            }
        }
        return fileName;
    }

    private static string? LeafFolderName(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        // Both separator styles are normalized and trailing slashes dropped, so "C:\repo\proj\"
        // gives "proj".
        var trimmed = path.Trim().Replace('\\', '/').TrimEnd('/');
        var slash = trimmed.LastIndexOf('/');
        var leaf = slash < 0 ? trimmed : trimmed[(slash + 1)..];
        return string.IsNullOrWhiteSpace(leaf) ? null : leaf;
    }

    /// <summary>
    /// Ids of 8 characters or fewer are returned as is.
    /// </summary>
    private static string ShortSessionId(string sessionId) =>
        sessionId.Length > 8 ? sessionId[..8] : sessionId;

    // ── JSON helpers ──

    private static bool TryParseObject(string json, [NotNullWhen(true)] out JsonDocument? document)
    {
        document = null;
        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        try
        {
            var parsed = JsonDocument.Parse(json);
            // A valid JSON value that is not an object, such as an array or a number, is rejected
            // and its document disposed here, because the caller never receives it.
            if (parsed.RootElement.ValueKind != JsonValueKind.Object)
            {
                parsed.Dispose();
                return false;
            }

            document = parsed;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// A property that exists but is not an object reads as absent, so later lookups through it
    /// yield null.
    /// </summary>
    private static JsonElement? GetObject(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Object ? value : null;

    private static string? GetString(JsonElement? parent, string name) =>
        parent is { } actual ? GetString(actual, name) : null;

    private static string? GetString(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static int? GetInt32(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
                                                   && value.TryGetInt32(out var number)
            ? number
            : null;

    private static long? GetInt64(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
                                                   && value.TryGetInt64(out var number)
            ? number
            : null;

    private static double? GetDouble(JsonElement? parent, string name) =>
        parent is { } actual
        && actual.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.Number
        && value.TryGetDouble(out var number)
            ? number
            : null;

    private static DateTimeOffset? GetUnixSeconds(JsonElement? parent, string name) =>
        parent is { } actual
        && actual.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.Number
        && value.TryGetInt64(out var seconds)
            ? DateTimeOffset.FromUnixTimeSeconds(seconds)
            : null;

    private static string GetRawNumber(JsonElement? parent, string name) =>
        parent is { } actual
        && actual.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.Number
            ? value.GetRawText()
            : string.Empty;
}
