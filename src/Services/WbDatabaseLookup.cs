/*
 * Read-only lookups against the WB Point SQLite database for the monitor: it classifies scanned
 * codes and answers questions about goods, DBS acceptances, courier links, client orders, returns,
 * surplus and re-acceptance. Every query goes through Read, which skips the read while a rollback
 * journal shows a write in progress, serializes access on _sync, and turns busy, interrupted or
 * failed reads into a fallback value plus a skipped flag. One connection is opened lazily, kept
 * for reuse and closed after 30 s idle, on error, or when WB Point closes. On the first open the
 * optional tables and columns are probed once and cached, and queries for absent parts return
 * their "unknown" value. Call DetectJournalMode early: until a mode is set, every read is gated as
 * if the journal were rollback.
 */
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;
using pridevio.Helpers;

namespace pridevio.Services;

/// <summary>
/// Только чтение локальной базы WB Point (wb_point_db.sqlite) для WbMonitorService. Соединение
/// открыто только на чтение, все значения в SQL — параметры. В режиме журнала rollback наше чтение
/// держит SHARED-блокировку и может задержать запись WB Point, поэтому чтение, начатое во время
/// записи (есть файл журнала), пропускается (skipped) и повторяется монитором позже; при WAL
/// чтение записи не мешает.
///
/// Таблицы и колонки, которые читаются (необязательные таблицы и колонки могут отсутствовать в
/// версии WB Point — тогда соответствующие сведения считаются неизвестными):
///   goods(item_uid, sticker_code, shk_code, scanned_code, cell, status, status_updated,
///         acceptance_ts [мс Unix], acceptance_synced?, is_dbs?, need_to_show_in_reaccept?)
///   pending_acceptance?(item_uid, sticker_code, acceptance_ts)
///   surplus?(sticker_code, shk_code, cell)
///   courier_goods?(item_uid, task_id, link ['task'|'goods'|'declined'|'returned'], updated_at)
///   client_order_goods?(item_uid, order_id, is_open, on_try_on)
///   returns?(item_uid, returned_at)
///   pick_point?(id)
/// Время — мс Unix (секунды и текст ISO 8601 тоже понимаются).
/// </summary>
public sealed class WbDatabaseLookup : IDisposable
{
    /// <summary>Префиксы служебных кодов. QR клиента или курьера — ссылка или длинный токен.</summary>
    private static readonly string[] ClientQrPrefixes = ["http://", "https://", "wbqr:"];
    /// <summary>
    /// Prefixes are matched case-insensitively after Trim, so "wbpack12" is a pack code.
    /// </summary>
    private static readonly string[] PackQrPrefixes = ["WBPACK", "PACK-"];
    /// <summary>
    /// The "$" prefix makes any code that starts with a dollar sign a box code, whatever follows
    /// it.
    /// </summary>
    private static readonly string[] BoxPrefixes = ["WBBOX", "BOX-", "$"];
    /// <summary>
    /// Idle limit in milliseconds, compared with Environment.TickCount64 deltas in
    /// CloseIdleConnection.
    /// </summary>
    private const int IdleCloseMs = 30_000;

    private readonly string _path;
    /// <summary>
    /// Guards _connection, _schema and _lastUseTicks; every database access runs inside this lock.
    /// </summary>
    private readonly object _sync = new();
    private SqliteConnection? _connection;
    /// <summary>
    /// Environment.TickCount64 at the last open or read attempt, so the idle timer restarts after
    /// failed reads as well.
    /// </summary>
    private long _lastUseTicks;
    /// <summary>
    /// Volatile so a mode set through ApplyJournalMode is seen by ReadsCanBlockWriter without
    /// taking _sync.
    /// </summary>
    private volatile WbJournalMode _journalMode;
    /// <summary>
    /// Probed once on the first open and kept across reconnects; a schema change while running is
    /// not picked up.
    /// </summary>
    private SchemaInfo? _schema;
    /// <summary>
    /// Counters are updated with Interlocked and read through ReadStats; a skip for an active
    /// journal bumps both _deferred and _journalWaits.
    /// </summary>
    private long _reads, _discarded, _deferred, _journalWaits, _interrupted;
    /// <summary>
    /// Counts only unexpected exceptions in a row; busy and interrupted reads leave it unchanged, a
    /// successful read resets it to zero.
    /// </summary>
    private int _consecutiveErrors;

