/*
 * Walks the UI Automation tree of a given window breadth-first, reading only cached element names,
 * and turns the texts it sees into a page section (acceptance, returns, issue), a courier-task
 * hint and a screen view. RefreshAsync runs Refresh on a pool thread and allows at most one such
 * walk at a time. Refresh publishes its outcome through PublishSection into static fields guarded
 * by s_lock, and the Get* members read those fields back with their age in milliseconds. When
 * DiagLog is enabled, each walk also fills a ScreenCollector; its texts go to the shared
 * WbUiTracker, and its summary line is cached for GetScreenForLog. NoteScan records a scan so that
 * ShouldWalkAfterScan can request one extra walk a short while after it.
 */
using System.Diagnostics;
using System.Globalization;
using System.Windows.Automation;
using pridevio.Helpers;

namespace pridevio.Services;

/// <summary>
/// Лёгкий UIA-снифер страницы WB: пассивно обходит дерево окна в ширину
/// (не более MaxNodes узлов и BudgetMs мс), кэшируя только Name, и по маркерам
/// текста определяет раздел (приёмка, возвраты, выдача), подсказку курьерского
/// задания и визуал экрана. Страницу не трогает.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041.0")]
public static class WbSectionSniffer
{
    /// <summary>
    /// Checked first by ClassifyLabel, so a text holding both an acceptance marker and a marker of
    /// another group counts as acceptance. Both ё and е spellings are listed because lowercasing
    /// leaves ё as it is.
    /// </summary>
    private static readonly string[] AcceptanceMarkers =
        ["процесс приемки", "процесс приёмки", "принять товар без", "брака до приемки",
         "брака до приёмки", "время поставки", "отсканируйте стикер на бракованном"];
    /// <summary>
    /// Matched as lowercase substrings with ordinal comparison, after the acceptance markers and
    /// before the delivery markers.
    /// </summary>
    private static readonly string[] ReturnsMarkers =
        ["возврат от клиента", "возвратную коробку", "возвратной коробк", "вернуться к открытой коробке",
         "вкладку открытой коробки", "закрыть коробку", "подготовить к возврату", "сейф-пакет",
         "отклейте старый стикер", "наклейте новый стикер"];
    /// <summary>
    /// Last group tried by ClassifyLabel; a hit here yields WbSection.Issue.
    /// </summary>
    private static readonly string[] DeliveryMarkers =
        ["qr-код клиента или курьера", "выдача сертификата", "выдать из отмены", "дождитесь клиента",
         "ранее был выдан", "проверьте товар и оплатите"];
    /// <summary>
    /// Searched independently of the section groups, so one text can give both a section and a
    /// courier hint.
    /// </summary>
    private static readonly string[] CourierHintMarkers =
        ["сборка курьерского задания", "товар не относится к этому курьерскому заказу",
         "отменить сборку заказа", "завершите сборку заказа", "в задании появились новые товары",
         "курьерское задание неактуально"];
    /// <summary>
    /// Hard ceiling on elements dequeued per walk. It also limits how many children are queued, so
    /// walked plus queued nodes never exceed it.
    /// </summary>
    private const int MaxNodes = 400;
    /// <summary>
    /// Time budget for one walk in milliseconds. Refresh may lower its local copy after an early
    /// acceptance publish, but never raises it.
    /// </summary>
    private const int BudgetMs = 900;

    /// <summary>Первый найденный маркер курьерского задания или пустая строка.</summary>
    public static string FindCourierHint(string text)
    {
        // Null, empty or whitespace text yields an empty string rather than a marker.
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;
        // Markers are stored lowercase, so the input is lowercased once and compared ordinally.
        // The first marker in array order wins.
        var lower = text.ToLowerInvariant();
        foreach (var m in CourierHintMarkers)
            if (lower.Contains(m, StringComparison.Ordinal)) return m;
        return string.Empty;
    }

