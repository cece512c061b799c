namespace pridevio.Services;

/// <summary>
/// Раздел окна WB, определённый по тексту страницы (WbSectionSniffer). Unknown — раздел не
/// распознан или чтение устарело.
/// </summary>
public enum WbSection
{
    Unknown,
    Acceptance,
    Returns,
    Issue
}
