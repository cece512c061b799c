namespace pridevio.Services.Usage;

/// <summary>
/// Раздел сведений об использовании, в который попадает настройка. Top — значение по умолчанию
/// (0): ключи верхнего уровня блока (profile, autoPrint, extVersion, extBrowser).
/// </summary>
public enum UsageKind
{
    Top = 0,
    Ui,
    PerProfile,
    Printer,
    Print,
    Env,
    Paths,
    Hidden,
    Excluded
}