    public WbDatabaseLookup(string dbPath)
    {
        _path = dbPath;
    }

    /// <summary>
    /// Each counter is read atomically on its own, but the snapshot as a whole is not taken at one
    /// instant.
    /// </summary>
    public WbReadStats ReadStats => new(Interlocked.Read(ref _reads), Interlocked.Read(ref _discarded),
        Interlocked.Read(ref _deferred), Interlocked.Read(ref _journalWaits), Interlocked.Read(ref _interrupted));

    public int ConsecutiveErrors => Volatile.Read(ref _consecutiveErrors);
    /// <summary>
    /// False while the mode is Unknown, so unknown is handled like rollback.
    /// </summary>
    public bool IsWal => _journalMode == WbJournalMode.Wal;

    /// <summary>При журнале rollback (и пока режим не известен) наше чтение может задержать запись.</summary>
    public bool ReadsCanBlockWriter => _journalMode != WbJournalMode.Wal;

    /// <summary>
    /// For example Wal gives "wal-direct" and Unknown gives "unknown-gated".
    /// </summary>
    public string ReadModeForLog => DescribeJournalMode(_journalMode) + (ReadsCanBlockWriter ? "-gated" : "-direct");

    /// <summary>Нет колонки is_dbs — DBS-приёмку не найти.</summary>
    public bool DbsUnavailable => _schema is { } s && !s.HasDbs;

    /// <summary>null — схема ещё не прочитана; false — в этой версии нет колонки acceptance_synced.</summary>
    public bool? HasSyncedColumn => _schema?.HasSynced;

    /// <summary>
    /// Text used by ReadModeForLog; any value other than Wal or Rollback prints "unknown".
    /// </summary>
    public static string DescribeJournalMode(WbJournalMode mode) => mode switch
    {
        WbJournalMode.Wal => "wal",
        WbJournalMode.Rollback => "rollback",
        _ => "unknown"
    };

    // ---------------------------------------------------------------- коды

    public static bool IsClientQrCode(string code)
    {
        // Any string of 24 or more characters containing ':', '/' or '=' counts as a client QR
        // even without a known prefix.
        var text = code.Trim();
        if (ClientQrPrefixes.Any(p => text.StartsWith(p, StringComparison.OrdinalIgnoreCase))) return true;
        return text.Length >= 24 && text.IndexOfAny([':', '/', '=']) >= 0;
    }

    public static bool IsPackQrCode(string code) =>
        PackQrPrefixes.Any(p => code.Trim().StartsWith(p, StringComparison.OrdinalIgnoreCase));