    /// <summary>Классификация фрагмента реального текста страницы (после нормализации).</summary>
    public static WbSection ClassifyLabel(string text, out string matched)
    {
        // matched is reset up front so every exit, including Unknown, leaves it non-null.
        matched = string.Empty;
        if (string.IsNullOrWhiteSpace(text))
            return WbSection.Unknown;
        var lower = text.ToLowerInvariant();
        foreach (var m in AcceptanceMarkers)
            if (lower.Contains(m, StringComparison.Ordinal)) { matched = m; return WbSection.Acceptance; }
        foreach (var m in ReturnsMarkers)
            if (lower.Contains(m, StringComparison.Ordinal)) { matched = m; return WbSection.Returns; }
        foreach (var m in DeliveryMarkers)
            if (lower.Contains(m, StringComparison.Ordinal)) { matched = m; return WbSection.Issue; }

        return WbSection.Unknown;
    }

    /// <summary>Сводка последнего прохода для лога; кэш, без своего прохода.</summary>
    private static string s_screen = string.Empty;
    /// <summary>Визуал экрана; кэш, обновляется после каждого прохода.</summary>
    private static WbScreenView s_view = WbScreenView.Unknown;
    /// <summary>
    /// Marker that produced s_view, stored together with it under s_lock.
    /// </summary>
    private static string s_viewMarker = string.Empty;
    private static readonly WbUiTracker s_uiTracker = new();
    /// <summary>
    /// Zero means no screen summary has been cached yet; GetScreenForLog then prints placeholders.
    /// </summary>
    private static long s_screenTicks;
    /// <summary>
    /// Zero means no walk has stored a view yet; GetView then reports age long.MaxValue.
    /// </summary>
    private static long s_viewTicks;

    /// <summary>Кэшированный визуал экрана с возрастом и маркером.</summary>
    public static WbScreenView GetView(out long ageMs, out string marker)
    {
        lock (s_lock)
        {
            // Age is measured on the monotonic TickCount64 clock. An unset stamp maps to
            // long.MaxValue, so it compares as older than any real age.
            ageMs = s_viewTicks == 0 ? long.MaxValue : Environment.TickCount64 - s_viewTicks;
            marker = s_viewMarker;
            return s_view;
        }
    }

    /// <summary>Номер и время последнего скана.</summary>
    private static long s_uiScanNo;
    /// <summary>
    /// Tick of the last noted scan; zero while no scan has been noted.
    /// </summary>
    private static long s_uiScanTicks;
    /// <summary>
    /// Set at the start of every Refresh, before the walk itself; ShouldWalkAfterScan compares it
    /// to the scan tick.
    /// </summary>
    private static long s_walkStartTicks;
    /// <summary>Время последней публикации секции.</summary>
    private static long s_sectionTicks;
    /// <summary>Запоминает номер и время скана (только при включённой диагностике).</summary>
    public static void NoteScan(long scanNo)
    {
        // Scans are recorded only with diagnostics on, so with diagnostics off ShouldWalkAfterScan
        // stays false.
        if (!DiagLog.Enabled) return;
        lock (s_lock) { s_uiScanNo = scanNo; s_uiScanTicks = Environment.TickCount64; }
    }

    /// <summary>Нужен ли проход после скана: окно 1–3 с, один проход на скан.</summary>
    public static bool ShouldWalkAfterScan()
    {
        if (!DiagLog.Enabled) return false;
        lock (s_lock)
        {
            // No scan noted yet.
            if (s_uiScanTicks == 0) return false;
            var age = Environment.TickCount64 - s_uiScanTicks;
            // A walk is wanted once the scan is 1 to 3 s old and no walk has started since 1 s
            // after it. Example: with a scan at tick T and the last walk started at T-200, a check
            // at T+1500 returns true. Once Refresh stamps s_walkStartTicks at T+1500, later checks
            // return false.
            return age >= 1000 && age <= 3000 && s_walkStartTicks < s_uiScanTicks + 1000;
        }
    }

