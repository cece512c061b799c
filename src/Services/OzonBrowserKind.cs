namespace pridevio.Services;

/// <summary>
/// Браузер на движке Chromium, в котором может работать расширитель.
/// </summary>
public enum OzonBrowserKind
{
    Unknown = 0,
    Chrome,
    Edge,
    Yandex,
    Brave,
}
