// Stand-in for macOS Screen Sharing, written for ValdaLio's tests and manual runs.
// Usage: dotnet run --project stubs/ScreenSharingServer -- --port 5900 --user NAME --password PASS
//        [--size 1024x768] [--name "Stand-in Mac"]
using ValdaLio.Stubs;

string Arg(string name, string? fallback = null)
{
    var i = Array.IndexOf(args, name);
    return i >= 0 && i + 1 < args.Length ? args[i + 1]
        : fallback ?? throw new ArgumentException($"{name} is required");
}

var size = Arg("--size", "1024x768").Split('x');
await using var server = new ScreenSharingServer(
    int.Parse(Arg("--port")), Arg("--user"), Arg("--password"),
    int.Parse(size[0]), int.Parse(size[1]), Arg("--name", "Stand-in Mac"))
{
    Log = Console.WriteLine
};
server.Start();
Console.WriteLine($"Listening on 127.0.0.1:{server.Port}");

var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
await stopped.Task;
