namespace pridevio.Models;

/// <summary>
/// Маска правок вёрстки для статистики использования. Биты 0–12 — договор с сайтом
/// (UsageSelfTest проверяет значения и число членов), 12 — запас под «ID клиента».
/// </summary>
[Flags]
public enum LabelEditMarks
{
    None = 0,
    Number = 1,
    Qr = 2,
    Date = 4,
    Site = 8,
    DateSide = 16,
    DateBottom = 32,
    VariantsWithQr = 64,
    VariantsWithoutQr = 128,
    NumberBesideQr = 256,
    NumberAboveQr = 512,
    OtherSets = 1024,
    FrameOtherPrinter = 2048,
    ClientIdReserved = 4096,
}
