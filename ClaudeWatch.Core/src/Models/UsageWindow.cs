namespace ClaudeWatch.Core.Models;

/// <summary>
/// One quota window's figures, used for <see cref="UsageInfo.FableUsage"/>.
/// </summary>
/// <param name="UsedPercent">Raw <c>used_percentage</c>, trusted as-is.</param>
/// <param name="ResetsAt">When the window resets.</param>
/// <param name="CapturedAt">When the Owner received this window's figures.</param>
public sealed record UsageWindow(
    double UsedPercent, DateTimeOffset ResetsAt, DateTimeOffset CapturedAt);
