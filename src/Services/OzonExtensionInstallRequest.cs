namespace pridevio.Services;

/// <summary>
/// DTO для запроса на установку расширителя из Chrome Web Store
/// в отдельном профиле браузера.
/// </summary>
public sealed record OzonExtensionInstallRequest(
    /// <summary>
    /// Абсолютный путь к executable браузера (chrome.exe / msedge.exe / ...).
    /// </summary>
    string ExecutablePath,

    /// <summary>
    /// Директория отдельного профиля браузера.
    /// </summary>
    string ProfileDirectory,

    /// <summary>URL страницы установки расширителя — <c>https://chromewebstore.google.com/detail/&lt;store-id&gt;</c>.</summary>
    string StoreUrl);
