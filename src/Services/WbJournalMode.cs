namespace pridevio.Services;

/// <summary>
/// Режим журнала базы WB по заголовку файла SQLite: Rollback — классический журнал, при котором
/// наше чтение может задержать запись WB Point; Wal — журнал WAL, чтение запись не блокирует.
/// </summary>
public enum WbJournalMode
{
    Unknown,
    Rollback,
    Wal
}
