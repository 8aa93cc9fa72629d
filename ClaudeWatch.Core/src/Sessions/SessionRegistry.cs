using ClaudeWatch.Core.Abstractions;
using ClaudeWatch.Core.Models;
using ClaudeWatch.Core.Settings;

namespace ClaudeWatch.Core.Sessions;

/// <summary>
/// Applies normalized events to an authoritative, TTL-bounded session registry.
/// Mutations are confined to the caller's event-loop thread.
/// </summary>
public sealed partial class SessionRegistry
{
    private readonly Dictionary<string, SessionInfo> _sessions = new(StringComparer.Ordinal);
    private readonly IClock _clock;
    private readonly AppSettings _settings;
    private readonly int _sessionLimit;
    private readonly string? _selfPath;
    private UsageInfo? _usage;
    private UsageWindow? _fableUsage;
    private static readonly TimeSpan EndedRemovalDelay = TimeSpan.FromMinutes(1);

    public SessionRegistry(
        IClock clock,
        AppSettings settings,
        string? selfPath = null,
        int sessionLimit = int.MaxValue)
    {
        // Zero or negative limits would make every new session overflow, so they are rejected up
        // front.
        if (sessionLimit <= 0) throw new ArgumentOutOfRangeException(nameof(sessionLimit));
        _clock = clock;
        _settings = settings;
        _sessionLimit = sessionLimit;
        // The path is normalized once here, so IsSelf compares normalized forms with ordinal
        // equality.
        _selfPath = PathMatcher.Normalize(selfPath ?? AppContext.BaseDirectory);
    }

    /// <summary>Applies one event and returns the transition, if any.</summary>
    public StateTransition? Apply(AgentEvent e)
    {
        // Events without a session id cannot be keyed and are dropped before any state, recency or
        // usage update.
        if (string.IsNullOrEmpty(e.SessionId)) return null;

        // Our own instances (notably the ask panel's `claude -p` before it has
        // obtained its session id) are excluded — whether or not we know that id.
        if (IsSelf(e.Cwd) || PathMatcher.IsExcluded(e.Cwd, _settings.ExcludedPathPatterns))
        {
            // Exclusion also evicts an already tracked session, so a path that becomes excluded
            // disappears from the dashboard.
            _sessions.Remove(e.SessionId);
            return null;
        }

        if (!_sessions.TryGetValue(e.SessionId, out var s))
        {
            // Only events that can legitimately start a session register one. Trailing progress or
            // end events would otherwise create Idle ghosts.
            if (e.Kind is AgentEventKind.SubagentCompleted or AgentEventKind.ProgressObserved
                or AgentEventKind.Heartbeat or AgentEventKind.SessionEnded)
            {
                // Ignore dangling events for a session that is not (or no longer) tracked.
                return null;
            }

            RemoveEndedSessionsForCapacity();
            // The limit is checked again after eviction, because Ended sessions may not have freed
            // enough room.
            if (_sessions.Count >= _sessionLimit)
            {
                // Do not corrupt an existing session's identity to admit an
                // overflow session. The operator has an explicit capacity limit.
                return null;
            }

            s = Register(e);
        }

        // Track recency even when the event does not change state.
        if (e.OccurredAt > s.LastEventAt) s.LastEventAt = e.OccurredAt;
        UpdateUsage(e.Usage);

        // Subagent events are still registered and update recency and usage above. Only their
        // state effect is suppressed here.
        if (e.FromSubagent && e.Kind is not (AgentEventKind.SubagentStarted or AgentEventKind.SubagentCompleted or AgentEventKind.ProgressObserved))
        {
            return null;  // child-session lifecycle must not disturb the dashboard
        }

        // Events older than the current state or the last prompt are stale and
        // must not revive the session; a repeated prompt is dropped as well.
        if (!e.FromSubagent
            && e.Kind is AgentEventKind.PromptSubmitted or AgentEventKind.TurnCompleted or
                AgentEventKind.TurnFailed or AgentEventKind.NeedsApproval or
                AgentEventKind.NeedsInput or AgentEventKind.SessionEnded)
        {
            // Equal timestamps pass the first two checks. Only a PromptSubmitted identical to the
            // last prompt is treated as a repeat.
            if (e.OccurredAt < s.StateSince
                || (s.LastPromptAt is { } last && e.OccurredAt < last)
                || (e.Kind == AgentEventKind.PromptSubmitted && e.OccurredAt == s.LastPromptAt))
                return null;
        }

        if (!e.FromSubagent)
        {
            UpdateAttributes(s, e);

            // A transcript user turn is authoritative (it distinguishes a typed prompt
            // from our own /usage command, which produces a hook event but no prompt).
            // Once seen, later notification prompts must not turn a Completed session
            // into an unwatched local Running ghost.
            if (e.Kind == AgentEventKind.PromptSubmitted)
            {
                s.HasUserPrompt = true;
                s.LastPromptAt = e.OccurredAt;
            }
        }

        // Sweepers provide authoritative child-thread accounting. Full rollouts
        // do not guarantee one terminal event per subagent, so count rapidly
        // recovers stale IDs without making one missing completion sticky.
        var effectiveKind = ResolveEffectiveKind(s, e);
        // A sweeper count of zero clears leftover ids. SubagentStarted is exempt so that the id it
        // just added survives.
        if (e.RunningSubagentCount is 0 && e.Kind != AgentEventKind.SubagentStarted)
            s.RunningSubagentIds.Clear();
        // Progress time moves forward only. Out-of-order progress events cannot shorten the quiet
        // period that IsDeferredCompletionQuiet measures.
        if ((effectiveKind == AgentEventKind.ProgressObserved
                || e.Kind is AgentEventKind.SubagentCompleted or AgentEventKind.ProgressObserved)
            && (s.LastProgressAt is not { } progressAt || e.OccurredAt > progressAt))
        {
            s.LastProgressAt = e.OccurredAt;
        }

        var prev = s.State;
        var next = SessionStateMachine.Next(prev, effectiveKind);
        if (next == prev)
        {
            // A repeated completion on an already Completed session moves StateSince forward
            // without a transition. This restarts retention and the revival guard from the newest
            // completion.
            if (next == SessionState.Completed
                && effectiveKind == AgentEventKind.TurnCompleted
                && e.OccurredAt > s.StateSince)
            {
                s.StateSince = e.OccurredAt;
            }
            return null;
        }

        var since = s.StateSince;
        s.State = next;
        s.StateSince = e.OccurredAt;
        return new StateTransition(s, prev, next, e.OccurredAt, since);
    }