    /// <summary>Сводка прохода UIA для attempt-лога: контентные маркеры + экранный узел.</summary>
    public static string GetScreenForLog()
    {
        string nodeLine; long ticks;
        // Both values are copied under the lock so the line and its timestamp belong to the same
        // walk; the age is computed outside the lock.
        lock (s_lock) { nodeLine = s_screen; ticks = s_screenTicks; }
        // The placeholder lists the same keys as ScreenCollector.Format plus scr_age_ms, so log
        // lines keep one shape whether or not a diagnostic walk has run.
        if (ticks == 0 || nodeLine.Length == 0)
            return "scr_acc=- scr_ret=- scr_dlv=- scr_cour=- scr_tabs=- scr_view=- scr_view_marker=- scr_fp=- scr_other=- scr_nodes=- scr_walk_ms=- scr_age_ms=-";
        return nodeLine + " scr_age_ms=" + (Environment.TickCount64 - ticks)
            .ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Кэш последнего УИА-результата (строки никогда не null).</summary>
    private static readonly object s_lock = new();
    /// <summary>
    /// Semantic section, the value GetSection reports; PublishSection keeps Acceptance here when a
    /// later walk finds nothing.
    /// </summary>
    private static WbSection s_section = WbSection.Unknown;
    private static string s_matched = string.Empty;
    /// <summary>
    /// Raw section: exactly what the last published walk found, Unknown included.
    /// </summary>
    private static WbSection s_rawSection = WbSection.Unknown;
    private static string s_rawMatched = string.Empty;
    /// <summary>
    /// Courier hint from the same walk as s_rawSection.
    /// </summary>
    private static string s_hint = string.Empty;
    /// <summary>
    /// Raw result of the last walk that was not marked truncated, returned by GetLastFullWalk.
    /// </summary>
    private static WbSection s_fullSection = WbSection.Unknown;

    /// <summary>Семантическое состояние с возрастом и маркером.</summary>
    public static WbSection GetSection(out long ageMs, out string matched)
    {
        lock (s_lock)
        {
            // PublishSection refreshes s_sectionTicks even when it keeps a sticky Acceptance, so
            // this age reflects the last publish rather than the last change of section.
            ageMs = s_sectionTicks == 0 ? long.MaxValue : Environment.TickCount64 - s_sectionTicks;
            matched = s_matched;
            return s_section;
        }
    }

    /// <summary>Семантическое состояние + фактический raw-результат + курьерская подсказка.</summary>
    public static WbSection GetSection(out long ageMs, out string matched,
        out WbSection raw, out string rawMatched, out string hint)
    {
        lock (s_lock)
        {
            ageMs = s_sectionTicks == 0 ? long.MaxValue : Environment.TickCount64 - s_sectionTicks;
            matched = s_matched;
            // All five values are read under one lock, so they come from the same publish.
            raw = s_rawSection; rawMatched = s_rawMatched; hint = s_hint;
            return s_section;
        }
    }

    /// <summary>
    /// Returns the raw section with the estimated start tick of its walk, and whether that result
    /// was marked truncated.
    /// </summary>
    public static WbSection GetRawSection(out long walkStartTicks, out bool truncated)
    {
        lock (s_lock) { walkStartTicks = s_rawWalkStartTicks; truncated = s_rawTruncated; return s_rawSection; }
    }

    /// <summary>Raw-результат вместе с телеметрией обхода.</summary>
    public static WbSection GetRawSection(out long walkStartTicks, out bool truncated,
        out long walkMs, out int nodes, out long truncatedWalks)
    {
        lock (s_lock)
        {
            // truncatedWalks is a running count across all walks, not a per-walk flag.
            walkStartTicks = s_rawWalkStartTicks; truncated = s_rawTruncated;
            walkMs = s_rawWalkMs; nodes = s_rawNodes; truncatedWalks = s_truncatedWalks;
            return s_rawSection;
        }
    }

    /// <summary>Полный обход raw: для COMPLETE-границы (включая неизменный unknown).</summary>
    public static WbSection GetLastFullWalk(out long walkStartTicks)
    {
        lock (s_lock) { walkStartTicks = s_fullWalkStartTicks; return s_fullSection; }
    }

    /// <summary>Тик начала последнего UIA-прохода.</summary>
    public static long LastWalkStartTicks { get { lock (s_lock) return s_walkStartTicks; } }

    /// <summary>
    /// Estimated start of the walk behind the raw result, computed as the publish tick minus
    /// stopwatch time.
    /// </summary>
    private static long s_rawWalkStartTicks;
    private static bool s_rawTruncated;
    /// <summary>
    /// Set only for walks not marked truncated, together with s_fullSection.
    /// </summary>
    private static long s_fullWalkStartTicks;

    // Телеметрия последнего обхода.
    private static long s_rawWalkMs;
    private static int s_rawNodes;
    /// <summary>
    /// Incremented under s_lock each time a publish is marked truncated; this class never resets
    /// it.
    /// </summary>
    private static long s_truncatedWalks;

    /// <summary>
    /// 0 when idle, 1 while a background refresh runs; changed only through Interlocked.
    /// </summary>
    private static int s_refreshing;

    /// <summary>Ярлыки вкладок навигации WB (точное совпадение текста узла).</summary>
    private static readonly string[] NavigationLabels =
        ["приемка", "приёмка", "выдача", "возвраты", "возврат", "инвентаризация", "излишки",
         "заказы", "сборка", "сборка заданий", "курьерские доставки", "курьерская доставка",
         "курьерское задание", "хранение", "настройки", "смена ячейки"];

    public static void RefreshAsync(IntPtr hwnd)
    {
        // CompareExchange claims the flag atomically, so a call made while a walk is running
        // returns at once instead of queuing another walk.
        if (hwnd == IntPtr.Zero || Interlocked.CompareExchange(ref s_refreshing, 1, 0) != 0) return;
        // The flag is released in finally, so a failing walk still allows the next call; any
        // exception is only logged as refresh-failed.
        _ = Task.Run(() => { try { Refresh(hwnd); }
            catch (Exception ex) { LogProbe("refresh-failed", ex.GetType().Name, ex.Message); }
            finally { Interlocked.Exchange(ref s_refreshing, 0); } });
    }

    /// <summary>
    /// Synchronous walk; calling it directly bypasses the single-walk guard of RefreshAsync.
    /// </summary>
    public static void Refresh(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero) return;
        var sw = Stopwatch.StartNew();
        var result = WbSection.Unknown;
        var matched = string.Empty;
        var hint = string.Empty;
        // Визуал экрана — первый найденный маркер.
        var screenView = WbScreenView.Unknown;
        var screenMarker = string.Empty;
        var nodesWalked = 0;
        var complete = false;
        // The start tick is stamped before any UIA call, so ShouldWalkAfterScan sees the walk as
        // started even if it later fails.
        lock (s_lock) s_walkStartTicks = Environment.TickCount64;
        // The collector exists only with diagnostics on. Its presence also decides whether the
        // walk stops at the first acceptance marker.
        var screenCollector = DiagLog.Enabled ? new ScreenCollector() : null;
        // Set once Acceptance has been published mid-walk. After that, classification stops and
        // the final publish below is skipped.
        var published = false; // UIA может публиковать ранний маркер
        var budget = (long)BudgetMs;
        try
        {
            // Only the Name property is cached, and only for each element itself. Children are
            // fetched one by one through the walker with this request, so each returned element
            // carries its cached Name.
            var cr = new CacheRequest();
            cr.Add(AutomationElement.NameProperty);
            cr.TreeScope = TreeScope.Element;
            // Activating the request lets FromHandle return an element with its cache filled;
            // disposal at the end of the try block deactivates it.
            using var act = cr.Activate();
            var root = AutomationElement.FromHandle(hwnd);
            // Without a root element the walk ends here, with nothing published and the view cache
            // left as it was.
            if (root == null) return;
            var queue = new Queue<AutomationElement>();
            queue.Enqueue(root);
            var capped = false;
            // Breadth-first order: the loop stops on an empty queue, the node cap or the time
            // budget, whichever comes first.
            while (queue.Count > 0 && nodesWalked < MaxNodes && sw.ElapsedMilliseconds < budget)
            {
                var el = queue.Dequeue();
                nodesWalked++;
                string name;
                // An element whose name cannot be read still counts as walked, but its children
                // are never queued.
                try { name = el.Cached.Name ?? string.Empty; } catch { continue; }

                screenCollector?.Add(name);
                // The first view found in the walk is kept; names shorter than 4 characters are
                // not checked.
                if (screenView == WbScreenView.Unknown && name.Length >= 4)
                    screenView = WbUiText.FindView(name, out screenMarker);
                if (!published && name.Length >= 4)
                {
                    // The hint keeps the first courier marker seen in the walk.
                    if (hint.Length == 0) hint = FindCourierHint(name);
                    var cls = ClassifyLabel(name, out var m);
                    // Acceptance overrides a Returns or Issue result found earlier in the same
                    // walk; those two only fill an empty slot.
                    if (cls == WbSection.Acceptance)
                    {
                        // Acceptance публикуется сразу; Unknown его затем не сбрасывает.
                        result = WbSection.Acceptance; matched = m;
                        // Without diagnostics nothing else is collected, so the loop stops and the
                        // final publish below reports Acceptance.
                        if (screenCollector == null) break; // без диагностики дообход не нужен
                        PublishSection(result, matched, hint, nodesWalked, sw, capped);
                        // After the early publish the walk continues only to collect diagnostic
                        // texts, for at most about 200 more ms and never beyond BudgetMs. For
                        // example, a hit at 150 ms sets the budget to 350 ms.
                        published = true; budget = Math.Min(BudgetMs, sw.ElapsedMilliseconds + 200);
                    }
                    else if (cls != WbSection.Unknown && result == WbSection.Unknown)
                    { result = cls; matched = m; } // самый ранний маркер прохода
                }

                try
                {
                    var child = TreeWalker.ControlViewWalker.GetFirstChild(el, cr);
                    // A child is queued only while walked plus queued nodes stay below MaxNodes.
                    // For example, with 390 walked and 9 queued, only one more child fits.
                    while (child != null && nodesWalked + queue.Count < MaxNodes)
                    {
                        queue.Enqueue(child);
                        child = TreeWalker.ControlViewWalker.GetNextSibling(child, cr);
                    }
                    // A leftover sibling means children were dropped, so the walk is marked capped
                    // and cannot count as complete.
                    if (child != null) capped = true;
                }
                catch { capped = true; }
            }
            // A walk is complete only when no children were dropped and the queue emptied, not
            // when the loop stopped on the node cap or the time budget.
            complete = !capped && queue.Count == 0;
        }
        catch (Exception ex)
        {
            // A failure before any publish is logged and ends Refresh without touching any cache.
            // After an early Acceptance publish the failure is dropped, and the view and
            // diagnostic caches are still updated.
            if (!published) { LogProbe("failed", ex.GetType().Name, ex.Message); return; }
        }

        // The flag passed here is !complete, so a walk stopped by the cap, by time or by a failed
        // child enumeration counts as truncated if it found nothing.
        if (!published) PublishSection(result, matched, hint, nodesWalked, sw, !complete);

        // The view is stored after every walk that gets this far, even Unknown, so an earlier view
        // is overwritten.
        lock (s_lock) { s_view = screenView; s_viewMarker = screenMarker; s_viewTicks = Environment.TickCount64; }

        if (screenCollector != null)
        {
            var walkMs = sw.ElapsedMilliseconds;
            // Failures in the tracker or in text handling are logged as WB.UI errors and do not
            // stop the summary line from being cached.
            try { LogUiTexts(screenCollector.Ui, complete, result, screenView, screenMarker);
                if (screenCollector.UiFailures > 0)
                    DiagLog.Event("WB.UI", new DiagFields().Add("event", "error").Add("failures", screenCollector.UiFailures).Add("type", screenCollector.UiLastError)); }
            catch (Exception ex) { DiagLog.Event("WB.UI", new DiagFields().Add("event", "error").Add("type", ex.GetType().Name)); }
            // The fingerprint is read after LogUiTexts has handed the tracker this walk's texts.
            var nodeLine = screenCollector.Format(nodesWalked, walkMs, screenView, screenMarker, s_uiTracker.LastScreenFp);
            lock (s_lock) { s_screen = nodeLine; s_screenTicks = Environment.TickCount64; }
        }
    }

