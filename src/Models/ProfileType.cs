namespace pridevio.Models;

/// <summary>
/// Профиль работы: откуда берётся номер ячейки. В settings.json хранится числом,
/// поэтому порядок значений не меняется.
/// </summary>
public enum ProfileType
{
    None = 0,
    Manual = 1,
    Wildberries = 2,
    Ozon = 3,
    YandexMarket = 4,
    Avito = 5,
}