    /// <summary>
    /// Frees room by evicting Ended sessions, oldest StateSince first, stopping as soon as one slot
    /// opens. Non-ended sessions are never evicted.
    /// </summary>
    private void RemoveEndedSessionsForCapacity()
    {
        if (_sessions.Count < _sessionLimit) return;
        // The list is materialized first so that removing entries during the loop does not
        // invalidate the dictionary enumeration.
        foreach (var oldEnded in _sessions.Values
                     .Where(session => session.State == SessionState.Ended)
                     .OrderBy(session => session.StateSince)
                     .Select(session => session.SessionId)
                     .ToList())
        {
            _sessions.Remove(oldEnded);
            if (_sessions.Count < _sessionLimit) return;
        }
    }

    /// <summary>
    /// Removes expired sessions, settles quiet deferred completions, and ends
    /// sessions whose host is gone or that went stale. Returns synthetic transitions.
    /// </summary>
    public IReadOnlyList<StateTransition> Prune(Func<int, bool> isProcessAlive)
    {
        // Retention expiry runs before the host and TTL checks. A session ended in this pass
        // therefore survives at least until the next Prune.
        var now = _clock.UtcNow;

        // Remove terminal records once their retention interval has passed.
        foreach (var session in _sessions.Values.ToList())
        {
            var expired = session.State switch
            {
                SessionState.Completed => now - session.StateSince > TimeSpan.FromMinutes(
                    _settings.CompletedRetentionMinutes),
                SessionState.Ended => now - session.StateSince >= EndedRemovalDelay,
                _ => false,
            };
            if (expired) _sessions.Remove(session.SessionId);
        }

        var transitions = new List<StateTransition>();
        foreach (var s in _sessions.Values.ToList())
        {
            if (s.State == SessionState.Ended) continue;

            var hostGone = s.HostProcessId is { } pid && !isProcessAlive(pid);
            // A dead host wins over settling. The session is ended rather than completed.
            var quietDeferredCompletion = !hostGone
                && s.CompletionDeferredAt is { } deferredAt
                && IsDeferredCompletionQuiet(s, deferredAt, now);
            // A quiet deferral on a non-Running session falls through to the stale and host
            // checks. CompletionDeferredAt stays set in that case.
            if (quietDeferredCompletion && CanApplyDeferredCompletion(s))
            {
                s.CompletionDeferredAt = null;
                s.RunningSubagentIds.Clear();
                var prev = s.State;
                var since = s.StateSince;
                s.State = SessionState.Completed;
                s.StateSince = now;
                transitions.Add(new StateTransition(s, prev, SessionState.Completed, now, since));
                continue;
            }

            // Staleness is measured from LastEventAt, which any event of the session advances,
            // heartbeats included.
            var stale = now - s.LastEventAt > TimeSpan.FromMinutes(_settings.SessionTtlMinutes);
            if (!stale && !hostGone) continue;

            var previousState = s.State;
            var previousSince = s.StateSince;
            s.State = SessionState.Ended;
            s.StateSince = now;
            s.CompletionDeferredAt = null;
            s.RunningSubagentIds.Clear();
            transitions.Add(new StateTransition(s, previousState, SessionState.Ended, now, previousSince));
        }

        return transitions;
    }