    /// <summary>Передаёт тексты прохода трекеру и пишет найденные изменения в лог.</summary>
    private static void LogUiTexts(WbUiWalkTexts texts, bool complete,
        WbSection section, WbScreenView view, string viewMarker)
    {
        long scanNo, scanTicks;
        // Scan number and tick are snapshotted under s_lock, while the tracker call locks the
        // tracker object itself; the two locks are not held together here.
        lock (s_lock) { scanNo = s_uiScanNo; scanTicks = s_uiScanTicks; }
        List<string> changes;
        lock (s_uiTracker) changes = s_uiTracker.Process(texts, complete, scanNo, scanTicks,
            Environment.TickCount64, section.ToString(), view, viewMarker);
        // Each change string returned by the tracker becomes one WB.UI event.
        foreach (var change in changes) DiagLog.Event("WB.UI", change);
    }

    /// <summary>Публикует результат прохода; Unknown не сбрасывает Acceptance.</summary>
    private static void PublishSection(WbSection result, string matched, string hint,
        int nodesWalked, Stopwatch sw, bool capped)
    {
        WbSection prevSem;
        lock (s_lock)
        {
            // prevSem is captured before any field changes, so the comparison below sees the
            // section as it was.
            prevSem = s_section;
            s_rawSection = result; s_rawMatched = matched; s_hint = hint;
            // Start tick is derived from now minus stopwatch time. For example, publishing at tick
            // 50000 after 320 ms gives 49680.
            s_rawWalkStartTicks = Environment.TickCount64 - sw.ElapsedMilliseconds;
            // усечение — это не только предел УЗЛОВ
            s_rawTruncated = result == WbSection.Unknown &&
                (capped || sw.ElapsedMilliseconds >= BudgetMs || nodesWalked >= MaxNodes);
            s_rawWalkMs = sw.ElapsedMilliseconds; s_rawNodes = nodesWalked;
            // A result other than Unknown is never marked truncated. Only unmarked walks update
            // the full-walk result, so GetLastFullWalk can return an Unknown that came from a walk
            // over the whole tree.
            if (s_rawTruncated) s_truncatedWalks++;
            else { s_fullSection = result; s_fullWalkStartTicks = s_rawWalkStartTicks; }
            // Sticky acceptance: an Unknown walk after Acceptance only refreshes the timestamp and
            // leaves section and marker as they were. The early return also skips the change
            // event.
            if (result == WbSection.Unknown && prevSem == WbSection.Acceptance)
            { s_sectionTicks = Environment.TickCount64; return; }
            // Any other result replaces the semantic section, so Returns or Issue does clear
            // Acceptance.
            s_section = result; s_sectionTicks = Environment.TickCount64; s_matched = matched;
        }
        // Событие пишется только при смене секции.
        if (result != prevSem && DiagLog.Enabled)
            DiagLog.Event("WB.SECTION", new DiagFields().Add("section", result.ToString())
                .Add("was", prevSem.ToString()).Add("marker", matched)
                .Add("nodes", nodesWalked).Add("ms", (long)sw.Elapsed.TotalMilliseconds));
    }

