/*
 * Where the bridge extension is published: its id in each store, the store pages built from the id,
 * and the store an extension id (taken from a request's Origin) belongs to. An id left empty means
 * the store is not configured in this build: no store page, no store detected.
 */
namespace pridevio.Services;

public static class OzonExtensionDistributionInfo
{
    /// <summary>Идентификатор расширителя в Chrome Web Store; пусто — магазин не настроен.</summary>
    public const string ChromeExtensionId = "";

    /// <summary>Идентификатор расширителя в Edge Add-ons; пусто — магазин не настроен.</summary>
    public const string EdgeAddonId = "";

    private const string ChromeOriginScheme = "chrome-extension://";
    private const string ExtensionOriginScheme = "extension://";

    /// <summary>
    /// Идентификатор расширения из заголовка Origin («chrome-extension://&lt;id&gt;» или
    /// «extension://&lt;id&gt;»); null для пустого или иного Origin.
    /// </summary>
    public static string? ExtensionIdFromOrigin(string? origin)
    {
        var text = origin?.Trim() ?? string.Empty;
        string rest;
        if (text.StartsWith(ChromeOriginScheme, StringComparison.OrdinalIgnoreCase))
            rest = text[ChromeOriginScheme.Length..];
        else if (text.StartsWith(ExtensionOriginScheme, StringComparison.OrdinalIgnoreCase))
            rest = text[ExtensionOriginScheme.Length..];
        else
            return null;

        var slash = rest.IndexOf('/');
        var id = (slash >= 0 ? rest[..slash] : rest).Trim().ToLowerInvariant();
        return id.Length == 0 ? null : id;
    }

    /// <summary>Магазин, которому принадлежит идентификатор расширения.</summary>
    public static ExtensionStore StoreOf(string? extensionId)
    {
        if (string.IsNullOrWhiteSpace(extensionId))
            return ExtensionStore.None;
        if (ChromeExtensionId.Length > 0 && string.Equals(extensionId, ChromeExtensionId, StringComparison.OrdinalIgnoreCase))
            return ExtensionStore.Chrome;
        if (EdgeAddonId.Length > 0 && string.Equals(extensionId, EdgeAddonId, StringComparison.OrdinalIgnoreCase))
            return ExtensionStore.Edge;
        return ExtensionStore.None;
    }

    /// <summary>Короткий код магазина для журнала.</summary>
    public static string StoreCode(ExtensionStore store) => store switch
    {
        ExtensionStore.Chrome => "chrome",
        ExtensionStore.Edge => "edge",
        _ => "none",
    };

    /// <summary>Страница установки расширителя в магазине; пусто, если магазин не настроен.</summary>
    public static string StoreUrl(ExtensionStore store) => store switch
    {
        ExtensionStore.Chrome when ChromeExtensionId.Length > 0 => "https://chromewebstore.google.com/detail/" + ChromeExtensionId,
        ExtensionStore.Edge when EdgeAddonId.Length > 0 => "https://microsoftedge.microsoft.com/addons/detail/" + EdgeAddonId,
        _ => string.Empty,
    };

    /// <summary>Страница отзывов о расширителе; пусто, если магазина нет или он не настроен.</summary>
    public static string ReviewsUrl(ExtensionStore store)
    {
        var url = StoreUrl(store);
        return url.Length == 0 || store != ExtensionStore.Chrome ? url : url + "/reviews";
    }

    /// <summary>Идентификатор расширителя в магазине, из которого его ставит браузер этого вида.</summary>
    public static string ExtensionIdFor(OzonBrowserKind kind)
        => kind == OzonBrowserKind.Edge && EdgeAddonId.Length > 0 ? EdgeAddonId : ChromeExtensionId;

    /// <summary>Магазин, из которого расширитель ставится в браузер этого вида.</summary>
    public static ExtensionStore StoreFor(OzonBrowserKind kind)
        => kind == OzonBrowserKind.Edge && EdgeAddonId.Length > 0 ? ExtensionStore.Edge : ExtensionStore.Chrome;
}