    private static void DeferCompletion(SessionInfo session, DateTimeOffset at)
    {
        // Deferral only moves later. An older completion cannot pull the settle point back.
        if (session.CompletionDeferredAt is { } existing && at <= existing) return;
        session.CompletionDeferredAt = at;
    }

    /// <summary>
    /// A count reported on the event is authoritative over locally tracked ids, even when it
    /// disagrees with them.
    /// </summary>
    private static bool HasRunningSubagents(SessionInfo session, AgentEvent e) =>
        e.RunningSubagentCount is int count ? count > 0 : session.RunningSubagentIds.Count > 0;

    private static bool IsLastRunningSubagent(
        SessionInfo session,
        AgentEvent e,
        bool wasTracked) =>
        e.RunningSubagentCount is int count
            ? count == 0
            : wasTracked && session.RunningSubagentIds.Count == 0;

    private static bool CanApplyDeferredCompletion(SessionInfo session) =>
        session.State == SessionState.Running;

    private bool IsDeferredCompletionQuiet(
        SessionInfo session,
        DateTimeOffset deferredAt,
        DateTimeOffset now)
    {
        // The quiet period restarts from the latest progress after the deferral. Example: deferred
        // at 10:00, progress at 10:02, a 30 s period settles at 10:02:30 or later.
        var quietSince = session.LastProgressAt is { } progressAt && progressAt > deferredAt
            ? progressAt
            : deferredAt;
        return now - quietSince >= _settings.DeferredCompletionQuietPeriod;
    }

    /// <summary>The current dashboard composition projected from registry state.</summary>
    public WatchSnapshot Snapshot()
    {
        var now = _clock.UtcNow;
        var usageAvailability = Availability(_usage, now);
        // Ended sessions and suppressed ghosts are excluded from every section, including overflow
        // counts.
        var visible = _sessions.Values.Where(s => s.State != SessionState.Ended
                                                  && !IsSuppressedGhost(s, now)).ToList();
        var waiting = visible.Where(s => s.State is SessionState.Idle or SessionState.Completed)
            .OrderByDescending(s => s.StateSince).ToList();
        // A negative setting is treated as 0. Every waiting session then goes to
        // WaitingOverflowCount.
        var waitingLimit = Math.Max(0, _settings.WaitingSectionMaxItems);
        return new WatchSnapshot
        {
            Attention = visible.Where(s => s.State is SessionState.WaitingApproval or SessionState.WaitingInput or SessionState.Error)
                .OrderBy(s => s.StateSince).ToList(),
            Running = visible.Where(s => s.State == SessionState.Running)
                .OrderBy(s => s.StateSince).ToList(),
            Waiting = waiting.Take(waitingLimit).ToList(),
            WaitingOverflowCount = Math.Max(0, waiting.Count - waitingLimit),
            Usage = usageAvailability == UsageAvailability.Available ? _usage : null,
            UsageCapturedAt = _usage?.CapturedAt,
            FableUsage = _fableUsage is { } fable
                && now < fable.ResetsAt
                && now - fable.CapturedAt <= TimeSpan.FromMinutes(_settings.SessionTtlMinutes)
                    ? fable : null,
            UsageAvailability = usageAvailability,
        };
    }