    /// <summary>
    /// Logs a failed probe with its exception type and a message cut to 300 characters, and only
    /// when diagnostics are on.
    /// </summary>
    private static void LogProbe(string result, string type, string message)
    {
        if (DiagLog.Enabled)
            DiagLog.Event("WB.SECTION", new DiagFields().Add("probe", result)
                .Add("type", type).Add("msg", DiagLog.Truncate(message, 300)));
    }

    /// <summary>Скрининг-отчёт прохода: текстовые узлы экрана раскладываются
    /// по группам маркеров для диагностического лога.</summary>
    private sealed class ScreenCollector
    {
        /// <summary>Тексты проходят гигиену уже во время обхода.</summary>
        public WbUiWalkTexts Ui { get; } = new();
        /// <summary>
        /// Count of names whose text handling threw; UiLastError keeps the type of the latest such
        /// exception.
        /// </summary>
        public int UiFailures { get; private set; }
        public string UiLastError { get; private set; } = string.Empty;
        private readonly List<string> _acceptance = [];
        private readonly List<string> _returns = [];
        private readonly List<string> _delivery = [];
        private readonly List<string> _courier = [];
        private readonly List<string> _tabs = [];
        /// <summary>
        /// Names that matched no marker group and no navigation label.
        /// </summary>
        private int _other;

