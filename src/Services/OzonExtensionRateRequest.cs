using pridevio.Helpers;

namespace pridevio.Services;

/// <summary>
/// DTO для запроса на УСТАНОВКУ расширителя на конкретный
/// магазин.
/// </summary>
internal sealed record OzonExtensionRateRequest(
    /// <summary>Целевой магазин.</summary>
    ExtensionStore Store,

    /// <summary>Ozon-ссылка.</summary>
    string Url,

    /// <summary>Абсолютный путь к браузеру по умолчанию (chrome.exe / msedge.exe / …).</summary>
    string? ExecutablePath = null,

    /// <summary>Директория профиля браузера.</summary>
    string? ProfileDirectory = null);