    /// <summary>Updates usage limits and prefers fresher data from the same source.</summary>
    public void UpdateUsage(UsageInfo? usage)
    {
        if (usage is null) return;
        var now = _clock.UtcNow;
        // CLI data is always accepted, even if older. The following rules only decide whether
        // other sources may displace it.
        if (usage.Source == UsageSource.Cli)
        {
            // Replace atomically so a disappearing row also clears stale CLI state.
            _fableUsage = usage.FableUsage;
            _usage = usage;
            return;
        }

        // While CLI data is current, another source replaces it only when it
        // reports a later window or higher usage in the same window.
        if (_usage is { Source: UsageSource.Cli } cli && IsCurrent(cli, now))
        {
            if (IsNewerThanCli(usage, cli, now)) _usage = usage;
            return;
        }

        if (_usage is null || !IsCurrent(_usage, now) || IsNewer(usage, _usage))
            _usage = usage;
    }

    private bool IsCurrent(UsageInfo usage, DateTimeOffset now) =>
        IsWindowCurrent(usage, now) && IsSourceAlive(usage, now);

    /// <summary>
    /// A CLI reading of 0% with no reset time counts as displayable. It is the expired-window form
    /// handled in IsNewerThanCli.
    /// </summary>
    private static bool HasDisplayableFiveHourUsage(UsageInfo usage) =>
        usage.FiveHourUsedPercent is not null && usage.FiveHourResetsAt is not null
        || usage.Source == UsageSource.Cli && usage.FiveHourUsedPercent == 0
            && usage.FiveHourResetsAt is null;

    /// <summary>
    /// The usage carries a five-hour window: both its used percentage and its reset time.
    /// </summary>
    private static bool HasActiveFiveHourWindow(UsageInfo usage) =>
        usage.FiveHourUsedPercent is not null && usage.FiveHourResetsAt is not null;

    /// <summary>
    /// A missing reset time does not make a window stale; only a known, passed reset does.
    /// </summary>
    private static bool IsWindowCurrent(UsageInfo usage, DateTimeOffset now) =>
        (usage.FiveHourResetsAt is not { } fiveHourReset || now < fiveHourReset)
        && (usage.SevenDayResetsAt is not { } sevenDayReset || now < sevenDayReset);

    private bool IsSourceAlive(UsageInfo usage, DateTimeOffset now) =>
        now - usage.CapturedAt <= TimeSpan.FromMinutes(_settings.SessionTtlMinutes);

    /// <summary>
    /// The checks run in priority order. A lost source reports SourceLost even if its window has
    /// also reset.
    /// </summary>
    private UsageAvailability Availability(UsageInfo? usage, DateTimeOffset now)
    {
        if (usage is null) return UsageAvailability.NeverReceived;
        if (!IsSourceAlive(usage, now)) return UsageAvailability.SourceLost;
        if (!IsWindowCurrent(usage, now)) return UsageAvailability.WindowReset;
        if (!HasDisplayableFiveHourUsage(usage)) return UsageAvailability.WindowMissing;
        return UsageAvailability.Available;
    }

    /// <summary>
    /// An active five-hour window outranks an inactive one. A later reset then outranks an earlier
    /// one, then higher usage within the same reset. Capture time breaks the remaining ties, with
    /// ties going to the candidate.
    /// </summary>
    private static bool IsNewer(UsageInfo candidate, UsageInfo current)
    {
        var candidateActive = HasActiveFiveHourWindow(candidate);
        var currentActive = HasActiveFiveHourWindow(current);
        if (!candidateActive && currentActive) return false;
        if (candidateActive && !currentActive) return true;
        if (candidate.FiveHourResetsAt is { } candidateReset
            && current.FiveHourResetsAt is { } currentReset
            && candidateReset != currentReset)
        {
            return candidateReset > currentReset;
        }

        if (candidate.FiveHourResetsAt is not null
            && candidate.FiveHourResetsAt == current.FiveHourResetsAt
            && candidate.FiveHourUsedPercent is { } candidateUsed
            && current.FiveHourUsedPercent is { } currentUsed
            && candidateUsed != currentUsed)
        {
            return candidateUsed > currentUsed;
        }

        return candidate.CapturedAt >= current.CapturedAt;
    }

    private static bool IsNewerThanCli(UsageInfo candidate, UsageInfo current, DateTimeOffset now)
    {
        // Some CLI versions report an expired window as 0% without its reset
        // time. That is stronger than any captured statusline renewal claim.
        if (current.FiveHourUsedPercent == 0 && current.FiveHourResetsAt is null)
        {
            // The renewed reset must lie after the CLI capture. This proves the candidate
            // describes a window opened after the CLI saw the old one expire.
            return HasActiveFiveHourWindow(candidate)
                   && IsWindowCurrent(candidate, now)
                   && candidate.CapturedAt >= current.CapturedAt
                   && candidate.FiveHourResetsAt is { } renewedReset
                   && renewedReset > current.CapturedAt;
        }

        // Without full reset and percent data on both sides, the current CLI reading is kept.
        if (candidate.FiveHourResetsAt is not { } candidateReset
            || current.FiveHourResetsAt is not { } currentReset
            || candidate.FiveHourUsedPercent is not { } candidateUsed
            || current.FiveHourUsedPercent is not { } currentUsed)
        {
            return false;
        }

        return candidateReset > currentReset
               || (candidateReset == currentReset && candidateUsed > currentUsed);
    }