    public static bool IsBoxCode(string code) =>
        BoxPrefixes.Any(p => code.Trim().StartsWith(p, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Вид кода и текст для поиска. Стикер WB — 6–13 букв и цифр (хотя бы одна цифра), можно со
    /// звёздочкой впереди; только цифры дают ещё и число (lookupNumber). Код DBS — 14–20 цифр.
    /// stickerFrom — откуда взят стикер, если не из кода как есть ("star": без звёздочки).
    /// </summary>
    public static WbScanKind ClassifyScan(string code, out string lookupText, out long? lookupNumber, out string? stickerFrom)
    {
        // A null code is treated as empty and ends up as Other.
        var text = (code ?? string.Empty).Trim();
        lookupText = text;
        lookupNumber = null;
        stickerFrom = null;
        // The order of checks decides overlaps: a print-pause code wins over everything, and a box
        // code starting with "$" is caught before the DBS and sticker rules.
        if (PrintPauseCodes.TryParse(text, out _, out _)) return WbScanKind.PrintPause;
        if (IsClientQrCode(text)) return WbScanKind.ClientQr;
        if (IsPackQrCode(text)) return WbScanKind.PackQr;
        if (IsBoxCode(text)) return WbScanKind.Box;
        // A DBS code needs 14–20 digits, while stickers top out at 13, so an all-digit code is
        // never both.
        if (text.Length is >= 14 and <= 20 && text.All(char.IsAsciiDigit)) return WbScanKind.Dbs;

        var body = text;
        // A leading star is dropped only for the sticker test; for example "*123456" becomes body
        // "123456" with stickerFrom "star".
        if (body.StartsWith('*'))
        {
            body = body[1..];
            stickerFrom = "star";
        }
        // At least one digit is required, so "ABCDEF" is Other while "ABC123" is a sticker.
        if (body.Length is >= 6 and <= 13 && body.All(char.IsAsciiLetterOrDigit) && body.Any(char.IsAsciiDigit))
        {
            lookupText = body;
            // Up to 13 digits always fit in a long; "0123456" gives lookupNumber 123456, the
            // leading zero lost.
            if (body.All(char.IsAsciiDigit) && long.TryParse(body, NumberStyles.None, CultureInfo.InvariantCulture, out var number))
                lookupNumber = number;
            return WbScanKind.WbSticker;
        }

        // Reset so "star" is reported only when the result really is a sticker.
        stickerFrom = null;
        return WbScanKind.Other;
    }

    // ---------------------------------------------------------------- журнал и соединение

    /// <summary>Читает режим журнала из заголовка и сразу применяет его.</summary>
    public WbJournalMode DetectJournalMode()
    {
        // Exceptions from opening the file, such as a missing database, propagate to the caller
        // and the mode is left unchanged.
        var mode = ReadJournalModeFromHeader();
        ApplyJournalMode(mode);
        return mode;
    }

    /// <summary>
    /// Байты 18–19 заголовка SQLite: 2 — WAL, 1 — rollback. Файл открывается с разделением на
    /// запись и удаление, чтобы не мешать WB Point.
    /// </summary>
    public WbJournalMode ReadJournalModeFromHeader()
    {
        // The first 20 bytes cover the 16-byte SQLite magic and the read/write version bytes at
        // offsets 18 and 19.
        var header = new byte[20];
        using (var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            var read = 0;
            // Stream.Read may return fewer bytes than asked, so it loops until 20 bytes are in or
            // the file ends.
            while (read < header.Length)
            {
                var n = stream.Read(header, read, header.Length - read);
                if (n == 0) break;
                read += n;
            }
            // A file shorter than the header cannot be a valid database, so the mode is Unknown.
            if (read < header.Length) return WbJournalMode.Unknown;
        }
        if (!Encoding.ASCII.GetString(header, 0, 15).Equals("SQLite format 3", StringComparison.Ordinal))
            return WbJournalMode.Unknown;
        // Both version bytes must agree; a mixed pair such as (1, 2) is left Unknown and keeps
        // reads gated.
        return (header[18], header[19]) switch
        {
            (2, 2) => WbJournalMode.Wal,
            (1, 1) => WbJournalMode.Rollback,
            _ => WbJournalMode.Unknown
        };
    }

    public void ApplyJournalMode(WbJournalMode mode) => _journalMode = mode;

    /// <summary>
    /// WB Point пишет: при журнале rollback есть непустой файл журнала. При WAL запись нашему
    /// чтению не мешает, и ответ всегда false.
    /// </summary>
    public bool IsWriteInProgress()
    {
        // The journal file is only meaningful for rollback mode; in WAL no file check is made.
        if (!ReadsCanBlockWriter) return false;
        try
        {
            var journal = new FileInfo(_path + "-journal");
            // A zero-length journal left over after a finished transaction is not treated as a
            // write.
            var writing = journal.Exists && journal.Length > 0;
            if (writing) Interlocked.Increment(ref _journalWaits);
            return writing;
        }
        catch (Exception) { return false; }
    }

    /// <summary>Открывает соединение и читает схему заранее, чтобы первый скан не ждал.</summary>
    public void Warmup()
    {
        // Read opens the connection, which also probes the schema; the query result is discarded,
        // and during a write the warmup is simply skipped.
        Read(connection => Scalar(connection, "SELECT 1 FROM goods LIMIT 1"), null, out _);
    }

    /// <summary>Закрывает соединение, простоявшее без дела дольше 30 с.</summary>
    public void CloseIdleConnection()
    {
        lock (_sync)
        {
            // TickCount64 is monotonic, so changes to the wall clock do not affect the idle check.
            if (_connection != null && Environment.TickCount64 - _lastUseTicks > IdleCloseMs)
                CloseConnection();
        }
    }

    /// <summary>WB Point закрыт: файл базы отпускается, чтобы его можно было обновить или перенести.</summary>
    public void ReleaseWhileWbClosed()
    {
        // Disposing an unpooled connection lets go of the file handle; the next Read reopens it.
        lock (_sync) CloseConnection();
    }

    public void Dispose()
    {
        lock (_sync) CloseConnection();
    }

    // ---------------------------------------------------------------- запросы

    public long GetRowCount()
    {
        // Unlike the other queries this one bypasses Read: no write gating, no counters, and
        // SQLite errors propagate to the caller.
        lock (_sync)
        {
            var connection = Open();
            return Convert.ToInt64(Scalar(connection, "SELECT COUNT(*) FROM goods") ?? 0L, CultureInfo.InvariantCulture);
        }
    }

    public long GetMaxAcceptanceUnixMs()
    {
        lock (_sync)
        {
            // Also bypasses Read; MAX works on raw stored values, which ToUnixMs then converts,
            // and an empty table yields 0.
            var connection = Open();
            return ToUnixMs(Scalar(connection, "SELECT MAX(acceptance_ts) FROM goods")) ?? 0;
        }
    }

    /// <summary>
    /// Строка по стикеру или ШК. fallback добавляет медленный поиск по всей таблице: стикер с
    /// ШК одной строкой, сканированный код, затем окончание стикера.
    /// </summary>
    public WbAcceptedItem? FindByCode(string text, long? number, bool fallback, out bool readSkipped)
    {
        return Read(connection =>
        {
            // The exact sticker is tried first, then the ШК as text or as the parsed number; a
            // null number binds as NULL, and that comparison never matches.
            var item = QueryItem(connection, "g.sticker_code = $text", "sticker_code", ("$text", text))
                       ?? QueryItem(connection, "g.shk_code = $text OR g.shk_code = $number", "shk_code",
                           ("$text", text), ("$number", number?.ToString(CultureInfo.InvariantCulture)));
            // Without fallback a miss returns null right away, keeping the slower full-table
            // searches out of the normal path.
            if (item != null || !fallback) return item;
            // The fallback chain stops at the first hit; the suffix search needs at least 6
            // characters, so "345678" matches sticker "12345678" but a 5-character text never
            // matches.
            return QueryItem(connection, "g.sticker_code || g.shk_code = $text", "sticker_code/shk_code", ("$text", text))
                   ?? QueryItem(connection, "g.scanned_code = $text", "scanned_code", ("$text", text))
                   ?? QueryItem(connection, "length($text) >= 6 AND g.sticker_code LIKE '%' || $text", "sticker_suffix", ("$text", text));
        }, null, out readSkipped);
    }

    /// <summary>Последняя изменённая строка с этим кодом (стикер, ШК или сканированный код).</summary>
    public WbAcceptedItem? FindRecentByCode(string text, long? number, out bool skipped)
    {
        // Same order as FindByCode without the fallback; among duplicates QueryItem returns the
        // row with the highest rowid.
        return Read(connection =>
            QueryItem(connection, "g.sticker_code = $text", "sticker_code", ("$text", text))
            ?? QueryItem(connection, "g.shk_code = $text OR g.shk_code = $number", "shk_code",
                ("$text", text), ("$number", number?.ToString(CultureInfo.InvariantCulture)))
            ?? QueryItem(connection, "g.scanned_code = $text", "scanned_code", ("$text", text)),
            null, out skipped);
    }

    public WbCourierLink GetCourierLink(string itemUid) => GetCourierLink(itemUid, out _);

    public WbCourierLink GetCourierLink(string itemUid, out bool skipped)
    {
        return Read(connection =>
        {
            // A missing courier_goods table means no courier link can exist, so None is returned,
            // not an unknown.
            if (!Schema(connection).HasCourier) return WbCourierLink.None;
            var link = Scalar(connection,
                "SELECT link FROM courier_goods WHERE item_uid = $uid ORDER BY updated_at DESC LIMIT 1", ("$uid", itemUid)) as string;
            // The newest row by updated_at decides; unrecognised or NULL link text maps to None,
            // so callers must check skipped to tell "no link" from "not read".
            return link?.Trim().ToLowerInvariant() switch
            {
                "task" => WbCourierLink.DeliveryTask,
                "goods" => WbCourierLink.CourierGoods,
                "declined" => WbCourierLink.CourierDeclined,
                "returned" => WbCourierLink.Returned,
                _ => WbCourierLink.None
            };
        }, WbCourierLink.None, out skipped);
    }

    public bool IsOnTryOn(string itemUid) => IsOnTryOn(itemUid, out _);

    /// <summary>Товар на примерке у клиента в открытом заказе.</summary>
    public bool IsOnTryOn(string itemUid, out bool skipped)
    {
        // False both when the table is absent and when the read was skipped; only the out flag
        // separates the cases.
        return Read(connection =>
            Schema(connection).HasClientOrders
            && Scalar(connection,
                "SELECT 1 FROM client_order_goods WHERE item_uid = $uid AND is_open = 1 AND on_try_on = 1 LIMIT 1",
                ("$uid", itemUid)) != null,
            false, out skipped);
    }

    /// <summary>Товар в открытом заказе клиента. orderUnknown — заказы прочитать не удалось.</summary>
    public bool IsInOpenClientOrder(string itemUid, out bool orderUnknown)
    {
        // The skipped flag is discarded: a skipped read and a missing table both leave open as
        // null.
        bool? open = Read<bool?>(connection =>
            Schema(connection).HasClientOrders
                ? Scalar(connection, "SELECT 1 FROM client_order_goods WHERE item_uid = $uid AND is_open = 1 LIMIT 1",
                    ("$uid", itemUid)) != null
                : null,
            null, out _);
        // An unknown order state is reported as not open, with orderUnknown set.
        orderUnknown = open == null;
        return open == true;
    }

    /// <summary>DBS-строки, принятые не раньше чем за 5 с до скана.</summary>
    public IReadOnlyList<WbAcceptedItem> FindFreshDbsAcceptances(long scanWallMs, out bool skipped)
    {
        // For a scan at 100_000 ms the window starts at 95_000; rows come oldest first, capped at
        // 20, and a missing is_dbs column gives an empty list.
        return Read<IReadOnlyList<WbAcceptedItem>>(connection =>
            Schema(connection).HasDbs
                ? QueryItems(connection, "g.is_dbs = 1 AND g.acceptance_ts >= $from", "ORDER BY g.acceptance_ts LIMIT 20",
                    "is_dbs", ("$from", scanWallMs - 5000))
                : [],
            [], out skipped);
    }

    /// <summary>Строки, принятые начиная с watermarkMs (режим только по базе).</summary>
    public List<WbAcceptedItem> GetFreshAcceptances(long watermarkMs, int limit)
    {
        // The bound is inclusive, so rows exactly at the watermark are returned again on the next
        // call; a skipped read returns an empty list.
        return Read(connection =>
            QueryItems(connection, "g.acceptance_ts >= $from", "ORDER BY g.acceptance_ts LIMIT $limit",
                "acceptance_ts", ("$from", watermarkMs), ("$limit", limit)),
            new List<WbAcceptedItem>(), out _);
    }

    public long GetLastReturnUnixMs()
    {
        // 0 stands for a missing table, an empty table or a skipped read alike.
        return Read(connection =>
            Schema(connection).HasReturns ? ToUnixMs(Scalar(connection, "SELECT MAX(returned_at) FROM returns")) ?? 0 : 0,
            0L, out _);
    }

    /// <summary>Курьерское задание товара для лога: хэш номера задания и связь.</summary>
    public string DescribeCourierDelivery(string itemUid)
    {
        return Read(connection =>
        {
            // "-" means no courier data for the item, while "?" (the fallback) means the read did
            // not happen.
            if (!Schema(connection).HasCourier) return "-";
            using var command = Command(connection,
                "SELECT task_id, link FROM courier_goods WHERE item_uid = $uid ORDER BY updated_at DESC LIMIT 1", ("$uid", itemUid));
            using var reader = command.ExecuteReader();
            if (!reader.Read()) return "-";
            // The task number is passed through DiagLog.ShortHash with length 6 so the raw id is
            // not logged.
            var task = reader.IsDBNull(0) ? "-" : DiagLog.ShortHash(Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture) ?? "", 6);
            var link = reader.IsDBNull(1) ? "-" : reader.GetString(1);
            return "task_id=" + task + " link=" + link;
        }, "?", out _);
    }

    public long GetLastCourierDeliveryUpdateUnixMs()
    {
        // Like GetLastReturnUnixMs, 0 covers a missing table, no rows and a skipped read.
        return Read(connection =>
            Schema(connection).HasCourier ? ToUnixMs(Scalar(connection, "SELECT MAX(updated_at) FROM courier_goods")) ?? 0 : 0,
            0L, out _);
    }

    public string? ReadPickPointIdForLog()
    {
        // Convert.ToString turns a null scalar into an empty string, so an empty pick_point table
        // gives "" while a missing table or skipped read gives null.
        return Read(connection =>
            Schema(connection).HasPickPoint
                ? Convert.ToString(Scalar(connection, "SELECT id FROM pick_point LIMIT 1"), CultureInfo.InvariantCulture)
                : null,
            null, out _);
    }

    /// <summary>Приёмки между fromMs и toMs для лога (не больше limit); null — прочитать не удалось.</summary>
    public IReadOnlyList<WbLoggedAcceptance>? GetAcceptancesForLog(long fromMs, long toMs, long scanWallMs, int limit)
    {
        return Read<IReadOnlyList<WbLoggedAcceptance>?>(connection =>
        {
            // Without acceptance_synced the literal 1 is selected, so every row reads as synced.
            var synced = Schema(connection).HasSynced ? "g.acceptance_synced" : "1";
            // BETWEEN includes both ends; rows are ordered by distance from the scan, so with a
            // scan at 1000 a row at 900 comes before one at 1200.
            using var command = Command(connection,
                "SELECT g.item_uid, g.sticker_code, g.cell, g.acceptance_ts, " + synced +
                " FROM goods g WHERE g.acceptance_ts BETWEEN $from AND $to ORDER BY abs(g.acceptance_ts - $scan) LIMIT $limit",
                ("$from", fromMs), ("$to", toMs), ("$scan", scanWallMs), ("$limit", limit));
            using var reader = command.ExecuteReader();
            var rows = new List<WbLoggedAcceptance>();
            while (reader.Read())
            {
                rows.Add(new WbLoggedAcceptance(Text(reader, 0), Text(reader, 1), Int(reader, 2),
                    ToUnixMs(reader.GetValue(3)), Int(reader, 4) != 0));
            }
            return rows;
        }, null, out _);
    }

    /// <summary>Есть ли по коду ожидающая приёмка и излишек (для лога); null — неизвестно.</summary>
    public WbSurplusInfo? GetSurplusInfoForLog(string? itemUid, string text, long? number)
    {
        return Read<WbSurplusInfo?>(connection =>
        {
            var schema = Schema(connection);
            // null means the pending_acceptance table is missing; a null itemUid binds as NULL and
            // can only match by sticker.
            bool? pending = schema.HasPending
                ? Scalar(connection, "SELECT 1 FROM pending_acceptance WHERE item_uid = $uid OR sticker_code = $text LIMIT 1",
                    ("$uid", itemUid), ("$text", text)) != null
                : null;
            bool? surplus = null, noCell = null;
            if (schema.HasSurplus)
            {
                // coalesce turns a NULL cell into 0, so a surplus row without a cell still returns
                // a value and counts as surplus.
                var cell = Scalar(connection,
                    "SELECT coalesce(cell, 0) FROM surplus WHERE sticker_code = $text OR shk_code = $text OR shk_code = $number LIMIT 1",
                    ("$text", text), ("$number", number?.ToString(CultureInfo.InvariantCulture)));
                surplus = cell != null;
                // noCell is true only when a surplus row exists and its cell is 0 or NULL.
                noCell = cell != null && Convert.ToInt64(cell, CultureInfo.InvariantCulture) == 0;
            }
            return new WbSurplusInfo(pending, surplus, noCell);
        }, null, out _);
    }

    /// <summary>Признаки переприёмки: флаг показа в переприёмке и ожидающая приёмка с её временем.</summary>
    public WbReacceptInfo? GetReacceptInfo(string itemUid, string text)
    {
        return Read<WbReacceptInfo?>(connection =>
        {
            var schema = Schema(connection);
            // The flag is false when the column is missing, the item has no row, or the value is
            // NULL or 0.
            var flag = schema.HasReacceptFlag
                       && Convert.ToInt64(Scalar(connection,
                           "SELECT coalesce(need_to_show_in_reaccept, 0) FROM goods WHERE item_uid = $uid LIMIT 1",
                           ("$uid", itemUid)) ?? 0L, CultureInfo.InvariantCulture) != 0;
            var pending = false;
            long? pendingMs = null;
            if (schema.HasPending)
            {
                using var command = Command(connection,
                    "SELECT acceptance_ts FROM pending_acceptance WHERE item_uid = $uid OR sticker_code = $text " +
                    "ORDER BY acceptance_ts DESC LIMIT 1", ("$uid", itemUid), ("$text", text));
                using var reader = command.ExecuteReader();
                // Only the newest pending row is read; pending can be true while pendingMs is null
                // if its timestamp does not parse.
                if (reader.Read())
                {
                    pending = true;
                    pendingMs = ToUnixMs(reader.GetValue(0));
                }
            }
            return new WbReacceptInfo(flag, pending, pendingMs);
        }, null, out _);
    }

    // ---------------------------------------------------------------- чтение

    /// <summary>
    /// Одно чтение под блокировкой соединения. Во время записи WB Point (rollback) чтение не
    /// начинается; занятость базы и ошибки дают skipped и fallback.
    /// </summary>
    private T Read<T>(Func<SqliteConnection, T> query, T fallback, out bool skipped)
    {
        skipped = false;
        // The check runs outside the lock, so a skip for an active journal never waits on another
        // reader.
        if (ReadsCanBlockWriter && IsWriteInProgress())
        {
            Interlocked.Increment(ref _deferred);
            skipped = true;
            return fallback;
        }

        lock (_sync)
        {
            try
            {
                // Open is called inside the try, so a failed open is handled like any other read
                // error.
                var result = query(Open());
                Interlocked.Increment(ref _reads);
                Volatile.Write(ref _consecutiveErrors, 0);
                return result;
            }
            catch (SqliteException ex) when (ex.SqliteErrorCode is 5 or 6)
            {
                // SQLITE_BUSY / SQLITE_LOCKED: WB Point пишет — результат отброшен, повторим позже.
                Interlocked.Increment(ref _discarded);
            }
            catch (SqliteException ex) when (ex.SqliteErrorCode == 9)
            {
                // SQLITE_INTERRUPT: counted separately, the connection is kept and the error
                // streak is unchanged.
                Interlocked.Increment(ref _interrupted);
            }
            catch (Exception ex)
            {
                // Any other failure is logged and the connection dropped, so the next Read starts
                // from a fresh open.
                Interlocked.Increment(ref _consecutiveErrors);
                DiagLog.Event("WB.DB", new DiagFields().Add("event", "read-error")
                    .Add("type", ex.GetType().Name).Add("msg", DiagLog.Truncate(ex.Message, 200)));
                CloseConnection();
            }
            finally
            {
                // Runs on success and failure alike and sets the idle timer, even when the
                // connection was just closed.
                _lastUseTicks = Environment.TickCount64;
            }
        }
        // Reached only from the catch blocks; fallback and skipped = true carry every failure to
        // the caller.
        skipped = true;
        return fallback;
    }

    /// <summary>Вызывается под _sync.</summary>
    private SqliteConnection Open()
    {
        if (_connection != null) return _connection;
        // Read-only mode, private cache and no pooling mean Dispose really closes the file;
        // DefaultTimeout = 1 sets a one-second default command timeout.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = _path,
            Mode = SqliteOpenMode.ReadOnly,
            Cache = SqliteCacheMode.Private,
            Pooling = false,
            DefaultTimeout = 1
        };
        var connection = new SqliteConnection(builder.ToString());
        try
        {
            connection.Open();
            using (var command = connection.CreateCommand())
            {
                // query_only blocks write statements on this connection as a second guard on top
                // of the read-only mode.
                command.CommandText = "PRAGMA query_only = 1";
                command.ExecuteNonQuery();
            }
            // The schema is probed only on the first successful open and cached for later
            // connections.
            _schema ??= ReadSchema(connection);
        }
        catch
        {
            // On any failure the half-open connection is disposed and _connection stays null, so
            // the next call retries the open.
            connection.Dispose();
            throw;
        }
        _connection = connection;
        _lastUseTicks = Environment.TickCount64;
        return connection;
    }

