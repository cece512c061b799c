namespace pridevio.Services.Usage;

/// <summary>
/// Вид значения настройки в блоке: None — не отправляется (исключённые записи); Open — свободный
/// текст, который проходит санитайзер; Raw — значение как есть, без проверки.
/// </summary>
public enum UsageValueType
{
    None = 0,
    Bool,
    Int,
    Enum,
    Text,
    Open,
    HotKey,
    Time,
    Raw
}
