/*
 * STAND-IN start: dotnet run --project stubs/UpdateStandIn -- --file PATH --version X.Y.Z
 *                 [--port N] [--notes TEXT] [--required]
 * Stands for the update server: serves http://127.0.0.1:N/latest.json (N defaults to 8790) with
 * the given release and the file itself, until stopped (Ctrl+C). The program reaches it through
 * its setting "updateUrl": "http://127.0.0.1:N/latest.json" in settings.json.
 */
using UpdateStandIn;

int port = 8790;
string? file = null, version = null, notes = null;
bool required = false;
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[++i]); break;
        case "--file": file = args[++i]; break;
        case "--version": version = args[++i]; break;
        case "--notes": notes = args[++i]; break;
        case "--required": required = true; break;
    }
}
if (file is null || version is null)
{
    Console.Error.WriteLine("usage: --file PATH --version X.Y.Z [--port N] [--notes TEXT] [--required]");
    return 2;
}

using var server = UpdateStandInServer.Start(port, new UpdateRelease(version, file, notes, required));
Console.WriteLine($"Update stand-in listening: {server.InfoUrl} (settings.json \"updateUrl\": \"{server.InfoUrl}\")");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
