// STAND-IN for the phone's companion app (see CompanionServer.cs).
// Usage: dotnet run --project stubs/Companion -- <folder> [--port N] [--name NAME]
using Companion;

if (args.Length == 0 || !Directory.Exists(args[0]))
{
    Console.Error.WriteLine("Usage: Companion <folder> [--port N] [--name NAME]");
    return 2;
}
string folder = args[0];
int port = CompanionServer.DefaultPort;
string name = Path.GetFileName(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar));
for (int i = 1; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    else if (args[i] == "--name") name = args[i + 1];
}

using var server = new CompanionServer(folder, port, name, Console.Out);
server.Start();
Console.WriteLine($"Serving {Path.GetFullPath(folder)} as \"{name}\" (id {server.Id}) on port {port}. Ctrl+C stops.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
