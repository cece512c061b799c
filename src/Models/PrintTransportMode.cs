namespace pridevio.Models;

/// <summary>Как задание уходит на принтер: через драйвер (GDI) или сырыми байтами языка принтера.</summary>
public enum PrintTransportMode
{
    Gdi = 0,
    RawTspl = 1,
    RawZpl = 2,
}