    private SessionInfo Register(AgentEvent e)
    {
        var s = new SessionInfo
        {
            SessionId = e.SessionId,
            ProviderId = e.ProviderId,
            DisplayName = string.IsNullOrWhiteSpace(e.DisplayName) ? ShortSessionId(e.SessionId) : e.DisplayName,
            DisplayNameSource = string.IsNullOrWhiteSpace(e.DisplayName) ? DisplayNameSource.SessionId : e.DisplayNameSource,
            Cwd = e.Cwd,
            State = SessionState.Idle,
            StateSince = e.OccurredAt,
            LastEventAt = e.OccurredAt,
            RegisteredAt = e.OccurredAt,
        };
        _sessions.Add(s.SessionId, s);
        return s;
    }

    private static void UpdateAttributes(SessionInfo s, AgentEvent e)
    {
        // Upgrade the label in place as richer evidence arrives (session →
        // transcript → active prompt); never downgrade once a better source was used.
        if (!string.IsNullOrWhiteSpace(e.DisplayName)
            && (e.DisplayNameSource > s.DisplayNameSource
                || (e.DisplayNameSource == DisplayNameSource.SessionTitle
                    && s.DisplayNameSource == DisplayNameSource.SessionTitle)))
        {
            s.DisplayName = e.DisplayName;
            s.DisplayNameSource = e.DisplayNameSource;
        }
        // Blank or null values never erase known attributes. Fields only get overwritten by
        // non-empty values.
        if (!string.IsNullOrWhiteSpace(e.Cwd)) s.Cwd = e.Cwd;
        if (!string.IsNullOrWhiteSpace(e.Model)) s.Model = e.Model;
        if (e.HostProcessId is not null) s.HostProcessId = e.HostProcessId;
        if (e.HostWindowHandle is not null) s.HostWindowHandle = e.HostWindowHandle;
        if (!string.IsNullOrEmpty(e.Message)) s.LastMessage = e.Message;
        // ErrorType is overwritten on every failure, even with null, so it always reflects the
        // latest failure.
        if (e.Kind == AgentEventKind.TurnFailed) s.ErrorType = e.ErrorType;
    }

    private bool IsSelf(string? cwd)
    {
        if (_selfPath is not null)
        {
            var normalized = PathMatcher.Normalize(cwd);
            if (normalized is not null)
                return normalized.Equals(_selfPath, StringComparison.Ordinal);
        }
        return false;
    }

    /// <summary>
    /// Example: an id of 36 characters is shown as its first 8; shorter ids are shown whole.
    /// </summary>
    private static string ShortSessionId(string sessionId) =>
        sessionId.Length > 8 ? sessionId[..8] : sessionId;

