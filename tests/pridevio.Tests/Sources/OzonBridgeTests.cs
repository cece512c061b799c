/*
 * Drives the monitor service's loopback HTTP bridge with the requests a browser extension sends:
 * tab state, cell values, and pause or start. Each test gets a fresh PrintService harness and
 * monitor, and PrintPause is reset both before and after. Printed numbers are read by reflection
 * from the print queue. The cases cover one label per scan id, printing from a receiving-page
 * address, refusal of an unknown Origin, no printing while monitoring is off, and cells held back
 * during a pause. The tests share the fixed port and the pause state, so their collection runs
 * them one at a time.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Text;
using pridevio.Models;
using pridevio.Services;
using pridevio.Tests.Printing;
using Xunit;

namespace pridevio.Tests.Sources;

/// <summary>The bridge's fixed port and the process-wide print pause: these tests run alone.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class BridgeCollection
{
    public const string Name = "bridge port and print pause";
}

/// <summary>
/// The browser extension is represented by the requests it sends: they go over loopback to the real
/// listener that OzonMonitorService opens on 127.0.0.1:38947.
/// </summary>
[Collection(BridgeCollection.Name)]
public sealed class OzonBridgeTests : IDisposable
{
    /// <summary>
    /// Sent as the Origin header unless a test passes another value; the refusal test swaps it for
    /// a web page origin.
    /// </summary>
    private const string ExtensionOrigin = "chrome-extension://abcdefghijklmnopabcdefghijklmnop";
    private static readonly Uri Bridge = new("http://127.0.0.1:38947");

    private readonly PrintService _print;
    private readonly OzonMonitorService _monitor;
    /// <summary>
    /// A 10-second timeout makes a hung bridge fail the test instead of blocking it.
    /// </summary>
    private readonly HttpClient _http = new() { BaseAddress = Bridge, Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Filled by the NumberDetected handler while the test thread reads it, so a concurrent
    /// collection is used.
    /// </summary>
    private readonly ConcurrentQueue<string> _detected = new();

    public OzonBridgeTests()
    {
        // Resetting before the monitor is built keeps a pause left by another test from holding
        // labels here.
        PrintPause.Reset("test");
        _print = PrintServiceHarness.Create(profile: ProfileType.Ozon);
        _monitor = new OzonMonitorService(_print);
        _monitor.NumberDetected += (_, cell) => _detected.Enqueue(cell);
    }

    public void Dispose()
    {
        // The monitor is disposed before the client, and the pause is reset again so the next test
        // starts unpaused.
        _monitor.Dispose();
        _http.Dispose();
        PrintPause.Reset("test");
    }

    private async Task<HttpResponseMessage> PostAsync(string path, string json, string? origin = ExtensionOrigin)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json"),
        };
        // Passing null sends the request with no Origin header at all.
        if (origin is not null) request.Headers.Add("Origin", origin);
        return await _http.SendAsync(request);
    }

    /// <summary>
    /// Marks tab-1 as being on the receiving page; the tests that expect a label send this first.
    /// </summary>
    private Task<HttpResponseMessage> SendReceivingStateAsync() => PostAsync("/api/ozon/state",
        "{\"sessionId\":\"tab-1\",\"marketplace\":\"ozon\",\"isReceiving\":true,\"browserName\":\"Chrome\",\"scriptVersion\":\"1.3.0\"}");

    private Task<HttpResponseMessage> SendCellAsync(string cell, string scanId) => PostAsync("/api/ozon/cell",
        $"{{\"sessionId\":\"tab-1\",\"marketplace\":\"ozon\",\"value\":\"{cell}\",\"source\":\"dom\",\"scanId\":\"{scanId}\",\"sentAtUtc\":\"{DateTime.UtcNow:O}\"}}");

    /// <summary>Numbers of the label jobs handed to PrintService (its queue; the harness runs no printer).</summary>
    internal static string[] Printed(PrintService print)
    {
        // The harness drives no printer, so jobs stay in the private _printQueue; the queue and
        // each job's Number are read through PrintServiceHarness.Get.
        var queue = (System.Collections.IEnumerable)PrintServiceHarness.Get(print, "_printQueue")!;
        return queue.Cast<object>().Select(job => (string)PrintServiceHarness.Get(job, "Number")!).ToArray();
    }

    /// <summary>
    /// Polls every 50 ms until the condition holds and returns false once ms has passed, so the
    /// caller's assert reports a timeout.
    /// </summary>
    private static async Task<bool> WaitForAsync(Func<bool> condition, int ms = 10000)
    {
        var until = Environment.TickCount64 + ms;
        while (!condition())
        {
            if (Environment.TickCount64 > until) return false;
            await Task.Delay(50);
        }
        return true;
    }

    [Fact]
    public async Task PostedCell_IsDetectedAndPrinted_OnceForItsScan()
    {
        Assert.True(_monitor.IsBridgeAvailable);
        _monitor.StartMonitoring();

        Assert.Equal(HttpStatusCode.NoContent, (await SendReceivingStateAsync()).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await SendCellAsync("127", "scan-1")).StatusCode);
        // the same scan reported again by the page is no second label
        Assert.Equal(HttpStatusCode.NoContent, (await SendCellAsync("127", "scan-1")).StatusCode);

        // Printing happens after the 204 reply, so the test waits for the first label and then
        // gives a duplicate 300 ms to appear before checking there is only one.
        Assert.True(await WaitForAsync(() => Printed(_print).Contains("127")));
        await Task.Delay(300);
        Assert.Equal(new[] { "127" }, _detected);
        Assert.Equal(new[] { "127" }, Printed(_print));
    }

    [Fact]
    public async Task CellFromTheReceivingPage_IsPrinted_WhileTheTabStateSaysOtherwise()
    {
        _monitor.StartMonitoring();
        // The tab says it is not receiving, so the cell below can be printed only because of its
        // page address.
        Assert.Equal(HttpStatusCode.NoContent, (await PostAsync("/api/ozon/state",
            "{\"sessionId\":\"tab-1\",\"marketplace\":\"ozon\",\"isReceiving\":false}")).StatusCode);

        // no scan id: the page's address alone shows the receiving route
        await PostAsync("/api/ozon/cell",
            $"{{\"sessionId\":\"tab-1\",\"marketplace\":\"ozon\",\"value\":\"214\",\"source\":\"dom\",\"pageUrl\":\"https://pvz.example/receiving-v2/items\",\"sentAtUtc\":\"{DateTime.UtcNow:O}\"}}");

        // A 3-second limit here, where the other tests use the 10-second default.
        Assert.True(await WaitForAsync(() => Printed(_print).Contains("214"), 3000));
    }

    [Fact]
    public async Task RequestFromAWebPage_IsRefused_AndPrintsNothing()
    {
        _monitor.StartMonitoring();
        Assert.Equal(HttpStatusCode.NoContent, (await SendReceivingStateAsync()).StatusCode);

        var response = await PostAsync("/api/ozon/cell",
            $"{{\"sessionId\":\"tab-1\",\"marketplace\":\"ozon\",\"value\":\"345\",\"source\":\"dom\",\"scanId\":\"scan-9\",\"sentAtUtc\":\"{DateTime.UtcNow:O}\"}}",
            origin: "https://evil.example");

        // The bridge answers 403 to the unknown origin, and after 300 ms nothing has been detected
        // or queued.
        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        await Task.Delay(300);
        Assert.Empty(_detected);
        Assert.Empty(Printed(_print));
    }

    [Fact]
    public async Task CellWhileMonitoringIsOff_IsNotPrinted()
    {
        // StartMonitoring is never called: the bridge still answers 204, but nothing is detected
        // or printed.
        Assert.Equal(HttpStatusCode.NoContent, (await SendReceivingStateAsync()).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await SendCellAsync("128", "scan-2")).StatusCode);

        await Task.Delay(300);
        Assert.Empty(_detected);
        Assert.Empty(Printed(_print));
    }

    [Fact]
    public async Task PauseFromTheExtension_HoldsLabels_UntilStart()
    {
        _monitor.StartMonitoring();
        Assert.Equal(HttpStatusCode.NoContent, (await SendReceivingStateAsync()).StatusCode);

        // The pause code from PrintPauseCodes pauses printing, and the reply reports paused true.
        var pause = await PostAsync("/api/bridge/pause",
            $"{{\"sessionId\":\"tab-1\",\"marketplace\":\"ozon\",\"code\":\"{PrintPauseCodes.PauseCode}\",\"sentAtUtc\":\"{DateTime.UtcNow:O}\"}}");
        Assert.Contains("\"paused\":true", await pause.Content.ReadAsStringAsync());

        var held = await SendCellAsync("130", "scan-3");
        // While paused, a cell gets 200 with printPaused true in the body instead of 204.
        Assert.Equal(HttpStatusCode.OK, held.StatusCode);
        Assert.Contains("\"printPaused\":true", await held.Content.ReadAsStringAsync());

        var start = await PostAsync("/api/bridge/pause",
            $"{{\"sessionId\":\"tab-1\",\"marketplace\":\"ozon\",\"action\":\"start\",\"sentAtUtc\":\"{DateTime.UtcNow:O}\"}}");
        Assert.Contains("\"paused\":false", await start.Content.ReadAsStringAsync());
        // A short wait after the start reply before the next cell is sent.
        await Task.Delay(50);
        Assert.Equal(HttpStatusCode.NoContent, (await SendCellAsync("131", "scan-4")).StatusCode);

        Assert.True(await WaitForAsync(() => Printed(_print).Contains("131")));
        // Cell 130, sent during the pause, is still not printed after start; only 131 is.
        Assert.DoesNotContain("130", Printed(_print));
    }
}