    private void CloseConnection()
    {
        _connection?.Dispose();
        _connection = null;
    }

    /// <summary>
    /// Lazy fallback for callers that reach a query before Open has stored the schema.
    /// </summary>
    private SchemaInfo Schema(SqliteConnection connection) => _schema ??= ReadSchema(connection);

    private static SchemaInfo ReadSchema(SqliteConnection connection)
    {
        var tables = Names(connection, "SELECT name FROM sqlite_master WHERE type = 'table'");
        var goods = Names(connection, "SELECT name FROM pragma_table_info($table)", ("$table", "goods"));
        return new SchemaInfo(
            goods.Contains("acceptance_synced"),
            goods.Contains("is_dbs"),
            goods.Contains("need_to_show_in_reaccept"),
            tables.Contains("pending_acceptance"),
            tables.Contains("surplus"),
            tables.Contains("courier_goods"),
            tables.Contains("client_order_goods"),
            tables.Contains("returns"),
            tables.Contains("pick_point"));
    }

    private static HashSet<string> Names(SqliteConnection connection, string sql, params (string Name, object? Value)[] parameters)
    {
        // Case-insensitive sets, so "Goods" or "IS_DBS" still count as present.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var command = Command(connection, sql, parameters);
        using var reader = command.ExecuteReader();
        while (reader.Read()) names.Add(reader.GetString(0));
        return names;
    }

