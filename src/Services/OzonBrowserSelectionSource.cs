namespace pridevio.Services;

/// <summary>
/// По какому признаку <see cref="OzonBrowserTargetSelector"/> выбрал браузер.
/// </summary>
public enum OzonBrowserSelectionSource
{
    None = 0,
    FreshSession,
    Foreground,
    DefaultHttps,
    LastActive,
    Installed,
    OzonHistory,
}
