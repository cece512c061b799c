namespace pridevio.Services;

/// <summary>
/// Магазин, из которого установлен расширитель; None — магазин не известен.
/// </summary>
public enum ExtensionStore
{
    None = 0,
    Chrome,
    Edge,
}
