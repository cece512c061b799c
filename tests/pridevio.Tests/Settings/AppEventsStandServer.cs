// Test stand server for AppEventsSelfTest's live steps: plain HTTP/1.1 on 127.0.0.1, one request
// per connection, driven by the text commands the self-test sends (reset, mode <code>,
// silent <ms>, redirect, count, log).
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace pridevio.Tests.Settings;

/// <summary>
/// Each accepted connection gets its own task, which reads one request, logs it and answers with
/// the current status. Command calls from the self-test and those handlers share the fields below,
/// and every read or write of them happens under _sync.
/// </summary>
internal sealed class AppEventsStandServer : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS pick a free loopback port, and Port reads the chosen number back after
    /// Start.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _cts = new();
    private readonly object _sync = new();
    private readonly JsonArray _log = new();
    private int _count;
    /// <summary>
    /// Status sent to every request until a "mode" command changes it; "reset" puts it back to 200.
    /// </summary>
    private int _mode = 200;
    /// <summary>
    /// Milliseconds to wait before replying; 0 replies at once.
    /// </summary>
    private int _silentMs;
    private bool _redirect;

    public AppEventsStandServer()
    {
        _listener.Start();
        // Not awaited: the accept loop keeps running in the background until Dispose cancels _cts.
        _ = AcceptLoopAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>A loopback port that nothing listens on.</summary>
    public static int DeadPort()
    {
        // Opens and then closes a listener so the OS hands out a port that is free at that moment,
        // and returns the number after the listener stops.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public string Command(string command)
    {
        // Splits into at most two parts, so "mode 503" gives ["mode", "503"] and "count" gives one
        // part; "mode" or "silent" without an argument fails on parts[1].
        var parts = command.Split(' ', 2);
        lock (_sync)
        {
            switch (parts[0])
            {
                case "reset":
                    _log.Clear();
                    _count = 0;
                    _mode = 200;
                    _silentMs = 0;
                    _redirect = false;
                    return "ok";
                case "mode":
                    _mode = int.Parse(parts[1]);
                    // A new mode also clears redirect, because HandleAsync answers 302 whenever
                    // redirect is set, whatever _mode holds.
                    _redirect = false;
                    return "ok";
                case "silent":
                    _silentMs = int.Parse(parts[1]);
                    return "ok";
                case "redirect":
                    _redirect = true;
                    return "ok";
                case "count":
                    // Counts requests whose head and body were read since the last reset; a
                    // connection that fails earlier is not counted.
                    return _count.ToString();
                case "log":
                    return _log.ToJsonString();
                default:
                    throw new ArgumentException("unknown command " + command);
            }
        }
    }

    private async Task AcceptLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient client;
            // A cancelled token or a stopped listener throws here, and the catch ends the loop.
            try { client = await _listener.AcceptTcpClientAsync(_cts.Token); }
            catch { return; }
            // Not awaited, so a silent or slow reply never holds up accepting the next connection.
            _ = Task.Run(() => HandleAsync(client));
        }
    }

    private async Task HandleAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var head = await ReadHeadAsync(stream);
                // ReadHeadAsync has already removed the closing blank line, so lines[0] is the
                // request line, e.g. "POST /path HTTP/1.1", and the rest are headers.
                var lines = head.Split("\r\n");
                var requestLine = lines[0].Split(' ');
                var headers = new JsonObject();
                var length = 0;
                string? contentType = null;
                foreach (var line in lines.Skip(1).Where(l => l.Length > 0))
                {
                    var colon = line.IndexOf(':');
                    var name = line[..colon].Trim();
                    var value = line[(colon + 1)..].Trim();
                    headers[name] = value;
                    if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) length = int.Parse(value);
                    if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) contentType = value;
                }
                // With no Content-Length the length stays 0 and nothing is read; if the client
                // closes early, only the first `read` bytes go into the log.
                var body = new byte[length];
                var read = 0;
                while (read < length)
                {
                    var n = await stream.ReadAsync(body.AsMemory(read));
                    if (n == 0) break;
                    read += n;
                }

                int status, silent;
                bool redirect;
                // The counter, the snapshot of redirect, status and silence, and the log entry
                // share one lock, so a concurrent "reset" cannot land between them.
                lock (_sync)
                {
                    _count++;
                    redirect = _redirect;
                    // With redirect on, every request gets 302, which the reply pairs with a
                    // Location header.
                    status = redirect ? 302 : _mode;
                    silent = _silentMs;
                    _log.Add(new JsonObject
                    {
                        ["method"] = requestLine[0],
                        ["path"] = requestLine[1],
                        ["body"] = Encoding.UTF8.GetString(body, 0, read),
                        ["contentType"] = contentType,
                        ["headers"] = headers,
                        ["status"] = status,
                    });
                }

                // The delay uses _cts.Token, so Dispose cancels a pending silent reply; the throw
                // lands in the catch and no response is written.
                if (silent > 0) await Task.Delay(silent, _cts.Token);
                // The reason phrase is always "X", and Connection: close matches the single
                // request read per connection; Location points back at this server's own port.
                var reply = $"HTTP/1.1 {status} X\r\nContent-Length: 0\r\nConnection: close\r\n"
                    + (redirect ? $"Location: http://127.0.0.1:{Port}/elsewhere\r\n" : "") + "\r\n";
                await stream.WriteAsync(Encoding.ASCII.GetBytes(reply));
            }
            catch
            {
                // the client gave up (timeout) or the server is stopping
            }
        }
    }

    /// <summary>
    /// Reads one byte at a time so it stops right after CRLFCRLF, which leaves the body unread in
    /// the stream for HandleAsync.
    /// </summary>
    private static async Task<string> ReadHeadAsync(NetworkStream stream)
    {
        var buffer = new List<byte>();
        var one = new byte[1];
        while (true)
        {
            if (await stream.ReadAsync(one) == 0) break;
            buffer.Add(one[0]);
            var n = buffer.Count;
            if (n >= 4 && buffer[n - 4] == '\r' && buffer[n - 3] == '\n' && buffer[n - 2] == '\r' && buffer[n - 1] == '\n')
                break;
        }
        // Drops the last four bytes, which are the CRLFCRLF when the head was complete; if the
        // stream ended first, real header bytes are dropped instead.
        return Encoding.ASCII.GetString(buffer.ToArray(), 0, Math.Max(0, buffer.Count - 4));
    }

    public void Dispose()
    {
        // Cancels first so the accept loop and any delayed reply stop, then stops the listener,
        // which closes the port.
        _cts.Cancel();
        _listener.Stop();
    }
}
