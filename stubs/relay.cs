// Stand-in for Claude Code's delivery of hook and status-line payloads to ClaudeWatch (the host
// is not here). Reads the payload JSON from stdin, adds cw_occurred_at (now, UTC, round-trip) when
// it is absent, and sends "hook" or "status", a newline and the payload to the pipe.
// Usage: dotnet run stubs/relay.cs -- hook|status < payload.json
#:project ../ClaudeWatch.Core/ClaudeWatch.Core.csproj
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;
using ClaudeWatch.Core.Infrastructure;
using ClaudeWatch.Core.Providers;

if (args is not ["hook" or "status"])
{
    Console.Error.WriteLine("usage: dotnet run stubs/relay.cs -- hook|status < payload.json");
    return 2;
}

var payload = JsonNode.Parse(Console.In.ReadToEnd())?.AsObject()
              ?? throw new InvalidDataException("the payload is not a JSON object");
payload[ClaudeCodeProvider.OccurredAtKey] ??= DateTimeOffset.UtcNow.ToString("O");

using var pipe = new NamedPipeClientStream(".", IpcNames.Pipe, PipeDirection.Out, PipeOptions.CurrentUserOnly);
pipe.Connect(TimeSpan.FromSeconds(5));
pipe.Write(new UTF8Encoding(false).GetBytes(args[0] + "\n" + payload.ToJsonString()));
return 0;
