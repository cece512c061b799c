/*
 * STAND-IN for the update server (README). Serves on loopback the update information the
 * program's UpdateService reads (GET /latest.json: version, release notes, the file's address,
 * size and SHA-256, whether the update is required) and the release file itself
 * (GET /files/NAME). Size and hash are computed from the file on disk.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace UpdateStandIn;

/// <summary>One release: its version and the file the program downloads.</summary>
public sealed record UpdateRelease(string Version, string FilePath, string? ReleaseNotes = null, bool IsRequired = false);

public sealed class UpdateStandInServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly UpdateRelease _release;
    private readonly string _fileName;
    private readonly Task _loop;

    private UpdateStandInServer(int port, UpdateRelease release)
    {
        _release = release;
        _fileName = Path.GetFileName(release.FilePath);
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _loop = Task.Run(LoopAsync);
    }

    public string BaseUrl { get; }

    /// <summary>The address for the program's "updateUrl" setting.</summary>
    public string InfoUrl => BaseUrl + "latest.json";

    /// <summary>Port 0 picks a free port.</summary>
    public static UpdateStandInServer Start(int port, UpdateRelease release)
    {
        if (port != 0) return new UpdateStandInServer(port, release);
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int free = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return new UpdateStandInServer(free, release);
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            try { await HandleAsync(context); }
            catch (Exception) { context.Response.StatusCode = 500; }
            finally { context.Response.Close(); }
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var path = context.Request.Url?.AbsolutePath ?? "/";
        var response = context.Response;
        if (context.Request.HttpMethod != "GET")
        {
            response.StatusCode = 405;
            return;
        }
        if (path == "/latest.json")
        {
            var bytes = await File.ReadAllBytesAsync(_release.FilePath);
            var info = new Dictionary<string, object?>
            {
                ["version"] = _release.Version,
                ["releaseNotes"] = _release.ReleaseNotes,
                ["downloadUrl"] = "files/" + Uri.EscapeDataString(_fileName),
                ["is_required"] = _release.IsRequired,
                ["expectedSha256"] = Convert.ToHexString(SHA256.HashData(bytes)),
                ["expectedFileSize"] = bytes.LongLength,
            };
            response.ContentType = "application/json";
            await response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(info));
            return;
        }
        if (path == "/files/" + Uri.EscapeDataString(_fileName) || path == "/files/" + _fileName)
        {
            var bytes = await File.ReadAllBytesAsync(_release.FilePath);
            response.ContentType = "application/octet-stream";
            response.ContentLength64 = bytes.LongLength;
            await response.OutputStream.WriteAsync(bytes);
            return;
        }
        response.StatusCode = 404;
    }

    public void Dispose()
    {
        try { _listener.Stop(); } catch (Exception) { }
        try { _loop.Wait(TimeSpan.FromSeconds(2)); } catch (Exception) { }
        _listener.Close();
    }
}
