namespace pridevio.Models;

/// <summary>
/// Способ печати профиля: через драйвер Windows (GDI) или сырым TSPL-заданием с растром.
/// <see cref="CodeTspl"/> — прежнее значение, которое SettingsService переводит в <see cref="BitmapTspl"/>.
/// </summary>
public enum PrintSpeedMode
{
    Windows = 0,
    BitmapTspl = 1,
    CodeTspl = 2,
}