        public void Add(string name)
        {
            // Whitespace-only names are neither collected nor counted as other.
            if (string.IsNullOrWhiteSpace(name)) return;
            // A failure while adding to Ui is counted and does not stop marker collection for the
            // same name.
            try { Ui.Add(name); }
            catch (Exception ex) { UiFailures++; UiLastError = ex.GetType().Name; }
            var n = name.ToLowerInvariant();
            var matched = false;
            // Unlike ClassifyLabel, a name is checked against every group, so one text can land in
            // several lists.
            matched |= Collect(n, AcceptanceMarkers, _acceptance);
            matched |= Collect(n, ReturnsMarkers, _returns);
            matched |= Collect(n, DeliveryMarkers, _delivery);
            matched |= Collect(n, CourierHintMarkers, _courier);
            var trimmed = n.Trim();
            // Navigation labels need an exact match of the trimmed lowercase text, so "приёмка"
            // matches but "приёмка товара" does not.
            foreach (var tab in NavigationLabels)
            {
                if (!string.Equals(trimmed, tab, StringComparison.Ordinal)) continue;
                if (!_tabs.Contains(tab)) _tabs.Add(tab);
                matched = true;
                break;
            }
            if (!matched) _other++;
        }

        /// <summary>
        /// Adds each marker found in the text to the list once, in first-seen order, and reports
        /// whether any matched.
        /// </summary>
        private static bool Collect(string lower, string[] markers, List<string> found)
        {
            var any = false;
            foreach (var m in markers)
                if (lower.Contains(m, StringComparison.Ordinal))
                {
                    if (!found.Contains(m)) found.Add(m);
                    any = true;
                }
            return any;
        }

        /// <summary>
        /// Keys and their order match the placeholder in GetScreenForLog, minus scr_age_ms, which
        /// the reader appends.
        /// </summary>
        public string Format(int nodes, long walkMs, WbScreenView view, string viewMarker, string screenFp)
        {
            // screen_fp — отпечаток экранного состояния из трекера.
            return new DiagFields()
                .Add("scr_acc", string.Join(",", _acceptance))
                .Add("scr_ret", string.Join(",", _returns))
                .Add("scr_dlv", string.Join(",", _delivery))
                .Add("scr_cour", string.Join(",", _courier))
                .Add("scr_tabs", string.Join(",", _tabs))
                .Add("scr_view", view.ToString())
                .Add("scr_view_marker", viewMarker)
                .Add("scr_fp", screenFp)
                .Add("scr_other", _other)
                .Add("scr_nodes", nodes)
                .Add("scr_walk_ms", walkMs)
                .ToString();
        }
    }
}
