namespace pridevio.Services;

/// <summary>
/// DTO для подсказки «в Chrome/Edge активен расширитель ozon.ru».
///
/// Поля:
///   • <see cref="Kind"/> — вид браузера
///   • <see cref="BrowserName"/> — имя браузера для toast'а
///   • <see cref="IsActiveReceiving"/> — расширитель активно принимает
///   • <see cref="ExtensionVersion"/> — версия расширителя, может быть null
///   • <see cref="ExtensionOutdated"/> — расширитель устарел
/// </summary>
public sealed record OzonBrowserSessionHint(
    OzonBrowserKind Kind,
    string BrowserName,
    bool IsActiveReceiving,
    string? ExtensionVersion,
    bool ExtensionOutdated,
    DateTime ReceivedAtUtc,
    DateTime? LastSignalUtc = null);
