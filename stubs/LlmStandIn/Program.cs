/*
 * Starts the LLM stand-in (LlmStandInServer) on 127.0.0.1 at the port given on the command line,
 * `dotnet run --project stubs/LlmStandIn -- PORT` (0 or none: a free port), until Ctrl+C.
 */
using LlmStandIn;

var port = 0;
if (args.Length > 0 && !int.TryParse(args[0], out port))
{
    Console.Error.WriteLine("usage: LlmStandIn [PORT]");
    return 2;
}

using var server = LlmStandInServer.Start(port);
Console.WriteLine($"LLM stand-in listening on {server.BaseUrl}");
Console.WriteLine($"  OpenAI-compatible: ApiUrl {server.BaseUrl}v1/chat/completions (any non-empty key)");
Console.WriteLine($"  Ollama: ApiUrl {server.BaseUrl}");
var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stopped.TrySetResult();
await stopped.Task;
return 0;
