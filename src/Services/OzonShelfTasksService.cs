/*
 * Keeps the latest snapshot of the marketplace's picking and shelving task tables, as sent by the
 * browser extension, and turns it into reminder panel views. HandleRequest parses each frame,
 * hands it to Apply under a lock, and replies with the enabled parts, the poll period and whether
 * commands may follow. GetView builds the panel from the same locked state, deriving remaining
 * minutes from the list's arrival time. Requests to open the shelf tab or a barcode search are
 * stored as a single pending command. WaitCommandAsync long polls deliver that command to the
 * extension; a request the extension never collects is turned into a page address by
 * TakeExpiredOpenUrl.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using pridevio.Helpers;
using pridevio.Models;

namespace pridevio.Services;

// Наблюдатель за вкладками «Выборка» и «Размещение» Озона. Расширение в браузере присылает сюда
// снимок таблиц заданий. В ответ оно получает, какие части плашки включены, и ждёт команды
// открыть вкладку или поиск. Оставшиеся минуты считаются от момента прихода списка с поправкой
// на его возраст у расширения. Статус Озона не определяет плашку — только присутствие задания
// в таблице.
//
// Выборка: открытые задания из таблицы.
// Перенос: товары, ожидающие размещения.
//
// Каждая часть плашки видна, только если она включена в настройках и в ней что-то есть.

public sealed class OzonShelfTasksService
{
    /// <summary>
    /// Sent to the extension as pollSec in every answer.
    /// </summary>
    public const int PollSeconds = 300;
    /// <summary>
    /// A row with fewer remaining minutes than this is urgent; overdue rows are clamped to 0, so
    /// they are always urgent.
    /// </summary>
    public const int UrgentMinutes = 10;
    public const int CommandWaitMs = 10_000;

    /// <summary>
    /// Caps the rows kept per list; extra array elements are skipped, not stored.
    /// </summary>
    private const int MaxItems = 60;
    private const int MaxText = 160;
    private const int MaxCode = 64;
    /// <summary>
    /// Bound on concurrent long polls; when a ninth arrives, the oldest is released with false.
    /// </summary>
    private const int MaxCommandWaiters = 8;
    /// <summary>
    /// A pending command older than this is no longer handed to a poll, only to TakeExpiredOpenUrl.
    /// </summary>
    private const int OpenShelfTtlMs = 2_000;
    // Окно, в котором недавний опрос команд ещё считается живой связью с расширением.
    private const int CommandLinkMs = 15_000;

    // Код для поиска: только видимые ASCII-символы, длина 4..64.
    private const int SearchCodeMinLength = 4;
    private const int SearchCodeMaxLength = 64;

    /// <summary>
    /// Kind of the single pending command; a new request overwrites the previous one.
    /// </summary>
    private const int PendingNone = 0;
    private const int PendingShelf = 1;
    private const int PendingSearch = 2;

    /// <summary>
    /// GetView reports the link as lost when the last frame, probe or full, is older than this.
    /// </summary>
    private static readonly TimeSpan LinkLostAfter = TimeSpan.FromSeconds(PollSeconds + 100);

    /// <summary>
    /// Pulls the first 1–4 digit number before "мин" from the due text, for example 12 from "через
    /// 12 мин".
    /// </summary>
    private static readonly Regex DueMinutesRegex = new(@"(\d{1,4})\s*мин", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Recognises the marketplace's shelf cell label and captures its number without leading zeros;
    /// used by ShortCell and by the log's shelf counter.
    /// </summary>
    private static readonly Regex ShelfCellRegex = new(
        @"^\s*Ozon\s*Полка\s*[-–— ]?\s*0*(\d+)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private const string OpenShelfCommand = """{"v":1,"op":"open-shelf"}""";
    private const string StopCommand = """{"v":1,"op":"stop"}""";

    /// <summary>
    /// Guards every mutable field below; the JSON parsing inside Apply also runs under it.
    /// </summary>
    private readonly object _lock = new();
    private readonly List<TaskCompletionSource<bool>> _commandWaiters = new();
    /// <summary>
    /// Picking rows of the last accepted list; replaced as a whole, never edited in place.
    /// </summary>
    private List<ShelfTaskItem> _items = new();
    /// <summary>
    /// Rows the extension counted but did not send.
    /// </summary>
    private int _more;
    /// <summary>
    /// Totals reported by the extension; a frame without the key keeps the previous value.
    /// </summary>
    private int? _select;
    private int? _transfer;
    private bool _listKnown;
    /// <summary>
    /// Tick at which the picking list was taken at the extension, already moved back by listAgeSec.
    /// </summary>
    private long _listTick;
    private List<ShelfMoveItem> _moves = new();
    private int _movesMore;
    private bool _movesKnown;
    /// <summary>
    /// Tick of the last accepted frame, probes included; GetView measures link loss from it.
    /// </summary>
    private long _snapshotTick;
    private bool _hasTab;
    /// <summary>
    /// True once any frame was accepted while some part was enabled; the panel stays hidden until
    /// then.
    /// </summary>
    private bool _everReceived;
    private string _extVersion = string.Empty;
    /// <summary>
    /// Enabled state seen by the previous frame, so that a switch on or off is reported as a
    /// change.
    /// </summary>
    private bool _lastEnabled;
    private int _pendingKind = PendingNone;
    private string _pendingCode = string.Empty;
    private long _pendingTick;
    /// <summary>
    /// Mark the most recent long poll; RequestCommand treats a poll within CommandLinkMs as a live
    /// link.
    /// </summary>
    private bool _commandPolled;
    private long _commandPollTick;
    /// <summary>
    /// Last log line written, compared so an unchanged snapshot is not logged again.
    /// </summary>
    private string _logSignature = string.Empty;

    public Func<bool>? IsActive { get; set; }
    public Func<ShelfReminderSettings?>? SettingsProvider { get; set; }
    public event EventHandler? Changed;

    /// <summary>
    /// Last non-empty version reported by the extension; ClearLocked leaves it in place.
    /// </summary>
    public string ExtensionVersion
    {
        get { lock (_lock) return _extVersion; }
    }

    // Какие части плашки сейчас включены: выборка и перенос.
    private readonly record struct ShelfParts(bool Dispatch, bool Moves)
    {
        public static readonly ShelfParts None = new(false, false);
        /// <summary>
        /// True when at least one part is on; an answer without it has no want list and cmd is
        /// false.
        /// </summary>
        public bool Any => Dispatch || Moves;
    }

    /// <summary>
    /// Reads the settings and activity callbacks on each call, so a changed setting takes effect
    /// with the next frame or view.
    /// </summary>
    private ShelfParts PartsNow()
    {
        try
        {
            var settings = SettingsProvider?.Invoke();
            // A missing provider, disabled settings, or an absent or false IsActive all give None.
            if (settings is not { Enabled: true } || !(IsActive?.Invoke() ?? false)) return ShelfParts.None;
            return new ShelfParts(settings.Dispatch, settings.BeforeShelf);
        }
        catch { return ShelfParts.None; }
    }

    // Неверный JSON или пустое тело не ломают ответ: снимок просто не применяется. cmd
    // выставляется, если плашке есть что показать.
    public string HandleRequest(string body)
    {
        // Parts are read once, so the snapshot and the answer built from it agree even if settings
        // change in between.
        var parts = PartsNow();
        var shownChanged = false;
        try
        {
            // An empty or whitespace body parses as an empty object, so Apply still runs and the
            // enabled state and probe flags are re-evaluated.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            // A JSON array or scalar root is ignored and the previous snapshot stays.
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
                shownChanged = Apply(doc.RootElement, parts);
        }
        catch (JsonException)
        {
            // Кадр не разобран: остаётся прошлый снимок.
        }
        catch (Exception ex)
        {
            DiagLog.Event("SHELF.TASKS", $"error={ex.GetType().Name}");
        }
        // Changed is raised outside the lock, so a subscriber can call GetView without
        // deadlocking.
        if (shownChanged) RaiseChanged();

        bool shown;
        lock (_lock)
        {
            // cmd is true only while the panel has something to show; with cmd false the extension
            // has no reason to poll for commands.
            shown = parts.Any && WindowShownLocked(parts);
        }
        return BuildAnswer(parts, shown);
    }

    // Ответ со схемой v:1; want — только если хоть одна часть включена.
    private static string BuildAnswer(ShelfParts parts, bool shown)
    {
        var sb = new StringBuilder(112);
        // With both parts on and rows present this gives
        // {"v":1,"enabled":true,"pollSec":300,"cmd":true,"want":["select","moves"]}.
        sb.Append(CultureInfo.InvariantCulture, $"{{\"v\":1,\"enabled\":{(parts.Any ? "true" : "false")},\"pollSec\":{PollSeconds},\"cmd\":{(shown ? "true" : "false")}");
        if (parts.Any)
        {
            sb.Append(",\"want\":[");
            if (parts.Dispatch) sb.Append('"').Append("select").Append('"');
            if (parts.Moves) sb.Append(parts.Dispatch ? "," : string.Empty).Append('"').Append("moves").Append('"');
            sb.Append(']');
        }
        sb.Append('}');
        return sb.ToString();
    }

    private bool Apply(JsonElement root, ShelfParts parts)
    {
        // Captured before the lock, so all ticks of one frame share one moment.
        var tick = Environment.TickCount64;
        string logLine;
        bool enabled, statusChanged;
        string version;
        bool stateChanged;
        lock (_lock)
        {
            enabled = parts.Any;
            // Enabled here means at least one part is on; the first frame after a switch reports a
            // change even if the data is the same.
            statusChanged = enabled != _lastEnabled;
            _lastEnabled = enabled;
            version = GetString(root, "version", 16);
            if (version.Length > 0) _extVersion = version;
            // With every part off, the stored data is dropped; a change is reported only on a
            // switch or if data was held before.
            if (!enabled)
            {
                stateChanged = _everReceived;
                ClearLocked();
                return statusChanged || stateChanged;
            }

            // A probe returns before logging and before any list fields are read.
            if (GetBool(root, "probe"))
            {
                // Проверка связи: обновляются момент прихода и признак вкладки, а данные заданий
                // остаются как есть.
                _snapshotTick = tick;
                _hasTab = GetBool(root, "hasTab");
                _everReceived = true;
                return true;
            }

            _snapshotTick = tick;
            _everReceived = true;
            _hasTab = GetBool(root, "hasTab");
            // Totals are absent-tolerant: a missing or negative select keeps the last known total.
            _select = GetInt(root, "select") ?? _select;
            _transfer = GetInt(root, "transfer") ?? _transfer;
            // With picking off, its rows are dropped but select stays, so logs still show the
            // reported total.
            if (!parts.Dispatch)
            {
                _items = new();
                _more = 0;
                _listKnown = false;
            }
            else if (GetBool(root, "listKnown") && root.TryGetProperty("items", out var itemsEl) && itemsEl.ValueKind == JsonValueKind.Array)
            {
                var items = new List<ShelfTaskItem>();
                foreach (var el in itemsEl.EnumerateArray())
                {
                    // Non-objects and elements past MaxItems are skipped; enumeration still runs
                    // to the end of the array.
                    if (el.ValueKind != JsonValueKind.Object || items.Count >= MaxItems) continue;
                    var due = GetString(el, "due", MaxItems);
                    var match = DueMinutesRegex.Match(due);
                    // NumberStyles.None accepts digits only; with no match, minutes stays null and
                    // the row is sorted after every dated row.
                    var minutes = match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var m)
                        ? (int?)m : null;
                    items.Add(new ShelfTaskItem(
                        GetString(el, "k", 16),
                        GetString(el, "title", MaxText),
                        GetString(el, "code", MaxCode),
                        JoinAttributes(GetString(el, "color", MaxItems), GetString(el, "size", MaxItems)),
                        GetString(el, "cell", MaxItems),
                        due,
                        minutes,
                        GetBool(el, "cis")));
                }
                _items = items;
                // A missing or negative more counts as zero.
                _more = Math.Max(0, GetInt(root, "more") ?? 0);
                _listKnown = true;
                // Ages are clamped to 0..86400 s; a list 120 s old arriving at tick T gets
                // _listTick = T − 120000, so its minutes already count 2 as elapsed.
                _listTick = tick - Math.Clamp(GetInt(root, "listAgeSec") ?? 0, 0, 86_400) * 1000L;
            }
            // Unlike picking, a frame without movesKnown clears the moves at once.
            if (!parts.Moves || !GetBool(root, "movesKnown"))
            {
                _moves = new();
                _movesMore = 0;
                _movesKnown = false;
            }
            else if (root.TryGetProperty("moves", out var movesEl) && movesEl.ValueKind == JsonValueKind.Array)
            {
                var moves = new List<ShelfMoveItem>();
                foreach (var el in movesEl.EnumerateArray())
                {
                    if (el.ValueKind != JsonValueKind.Object || moves.Count >= MaxItems) continue;
                    moves.Add(new ShelfMoveItem(
                        GetString(el, "k", 16),
                        GetString(el, "title", MaxText),
                        GetString(el, "code", MaxCode),
                        JoinAttributes(GetString(el, "color", MaxItems), GetString(el, "size", MaxItems)),
                        GetString(el, "cell", MaxItems),
                        GetBool(el, "cis"),
                        GetBool(el, "pack")));
                }
                _moves = moves;
                _movesMore = Math.Max(0, GetInt(root, "movesMore") ?? 0);
                _movesKnown = true;
            }
            // Built while still locked so the line matches the state just stored.
            logLine = BuildLogLocked(root, parts);
        }
        // Диагностика — только при включённом трассировании и только на изменении снимка:
        // сервис живёт постоянно, и строка в каждый экран выветрила бы лог.
        if (DiagLog.Enabled && !string.Equals(logLine, _logSignature, StringComparison.Ordinal))
        {
            // Read and written outside the lock; two frames in parallel may both write a line.
            _logSignature = logLine;
            DiagLog.Event("SHELF.TASKS", logLine);
        }
        // Every accepted enabled frame counts as changed, so Changed fires once per frame.
        return true;
    }

    /// <summary>
    /// Resets all task data and the pending command but leaves the version, the link marks and the
    /// waiting polls untouched.
    /// </summary>
    private void ClearLocked()
    {
        _items = new();
        _more = 0;
        _select = null;
        _transfer = null;
        _listKnown = false;
        _moves = new();
        _movesMore = 0;
        _movesKnown = false;
        _everReceived = false;
        _hasTab = false;
        ClearPendingLocked();
    }

    private void ClearPendingLocked()
    {
        _pendingKind = PendingNone;
        _pendingCode = string.Empty;
    }

    /// <summary>
    /// The larger of the reported total and the rows seen: select 5 with 3 rows and more 1 gives 5.
    /// </summary>
    private int DispatchCountLocked() => Math.Max(_select ?? 0, _items.Count + _more);
    /// <summary>
    /// The ?? binds looser than +, so transfer wins when present; without it, 4 rows and 2 more
    /// give 6.
    /// </summary>
    private int MovesCountLocked() => _transfer ?? _moves.Count + _movesMore;

    /// <summary>
    /// Used for both the cmd flag and the stop decision in WaitCommandAsync, so both follow the
    /// same rule.
    /// </summary>
    private bool WindowShownLocked(ShelfParts parts)
        => _everReceived && ((parts.Dispatch && DispatchCountLocked() > 0) || (parts.Moves && MovesCountLocked() > 0));

    // Строка журнала: только счётчики и обезличенные сроки, без названий и кодов товаров.
    private string BuildLogLocked(JsonElement root, ShelfParts parts)
    {
        // Built from stored fields after Apply, so the line shows what was kept, not only what
        // arrived.
        var sb = new StringBuilder(200);
        sb.Append(CultureInfo.InvariantCulture, $"select={_select?.ToString(CultureInfo.InvariantCulture) ?? "-"} transfer={_transfer?.ToString(CultureInfo.InvariantCulture) ?? "-"}");
        sb.Append(CultureInfo.InvariantCulture, $" rows={_items.Count} more={_more} code={_items.Count(i => i.Code.Length > 0)} cis={_items.Count(i => i.HasCis)} shelf={_items.Count(i => ShelfCellRegex.IsMatch(i.Cell))}");
        sb.Append(CultureInfo.InvariantCulture, $" list={(_listKnown ? "1" : "0")} tab={(_hasTab ? "1" : "0")} ext={LogToken(GetString(root, "version", 16))}");
        sb.Append(CultureInfo.InvariantCulture, $" parts={(parts.Dispatch ? "d" : string.Empty)}{(parts.Moves ? "m" : string.Empty)}");
        sb.Append(CultureInfo.InvariantCulture, $" moves={_moves.Count} moves_more={_movesMore} pack={_moves.Count(m => m.Pack)} mlist={(_movesKnown ? "1" : "0")}");
        // At most 8 distinct masked due texts, joined by '|', which LogDue strips from each text.
        sb.Append(" due=\"").Append(string.Join('|', _items.Select(i => LogDue(i.Due)).Distinct(StringComparer.Ordinal).Take(8))).Append('"');
        // Takes up to 16 numeric members from the optional diag object; non-numeric values are
        // skipped and names pass through LogToken.
        if (root.TryGetProperty("diag", out var diag) && diag.ValueKind == JsonValueKind.Object)
        {
            var counters = new List<string>();
            foreach (var p in diag.EnumerateObject())
            {
                if (counters.Count >= 16) continue;
                if (p.Value.ValueKind != JsonValueKind.Number) continue;
                counters.Add(LogToken(p.Name) + ":" + p.Value.GetRawText());
            }
            if (counters.Count > 0) sb.Append(" ext_counts=").Append(string.Join(',', counters));
        }
        return sb.ToString();
    }

    // "через 3 мин" → "через 9 мин": цифры не в журнал.
    private static string LogDue(string due)
    {
        // Digits become 9, and quotes, '|' and control characters become spaces, so the due field
        // cannot break the quoted, '|'-separated list.
        var sb = new StringBuilder(due.Length);
        foreach (var c in due)
            sb.Append(char.IsDigit(c) ? '9' : c is '"' or '|' || char.IsControl(c) ? ' ' : c);
        return sb.ToString();
    }

    // Название счётчика приходит от расширения: в строку — только латиница, цифры и «-._»,
    // прочее отбрасывается.
    private static string LogToken(string value)
    {
        var sb = new StringBuilder(value.Length);
        foreach (var c in value)
            if (char.IsAsciiLetterOrDigit(c) || c == '-' || c == '.' || c == '_') sb.Append(c);
        // A name with no allowed characters is logged as "-", not as an empty token.
        return sb.Length == 0 ? "-" : sb.ToString();
    }

    private void RaiseChanged()
    {
        try
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch
        {
            // Сбой подписчика не роняет сервис.
        }
    }

    // Связь считается потерянной, если последний кадр пришёл больше LinkLostAfter назад;
    // плашка при этом остаётся и уходит только с выключением настроек или опустевшим списком.
    public ShelfTasksView GetView()
    {
        // Ticks come from the same Environment.TickCount64 clock as Apply, so differences are in
        // milliseconds and unaffected by wall-clock changes.
        var parts = PartsNow();
        var now = Environment.TickCount64;
        lock (_lock)
        {
            if (!parts.Any || !_everReceived)
            {
                // Turning the parts off drops the stored data here too, even before the next
                // frame.
                if (!parts.Any && _everReceived) ClearLocked();
                return ShelfTasksView.Hidden;
            }
            var dispatch = parts.Dispatch ? BuildDispatchLocked(now) : ShelfSectionView.Hidden;
            var moves = parts.Moves ? BuildMovesLocked() : ShelfSectionView.Hidden;
            // Enabled parts that are all empty hide the whole panel.
            if (!dispatch.Visible && !moves.Visible) return ShelfTasksView.Hidden;
            var connectionLost = now - _snapshotTick > (long)LinkLostAfter.TotalMilliseconds;
            // The no-tab flag is only raised while the link is alive; once it is lost, the tab
            // state is stale.
            return new ShelfTasksView(true, dispatch, moves, connectionLost, !connectionLost && !_hasTab);
        }
    }

    private ShelfSectionView BuildDispatchLocked(long now)
    {
        // Whole elapsed minutes, rounded down: 119 s counts as 1.
        var minutesAgo = (int)Math.Max(0, (now - _listTick) / 60_000);
        var rows = new List<ShelfTaskRow>(_items.Count);
        foreach (var item in _items)
        {
            // With 12 minutes due and 3 elapsed, remaining is 9; below UrgentMinutes, so the row
            // is urgent. An overdue row shows 0.
            int? remaining = item.DueMinutes is { } m ? Math.Max(0, m - minutesAgo) : null;
            // Срок без цифр (например, отметка статуса) помечает строку.
            var marked = remaining is null && item.Due.Length > 0 && !item.Due.Any(char.IsDigit);
            rows.Add(new ShelfTaskRow(
                ShortCell(item.Cell), item.Title, item.Code, item.Attributes,
                remaining, item.Due, marked,
                marked || (remaining is { } rem && rem < UrgentMinutes), false));
        }
        // Порядок: сначала отмеченные, затем — ближайший срок, затем — порядок таблицы.
        var rows2 = rows
            .Select((row, index) => (row, index))
            .OrderBy(pair => pair.row.Marked ? 0 : 1)
            .ThenBy(pair => pair.row.RemainingMinutes ?? int.MaxValue)
            .ThenBy(pair => pair.index)
            .Select(pair => pair.row)
            .ToList();
        // The same rule as DispatchCountLocked, applied to the rows just built.
        var count = Math.Max(_select ?? 0, rows2.Count + _more);
        return count <= 0
            ? ShelfSectionView.Hidden
            : new ShelfSectionView(true, rows2, Math.Max(0, count - rows2.Count), count);
    }

    private ShelfSectionView BuildMovesLocked()
    {
        var rows = new List<ShelfTaskRow>(_moves.Count);
        foreach (var item in _moves)
            rows.Add(new ShelfTaskRow(
                ShortCell(item.Cell), item.Title, item.Code, item.Attributes,
                null, string.Empty, false, false, item.Pack));
        var count = MovesCountLocked();
        if (count <= 0) return ShelfSectionView.Hidden;
        // When transfer is smaller than the rows sent, surplus rows are cut so the list never
        // exceeds the total.
        if (rows.Count > count) rows.RemoveRange(count, rows.Count - count);
        return new ShelfSectionView(true, rows, Math.Max(0, count - rows.Count), count);
    }

    /// <summary>
    /// The tab text travels in the code slot; Delivered only recognises "moves", and any other
    /// value opens the default tab.
    /// </summary>
    public bool RequestOpenShelf(string tab = "")
        => RequestCommand(PendingShelf, tab ?? string.Empty);

    // Запрос открыть поиск по коду; код проверяется до передачи расширению.
    public bool RequestOpenSearch(string code)
    {
        if (!IsSearchCode(code)) return false;
        return RequestCommand(PendingSearch, code);
    }

    private static bool IsSearchCode(string? code)
    {
        // Length counts UTF-16 characters; null is rejected here, before RequestCommand can store
        // it.
        if (code is null || code.Length < SearchCodeMinLength || code.Length > SearchCodeMaxLength) return false;
        foreach (var c in code)
            if (c is < '!' or > '~') return false;
        return true;
    }

    private bool RequestCommand(int kind, string code)
    {
        // Запрос принимается, только если расширение на связи: есть ждущий опрос или опрос был
        // не позже CommandLinkMs назад. Иначе запрос никто бы не забрал.
        TaskCompletionSource<bool>[] waiters;
        lock (_lock)
        {
            var now = Environment.TickCount64;
            // Counts as linked with a poll waiting now, or one that ended within CommandLinkMs.
            var linked = _commandWaiters.Count > 0
                || _commandPolled && now - _commandPollTick <= CommandLinkMs;
            if (!linked) return false;
            _pendingKind = kind;
            _pendingCode = code;
            _pendingTick = now;
            // All waiters are woken; they then compete under the lock, and only the first to call
            // TakePendingLocked gets the command.
            waiters = _commandWaiters.ToArray();
            _commandWaiters.Clear();
        }
        // Completed outside the lock; with RunContinuationsAsynchronously the woken polls do not
        // run inside this call.
        foreach (var waiter in waiters) waiter.TrySetResult(true);
        return true;
    }

    // Запрос, который расширение не забрало за OpenShelfTtlMs: возвращается адрес страницы Озона,
    // а сам запрос снимается.
    public string? TakeExpiredOpenUrl()
    {
        lock (_lock)
        {
            // Only a request that no poll took within OpenShelfTtlMs yields an address; a fresh
            // one is still left for the extension.
            if (_pendingKind == PendingNone) return null;
            if (Environment.TickCount64 - _pendingTick <= OpenShelfTtlMs) return null;
            // A search gives the search page address without the code; a shelf request gives the
            // selection page address whatever tab was asked for.
            var url = _pendingKind == PendingSearch
                ? "https://turbo-pvz.ozon.ru/search"
                : "https://turbo-pvz.ozon.ru/outbound/selection";
            ClearPendingLocked();
            return url;
        }
    }

    private bool TakePendingLocked(long now, out int kind, out string code)
    {
        kind = _pendingKind;
        code = _pendingCode;
        // An expired command is not cleared here, so TakeExpiredOpenUrl can still turn it into a
        // page address.
        if (kind == PendingNone || now - _pendingTick > OpenShelfTtlMs) return false;
        ClearPendingLocked();
        return true;
    }

    // Долгий опрос команд расширением: stop, если плашке нечего показывать; иначе ждём запрос
    // не дольше timeoutMs и отдаём его, либо null.
    public async Task<string?> WaitCommandAsync(int timeoutMs, CancellationToken token)
    {
        var parts = PartsNow();
        TaskCompletionSource<bool>? waiter;
        lock (_lock)
        {
            var now = Environment.TickCount64;
            // Marked before the stop check, so even a poll answered with stop keeps the link alive
            // for RequestCommand.
            _commandPolled = true;
            _commandPollTick = now;
            // With nothing on the panel the extension is told to stop polling instead of waiting.
            if (!parts.Any || !WindowShownLocked(parts)) return StopCommand;
            // A command already waiting is returned at once without registering a waiter.
            if (TakePendingLocked(now, out var kind, out var code)) return Delivered(kind, code);
            if (_commandWaiters.Count >= MaxCommandWaiters)
            {
                // Самый старый ожидающий опрос вытесняется.
                _commandWaiters[0].TrySetResult(false);
                _commandWaiters.RemoveAt(0);
            }
            // Continuations run asynchronously, so waking this waiter never runs the rest of this
            // method on the caller of TrySetResult.
            waiter = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _commandWaiters.Add(waiter);
        }
        try
        {
            // A timeout falls through to the final check; cancellation throws out of the method
            // after the finally block.
            await waiter.Task.WaitAsync(TimeSpan.FromMilliseconds(timeoutMs), token).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
        }
        finally
        {
            lock (_lock)
            {
                // Removal is a no-op if RequestCommand or eviction already took the waiter out.
                _commandWaiters.Remove(waiter);
                // Refreshing the tick when the wait ends keeps the link alive for CommandLinkMs
                // after each poll.
                _commandPollTick = Environment.TickCount64;
            }
        }
        lock (_lock)
        {
            // Checked again after waking, since the command may have gone to another poll or
            // expired; a woken poll that finds nothing returns null.
            if (TakePendingLocked(Environment.TickCount64, out var kind, out var code))
                return Delivered(kind, code);
        }
        return null;
    }

    private static string Delivered(int kind, string code)
    {
        if (kind == PendingSearch)
        {
            DiagLog.Event("SHELF.OPEN", "via=ext op=search");
            using var ms = new MemoryStream(96);
            // Utf8JsonWriter escapes the code, so it can only ever be a string value inside the
            // command.
            using (var w = new Utf8JsonWriter(ms))
            {
                w.WriteStartObject();
                w.WriteNumber("v", 1);
                w.WriteString("op", "open-search");
                w.WriteString("code", code);
                w.WriteEndObject();
            }
            // GetBuffer may be longer than the data, so only the written length is decoded.
            return Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
        }
        if (string.Equals(code, "moves", StringComparison.Ordinal))
        {
            DiagLog.Event("SHELF.OPEN", "via=ext op=shelf tab=moves");
            return """{"v":1,"op":"open-shelf","tab":"moves"}""";
        }
        DiagLog.Event("SHELF.OPEN", "via=ext op=shelf");
        return OpenShelfCommand;
    }

    public static string ShortCell(string? cell)
    {
        // "Ozon Полка-007" gives "П-7"; any other text is trimmed and cut to its first 24
        // characters.
        var match = ShelfCellRegex.Match(cell ?? string.Empty);
        if (match.Success) return "П" + "-" + match.Groups[1].Value;
        var value = (cell ?? string.Empty).Trim();
        return value.Length <= 24 ? value : value[..24];
    }

    /// <summary>
    /// "red" and "M" give "red, M"; if either is empty, the other is returned alone.
    /// </summary>
    private static string JoinAttributes(string color, string size)
        => color.Length > 0 && size.Length > 0 ? $"{color}, {size}" : color + size;

    /// <summary>
    /// Only a JSON true counts; strings, numbers and a missing key give false.
    /// </summary>
    private static bool GetBool(JsonElement element, string name)
        => element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Negative numbers, fractions and values beyond int give null, which callers treat as absent.
    /// </summary>
    private static int? GetInt(JsonElement element, string name)
        => element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) && n >= 0 ? n : null;

    // Управляющие и переводы строк — пробелом: значения попадают в аргументы журнальных строк и
    // не должны порождать лишних строк в журнале.
    private static string GetString(JsonElement element, string name, int max)
    {
        // A missing key or a non-string value gives an empty string, never null.
        if (!element.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String) return string.Empty;
        var raw = v.GetString() ?? string.Empty;
        var sb = new System.Text.StringBuilder(Math.Min(raw.Length, max));
        foreach (var c in raw)
        {
            // Truncation happens before trimming, so the result can be shorter than max but never
            // longer.
            if (sb.Length >= max) break;
            sb.Append(char.IsControl(c) ? ' ' : c);
        }
        return sb.ToString().Trim();
    }
}
