/*
 * Holds init-only settings for recording events to a folder and sending them to an endpoint; the
 * clock and both keys are delegates, so each read calls the supplied function.
 */
namespace pridevio.Services.AppEvents;

internal sealed class AppEventsOptions
{
    public required string Folder { get; init; }
    public required Func<DateTime> UtcNow { get; init; }
    public required Func<string> CurrentKey { get; init; }
    public required Func<string> MachineKey { get; init; }
    public required string AppVersion { get; init; }
    public Uri Endpoint { get; init; } = new("https://welnozo.ru/api/app-events");
    public bool AllowLoopbackEndpoint { get; init; }
    public HttpMessageHandler? Handler { get; init; }
    public Action<string>? Log { get; init; }
    public bool RunLoop { get; init; } = true;
    /// <summary>
    /// The default is the shared constant array itself, not a copy, so its contents are shared by
    /// every instance that keeps the default.
    /// </summary>
    public string[] IgnoredFirstPrintSources { get; init; } = pridevio.Helpers.Constants.AppEvents.FirstPrintIgnoredSources;
}
