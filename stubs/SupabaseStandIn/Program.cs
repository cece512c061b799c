/*
 * STAND-IN start: dotnet run --project stubs/SupabaseStandIn -- [--port N] [--cert-dir DIR]
 * Serves https://api.site.example:N (N defaults to 8443) on 127.0.0.1 until stopped (Ctrl+C).
 * The program reaches it through SUPABASE_GATEWAY_URL=https://api.site.example:N
 */
using SupabaseStandIn;

int port = 8443;
string? certDir = null;
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    else if (args[i] == "--cert-dir") certDir = args[i + 1];
}

var (app, baseUrl) = await StandInServer.StartAsync(port, certDir);
Console.WriteLine($"Supabase stand-in listening: {baseUrl} (SUPABASE_GATEWAY_URL={baseUrl})");
await app.WaitForShutdownAsync();
