/*
 * Posts JSON to the bridge's local HTTP listener the way the browser extension does, then checks
 * what the monitor's shelf-task and pack panels make of each post. Each test builds a fresh
 * monitor whose two panels always report active and read one shared ShelfReminderSettings object.
 * A test can therefore change a setting between two posts and see the next reply change. PostAsync
 * fails the test on any status other than 200 and returns the body. The collection attribute
 * groups these tests with others on the same listener, so xUnit does not run them in parallel with
 * those.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using pridevio.Models;
using pridevio.Services;
using pridevio.Tests.Printing;
using Xunit;

namespace pridevio.Tests.Sources;

/// <summary>
/// The shelf-task and pack-code panels, fed by the extension through the bridge's listener.
/// </summary>
[Collection(BridgeCollection.Name)]
public sealed class OzonPanelsTests : IDisposable
{
    private readonly OzonMonitorService _monitor;
    /// <summary>
    /// The 20 s timeout also bounds the long poll in the first test, which has to outlast the 300
    /// ms wait before its command is queued.
    /// </summary>
    private readonly HttpClient _http = new() { BaseAddress = new Uri("http://127.0.0.1:38947"), Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Both panels read this instance through their SettingsProvider lambdas, so a property changed
    /// on it later is seen by the very next post.
    /// </summary>
    private readonly ShelfReminderSettings _reminder = new();

    public OzonPanelsTests()
    {
        // The panel services are replaced with ones whose IsActive is always true, so their
        // visibility depends only on the posted data and the settings.
        _monitor = new OzonMonitorService(PrintServiceHarness.Create(profile: ProfileType.Ozon))
        {
            ShelfTasks = new OzonShelfTasksService { IsActive = () => true, SettingsProvider = () => _reminder },
            PackPanel = new OzonPackPanelService { IsActive = () => true, SettingsProvider = () => _reminder },
        };
    }

    public void Dispose()
    {
        _monitor.Dispose();
        _http.Dispose();
    }

    private async Task<string> PostAsync(string path, string json)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json"),
        };
        // Every post carries an extension-style Origin header, as the extension's own requests do.
        request.Headers.Add("Origin", "chrome-extension://abcdefghijklmnopabcdefghijklmnop");
        var response = await _http.SendAsync(request);
        // Checking the status here leaves each test to look only at the reply body.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadAsStringAsync();
    }

    [Fact]
    public async Task ShelfTasks_ReachThePanel_AndAnOpenRequestGoesBackToTheExtension()
    {
        var answer = await PostAsync("/api/ozon/tasks",
            "{\"version\":\"1.3.0\",\"hasTab\":true,\"select\":3,\"listKnown\":true," +
            "\"items\":[{\"k\":\"a\",\"title\":\"Кроссовки\",\"code\":\"2001\",\"cell\":\"45\",\"due\":\"через 25 мин\"}," +
            "{\"k\":\"b\",\"title\":\"Чехол\",\"code\":\"2002\",\"cell\":\"12\",\"due\":\"через 4 мин\"}],\"more\":1}");
        Assert.Contains("\"cmd\":true", answer);

        var view = _monitor.ShelfTasks!.GetView();
        Assert.True(view.Visible);
        // the row that is due first comes first and is urgent
        Assert.Equal(new[] { "12", "45" }, view.Dispatch.Rows.Select(r => r.Cell));
        Assert.True(view.Dispatch.Rows[0].Urgent);
        // Count is 3 although only two items were posted: it follows "select":3, not the length of
        // items.
        Assert.Equal(3, view.Dispatch.Count);
        // The version comes from the report's "version" field.
        Assert.Equal("1.3.0", _monitor.ShelfTasks.ExtensionVersion);

        // the extension's long poll picks up the request the panel makes
        var poll = PostAsync("/api/ozon/commands", "{}");
        // The delay lets the poll reach the listener and wait, so the command is queued while a
        // poll is already open.
        await Task.Delay(300);
        // The poll's body must then be exactly the serialised open-shelf command with the
        // requested tab.
        Assert.True(_monitor.ShelfTasks.RequestOpenShelf("moves"));
        Assert.Equal("{\"v\":1,\"op\":\"open-shelf\",\"tab\":\"moves\"}", await poll);
    }

    [Fact]
    public async Task PackPanel_ShowsTheCodesOfTheOpenSizes_UnlessTurnedOff()
    {
        var report = "{\"kind\":\"safe\",\"open\":true,\"sizes\":[\"S\",\"M\",\"XXL\"],\"selected\":\"M\"," +
                     "\"rect\":{\"x\":10,\"y\":20,\"w\":300,\"h\":40}}";
        Assert.Contains("\"on\":true", await PostAsync("/api/ozon/pack", report));

        var view = _monitor.PackPanel!.GetView();
        Assert.True(view.Visible);
        // Three sizes were posted but only two codes come back, so XXL gets no code in the view.
        Assert.Equal(new[] { "*NBSP-S", "*NBSP-M" }, view.Codes.Select(c => c.Code));
        Assert.Equal("M", view.Selected);

        // The report is posted again unchanged; only the shared setting differs, and the reply and
        // the panel must follow it.
        _reminder.SafePackQr = false;
        Assert.Contains("\"on\":false", await PostAsync("/api/ozon/pack", report));
        Assert.False(_monitor.PackPanel.GetView().Visible);
    }

    [Fact]
    public async Task PackCodes_StandBesideThePageButtonsOnScreen()
    {
        // A browser at (100, 50), 8 px side borders, 80 px of frame above the page, 1.5 px per CSS px.
        await PostAsync("/api/ozon/pack", "{\"kind\":\"bag\",\"open\":true,\"sizes\":[\"M\",\"L\"]," +
            "\"rect\":{\"x\":200,\"y\":300,\"w\":120,\"h\":40}," +
            "\"screen\":{\"x\":100,\"y\":50,\"ow\":1016,\"oh\":788,\"iw\":1000,\"ih\":700,\"dpr\":1.5}}");
        // Because "screen" was posted, the view is expected to carry both the buttons rectangle
        // and the browser rectangle, which the null-forgiving Value reads rely on.
        var view = _monitor.PackPanel!.GetView();

        // With 1.5 device pixels per CSS pixel, the right edge at CSS x 428 gives 642 and the top
        // at CSS y 430 gives 645; the 12 px gap is then added to x.
        var place = pridevio.Windows.HelperWindowPlace.BesideButtons(view.Buttons!.Value, view.Browser!.Value, 12);

        // The buttons end at CSS x 108 + 200 + 120 and start at y 130 + 300; then the 12 px gap.
        Assert.Equal(new System.Drawing.Point(642 + 12, 645), place);
    }
}
