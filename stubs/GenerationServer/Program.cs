// Stand-in for the generation server that HttpGenerationClient talks to (DALRENOR_API_BASE_URL).
// The maker's server can't be had; this one answers the same contract on 127.0.0.1 and makes each
// result with ffmpeg from the request (size, length, audio). Usage: GenerationServer <port>
using GenerationServer;

if (args.Length < 1 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: GenerationServer <port>");
    return 2;
}
using var server = new StandInServer(port, Path.Combine(Path.GetTempPath(), "dalrenor-generation-server"));
server.Start();
Console.WriteLine($"Generation stand-in listening on {server.BaseUrl} (DALRENOR_API_BASE_URL={server.BaseUrl})");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