    private WbAcceptedItem? QueryItem(SqliteConnection connection, string where, string matchedBy,
        params (string Name, object? Value)[] parameters)
    {
        // Highest rowid first, so among duplicates the most recently inserted row wins.
        var rows = QueryItems(connection, where, "ORDER BY g.rowid DESC LIMIT 1", matchedBy, parameters);
        return rows.Count > 0 ? rows[0] : null;
    }

    private List<WbAcceptedItem> QueryItems(SqliteConnection connection, string where, string tail, string matchedBy,
        params (string Name, object? Value)[] parameters)
    {
        // The where and tail fragments are spliced into the SQL text, while values travel only as
        // parameters.
        var synced = Schema(connection).HasSynced ? "g.acceptance_synced" : "1";
        using var command = Command(connection,
            "SELECT g.item_uid, g.cell, g.status, g.acceptance_ts, g.status_updated, " + synced +
            " FROM goods g WHERE " + where + " " + tail, parameters);
        using var reader = command.ExecuteReader();
        var rows = new List<WbAcceptedItem>();
        while (reader.Read())
        {
            // A NULL or nonzero synced value counts as synced; only an explicit 0 marks a row
            // unsynced.
            rows.Add(new WbAcceptedItem(Text(reader, 0), Int(reader, 1), Text(reader, 2), ToUnixMs(reader.GetValue(3)),
                reader.IsDBNull(4) ? null : Convert.ToString(reader.GetValue(4), CultureInfo.InvariantCulture),
                matchedBy, reader.IsDBNull(5) || Int(reader, 5) != 0));
        }
        return rows;
    }

