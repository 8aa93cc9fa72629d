/*
 * Tests the usage CLI reader and the Claude Code integration report. The constructor saves PATH,
 * HOME and the stub variables, and Dispose restores them, because the tests overwrite them. The
 * ReadAsync test runs a stub claude found on PATH. The parse tests feed raw output straight to
 * TryParse and check which failure kind comes back.
 */
using System.Text.Json;
using ClaudeWatch.Core.Abstractions;
using ClaudeWatch.Core.Infrastructure;
using ClaudeWatch.Core.Models;
using ClaudeWatch.Core.Providers;

namespace ClaudeWatch.Tests;

public sealed class UsageAndIntegrationTests : IDisposable
{
    private static readonly string[] Saved = ["PATH", "HOME", "CLAUDE_STUB_FIVE_HOUR_PERCENT", "CLAUDE_STUB_FABLE_PERCENT"];
    /// <summary>
    /// xUnit builds a new instance per test, so each test captures the values and restores them
    /// afterward.
    /// </summary>
    private readonly Dictionary<string, string?> _saved = Saved.ToDictionary(name => name, Environment.GetEnvironmentVariable);

    public void Dispose()
    {
        foreach (var (name, value) in _saved) Environment.SetEnvironmentVariable(name, value);
    }

    private static string StubsFolder()
    {
        // Climbs parent folders from the test output until one holds stubs/claude.
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "stubs", "claude"))) folder = folder.Parent!;
        return Path.Combine(folder.FullName, "stubs");
    }

    [Fact]
    public async Task ReadAsyncGivesTheFiguresOfTheCliOnPath()
    {
        // Prepending the stubs folder makes it the first PATH entry searched. The two variables
        // set the figures the stub reports.
        Environment.SetEnvironmentVariable("PATH", StubsFolder() + Path.PathSeparator + _saved["PATH"]);
        Environment.SetEnvironmentVariable("CLAUDE_STUB_FIVE_HOUR_PERCENT", "33");
        Environment.SetEnvironmentVariable("CLAUDE_STUB_FABLE_PERCENT", "7");
        var clock = new TestClock { UtcNow = DateTimeOffset.UtcNow };
        var path = UsageCliReader.TryResolveExecutablePath();

        var usage = await new UsageCliReader(clock, new TestLogger(), path!).ReadAsync(CancellationToken.None);

        // Seven-day 40 is expected although no variable here sets it.
        Assert.Equal((33.0, 40.0, 7.0, UsageSource.Cli), (usage!.FiveHourUsedPercent, usage.SevenDayUsedPercent, usage.FableUsage!.UsedPercent, usage.Source));
        // The five-hour reset should fall about two hours after now, with a minute's slack on each
        // side.
        Assert.InRange(usage.FiveHourResetsAt!.Value - clock.UtcNow, TimeSpan.FromMinutes(119), TimeSpan.FromMinutes(121));
    }

    [Fact]
    public void DescribeNamesConfiguredAndMissingHooks()
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(home, ".claude"));
        // Stop has an entry, even one with an empty hook list, and counts as configured.
        // Notification's empty array counts as missing, and absent SessionStart is missing too.
        File.WriteAllText(Path.Combine(home, ".claude", "settings.json"),
            """{"hooks":{"Stop":[{"hooks":[]}],"Notification":[]},"statusLine":{"type":"command","command":"relay status"}}""");
        Environment.SetEnvironmentVariable("HOME", home);

        var text = ClaudeCodeIntegration.Describe();

        Assert.Contains("フック Stop: 設定あり", text);
        Assert.Contains("フック Notification: 未設定", text);
        Assert.Contains("フック SessionStart: 未設定", text);
        Assert.Contains("ステータスライン: 設定あり", text);
        Assert.Contains("パイプ名: " + IpcNames.Pipe, text);
    }

    /// <summary>
    /// Wraps the usage rows as the result string of a JSON envelope with is_error false.
    /// </summary>
    private static string Envelope(string rows) =>
        JsonSerializer.Serialize(new { type = "result", is_error = false, result = rows });

    /// <summary>
    /// Zero five-hour use with no resets_at still parses, while 12% with no resets_at is
    /// unreadable. A non-JSON result is NotSlashCommand, and truncated JSON is MalformedJson.
    /// </summary>
    public static TheoryData<string, UsageParseFailure> Outputs => new()
    {
        { Envelope("""{"five_hour":{"used_percentage":12.5,"resets_at":1797606250},"seven_day":{"used_percentage":40,"resets_at":1797858250}}"""), UsageParseFailure.None },
        { Envelope("""{"five_hour":{"used_percentage":0},"fable":{"used_percentage":3,"resets_at":1797858250}}"""), UsageParseFailure.None },
        { "  \n", UsageParseFailure.EmptyOutput },
        { """{"is_error":true,"result":"{}"}""", UsageParseFailure.ErrorFlag },
        { Envelope("Your usage is fine."), UsageParseFailure.NotSlashCommand },
        { Envelope("{\"five_hour\":"), UsageParseFailure.MalformedJson },
        { "not json", UsageParseFailure.MalformedJson },
        { Envelope("""{"subscription_usage_available":false}"""), UsageParseFailure.SubscriptionUsageUnavailable },
        { Envelope("""{"seven_day":{"used_percentage":40,"resets_at":1797858250}}"""), UsageParseFailure.FiveHourLineMissing },
        { Envelope("""{"five_hour":{"used_percentage":12,"resets_at":"soon"}}"""), UsageParseFailure.FiveHourResetsUnreadable },
        { Envelope("""{"five_hour":{"used_percentage":12}}"""), UsageParseFailure.FiveHourResetsUnreadable },
    };

    [Theory]
    [MemberData(nameof(Outputs))]
    public void ParseRules(string output, UsageParseFailure expected)
    {
        var capturedAt = DateTimeOffset.UtcNow;
        var usage = UsageCliReader.TryParse(output, capturedAt, out var failure);
        Assert.Equal(expected, failure);
        Assert.Equal(expected == UsageParseFailure.None, usage is not null);
        // The fable window keeps its percent, converts resets_at from Unix seconds, and carries
        // the capture time that was passed in.
        if (usage?.FableUsage is { } fable) Assert.Equal(new UsageWindow(3, DateTimeOffset.FromUnixTimeSeconds(1797858250), capturedAt), fable);
    }
}