    /// <summary>
    /// Turns a raw event into the kind the state machine sees. It may mutate fingerprint,
    /// deferred-completion and child-id state as a side effect, so it runs exactly once per applied
    /// event.
    /// </summary>
    private AgentEventKind ResolveEffectiveKind(SessionInfo session, AgentEvent e)
    {
        // Tailer heartbeats are fingerprinted: only actual file progress may
        // revive cancellation/API-stale evidence or a deferred completion.
        if (e.ProgressFingerprint is not null)
        {
            var previous = session.ProgressFingerprint;
            session.ProgressFingerprint = e.ProgressFingerprint;
            // The first fingerprint only sets a baseline. Only a change from a known previous
            // fingerprint counts as real progress.
            if (previous is null || previous == e.ProgressFingerprint)
                return AgentEventKind.Heartbeat;
            // File progress alone does not revive a completed session.
            if (session.State == SessionState.Completed)
                return AgentEventKind.Heartbeat;
            return ResolveProgressKind(session, e);
        }

        // All guards must pass before deferral. Otherwise a blocked TurnCompleted would arm a
        // deferred completion on a session that progress could not move to Running anyway.
        if (e.Kind == AgentEventKind.TurnCompleted
            && HasRunningSubagents(session, e)
            && SessionStateMachine.Next(session.State, AgentEventKind.ProgressObserved) == SessionState.Running
            && PassesWaitReleaseGuard(session, e)
            && PassesCompletedRevivalGuard(session, e))
        {
            // A discrete completion during running-subagent evidence is a
            // potential parent stop hook, not proof that descendants stopped.
            // Keep the transcript-owned session Running until quiet-period
            // settlement evaluates the latest heartbeat accounting.
            DeferCompletion(session, e.OccurredAt);
            return AgentEventKind.ProgressObserved;
        }

        // Child lifecycle events must update child tracking *before* the
        // wait-release guard: a child's own hook response arrives seconds after
        // the child started, which would otherwise be rejected as "dwell not
        // elapsed" and strand the sweeper-counted child as a ghost.
        if (e.Kind == AgentEventKind.SubagentCompleted)
        {
            // Remove runs only for a non-blank id. wasTracked is true only when this exact child
            // was being counted.
            var wasTracked = !string.IsNullOrWhiteSpace(e.SubagentId)
                             && session.RunningSubagentIds.Remove(e.SubagentId);
            // Pending parent completion is armed only by completion evidence.
            // Never treat "count became zero here" as proof that a parent stop
            // happened and then replay it as TurnCompleted.
            if (session.CompletionDeferredAt is { } deferredAt
                && IsLastRunningSubagent(session, e, wasTracked)
                && e.OccurredAt > deferredAt
                && CanApplyDeferredCompletion(session))
            {
                session.CompletionDeferredAt = null;
                return AgentEventKind.TurnCompleted;
            }
            return AgentEventKind.Unknown;
        }
        if (e.Kind == AgentEventKind.SubagentStarted)
        {
            // Ended sessions do not record new children, so a late start cannot revive them.
            if (session.State == SessionState.Ended) return AgentEventKind.Unknown;
            if (!string.IsNullOrWhiteSpace(e.SubagentId))
                session.RunningSubagentIds.Add(e.SubagentId);
            return ResolveProgressKind(session, e);
        }

        // Turn boundaries and session end supersede any pending deferred completion.
        if (e.Kind is AgentEventKind.PromptSubmitted or AgentEventKind.TurnCompleted or AgentEventKind.TurnFailed
            or AgentEventKind.SessionEnded)
        {
            session.CompletionDeferredAt = null;
        }

        // Sweeper terminal snapshots authoritatively replace accounting. Do not
        // preserve old child IDs that lost their SubagentCompleted event.
        if (e.Kind == AgentEventKind.SessionEnded)
            session.RunningSubagentIds.Clear();

        if (e.Kind == AgentEventKind.ProgressObserved)
            return ResolveProgressKind(session, e);

        return e.Kind;
    }

    private AgentEventKind ResolveProgressKind(SessionInfo session, AgentEvent e)
    {
        // A blocked progress event is downgraded to Heartbeat. It still counts for recency but
        // cannot change state.
        if (!PassesWaitReleaseGuard(session, e)
            || !PassesCompletedRevivalGuard(session, e))
        {
            return AgentEventKind.Heartbeat;
        }

        // Progress on a completed session defers its completion boundary.
        if (session.State == SessionState.Completed)
            DeferCompletion(session, e.OccurredAt);

        return AgentEventKind.ProgressObserved;
    }

    private static bool PassesCompletedRevivalGuard(
        SessionInfo session,
        AgentEvent e) =>
        session.State != SessionState.Completed || e.OccurredAt > session.StateSince;

    /// <summary>
    /// A session parked in a waiting state is only released by an event that
    /// arrives after the minimum wait dwell has elapsed. Sessions in any other
    /// state pass unconditionally.
    /// </summary>
    private bool PassesWaitReleaseGuard(SessionInfo session, AgentEvent e)
    {
        if (session.State is not (SessionState.WaitingApproval or SessionState.WaitingInput))
            return true;

        // Both conditions are needed. The strict > rejects events timestamped at or before
        // entering the waiting state even when MinWaitDwell is zero.
        return e.OccurredAt > session.StateSince
               && e.OccurredAt - session.StateSince >= _settings.MinWaitDwell;
    }

    private bool IsSuppressedGhost(SessionInfo session, DateTimeOffset now)
    {
        // A session without a transcript-visible user prompt stays hidden during
        // the ghost grace period after its registration.
        return !session.HasUserPrompt
               && now - session.RegisteredAt < _settings.GhostGracePeriod;
    }
}