    private static object? Scalar(SqliteConnection connection, string sql, params (string Name, object? Value)[] parameters)
    {
        using var command = Command(connection, sql, parameters);
        var value = command.ExecuteScalar();
        // Both no row and a NULL value come back as null, so callers cannot tell them apart.
        return value is DBNull ? null : value;
    }

    private static SqliteCommand Command(SqliteConnection connection, string sql, params (string Name, object? Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    private static string Text(SqliteDataReader reader, int i) =>
        reader.IsDBNull(i) ? string.Empty : Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture) ?? string.Empty;

    private static int Int(SqliteDataReader reader, int i)
    {
        // NULL and unparseable text both give 0; a number beyond int range makes Convert throw,
        // and Read counts that as a read error.
        if (reader.IsDBNull(i)) return 0;
        var value = reader.GetValue(i);
        return value is string s
            ? int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0
            : Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }

    /// <summary>Время в мс Unix: число (секунды, если меньше 10^11) или текст ISO 8601.</summary>
    private static long? ToUnixMs(object? value)
    {
        switch (value)
        {
            case null or DBNull:
                return null;
            case long l:
                // Values below 10^11 are taken as seconds: 5_000 becomes 5_000_000 ms, while
                // 200_000_000_000 is kept as milliseconds.
                return l < 100_000_000_000L ? l * 1000 : l;
            case double d:
                return d < 100_000_000_000d ? (long)(d * 1000) : (long)d;
            // Numeric text goes through the same seconds/milliseconds rule as a stored integer.
            case string s when long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n):
                return ToUnixMs(n);
            // Text without an offset is read as UTC; text that is neither a number nor a date
            // gives null.
            case string s when DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t):
                return t.ToUnixTimeMilliseconds();
            default:
                return null;
        }
    }

    /// <summary>
    /// One flag per optional table or column, filled by ReadSchema.
    /// </summary>
    private sealed record SchemaInfo(
        bool HasSynced,
        bool HasDbs,
        bool HasReacceptFlag,
        bool HasPending,
        bool HasSurplus,
        bool HasCourier,
        bool HasClientOrders,
        bool HasReturns,
        bool HasPickPoint);
}
