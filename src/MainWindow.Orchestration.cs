/*
 * Keeps the optional extra order sources for the selected profile in step across settings, the
 * browser bridge and the window. A toggle or the hint button goes through SetExtraSource, which
 * saves settings, syncs the bridge marketplace, then runs ApplyExtraSourceEffects and
 * UpdateExtraSourcesUI. Under a Wildberries profile, the effects step starts or stops the bridge
 * together with the Wildberries monitor. UpdateExtraStatus builds the status line from each
 * enabled source's bridge state and keeps a two-second timer running while any source is enabled
 * and the app is licensed. A hint bar opens when the bridge reports orders from a marketplace that
 * is not enabled, at most once per marketplace per run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using pridevio.Helpers;
using pridevio.Models;
using pridevio.Services;
using pridevio.Services.Usage;
using Visibility = Microsoft.UI.Xaml.Visibility;

namespace pridevio
{
    /// <summary>
    /// Дополнительные источники рядом с выбранным профилем: переключатели, строка состояния,
    /// подсказка о заказах с другого маркетплейса и браузерный мост, который поднимается вместе с Wildberries.
    /// </summary>
    public sealed partial class MainWindow
    {
        // ==================== SECOND SOURCE ====================

        /// <summary>
        /// Убирает из настроек дополнительные источники, которые больше не предлагаются,
        /// пишет об этом в диагностику и сохраняет настройки.
        /// </summary>
        private void DropNotOfferedExtraSources()
        {
            // Without a settings service there is nothing to clean up, so it returns silently.
            if (_settingsService == null) return;
            try
            {
                var settings = _settingsService.Settings;
                // Settings that lack the section get an empty one, so ExtraSourceRules always
                // receives a non-null object.
                settings.ExtraSources ??= new ExtraSourcesSettings();
                var dropped = ExtraSourceRules.DropNotOffered(settings.ExtraSources);
                // The returned pairs are only logged below; when none came back, it returns before
                // Save so the settings file is not rewritten on every call.
                if (dropped.Count == 0) return;

                foreach (var (profile, marketplace) in dropped)
                {
                    // One event per dropped (profile, marketplace) pair; "now" records the usage
                    // code that remains for that profile afterwards.
                    DiagLog.Event("UI.EXTRA", new DiagFields().Add("action", "dropped")
                        .Add(ErrorSourceProfile, DiagProfileCode(profile)).Add("mp", marketplace)
                        .Add("reason", "second-is-avito-only").Add("now", ExtraSourceRules.UsageCode(settings.ExtraSources, profile)));
                }
                // Saved once after all pairs are logged; the empty catch means a failing log or
                // save never stops the caller.
                _settingsService.Save();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Gives an empty list when there is no settings service, so callers can test Count without
        /// a null check; otherwise only the sources enabled for the currently selected profile
        /// count.
        /// </summary>
        private IReadOnlyList<string> EnabledExtraSources() =>
            _settingsService == null
                ? Array.Empty<string>()
                : ExtraSourceRules.Enabled(_settingsService.Settings.ExtraSources, _settingsService.Settings.SelectedProfile);

        /// <summary>
        /// Есть ли включённые дополнительные источники.
        /// </summary>
        private bool HasBrowserExtras() => EnabledExtraSources().Count > 0;

        /// <summary>
        /// Печатаются ли заказы Озон: профиль Озон либо включённый дополнительный Озон при другом профиле.
        /// </summary>
        private bool IsOzonPrinted() =>
            IsOzonProfile()
            || _settingsService != null
               && ExtraSourceRules.IsEnabled(_settingsService.Settings.ExtraSources, _settingsService.Settings.SelectedProfile, "ozon");

        /// <summary>
        /// Профиль, по которому применяется правило дефисов: профили Wildberries при печати Озон
        /// следуют правилу Озон, остальные — своему.
        /// </summary>
        private ProfileType HyphenRuleProfile()
        {
            // With no settings service it falls back to Manual, which the Wildberries test below
            // passes through unchanged.
            var profile = _settingsService is null ? ProfileType.Manual : _settingsService.Settings.SelectedProfile;
            // Example: Wildberries with extra Ozon enabled gives Ozon; the same profile
            // without Ozon gives Wildberries; an Avito profile always gives Avito.
            return (profile is ProfileType.Wildberries)
                   && IsOzonPrinted()
                ? ProfileType.Ozon
                : profile;
        }

        /// <summary>Подпись строки правила дефисов: отдельная формулировка, когда правило Озон
        /// действует не в профиле Озон.</summary>
        private string IgnoreHyphenLabelText() =>
            GetString(_settingsService is { Settings.SelectedProfile: not ProfileType.Ozon }
                      && HyphenRuleProfile() == ProfileType.Ozon
                          ? "MainWindow_IgnoreHyphenLabelOzon"
                          : "MainWindow_IgnoreHyphenLabel");

        /// <summary>Видимость, подпись и состояние строки правила дефисов.</summary>
        private void UpdateIgnoreHyphenRow()
        {
            // Returns while either control or the settings service is null, so calls made before
            // these exist do nothing.
            if (IgnoreHyphenRow == null || IgnoreHyphenText == null || _settingsService == null)
            {
                return;
            }

            var profile = _settingsService.Settings.SelectedProfile;
            // У профилей Wildberries строка видна только тогда, когда действует правило Озон.
            var isWildberries = profile is ProfileType.Wildberries;
            // Example: Ozon, Avito or Manual profiles always show the row; a Wildberries profile
            // shows it only when HyphenRuleProfile returns Ozon, that is, when extra Ozon is
            // enabled.
            IgnoreHyphenRow.Visibility = !isWildberries || HyphenRuleProfile() == ProfileType.Ozon
                ? Visibility.Visible : Visibility.Collapsed;
            IgnoreHyphenText.Text = IgnoreHyphenLabelText();
            // The screen-reader name is copied from the visible label, so both change together
            // when the wording switches.
            AutomationProperties.SetName(IgnoreHyphenToggle, IgnoreHyphenText.Text);
            // The toggle is synced with the rule profile, not the selected one, so a Wildberries
            // profile that prints Ozon shows Ozon's hyphen setting.
            SyncIgnoreHyphenToggle(HyphenRuleProfile());
            // The acceptance-time hint still uses the selected profile.
            UpdateAcceptanceTimeHint(profile);
        }

        /// <summary>Название дополнительного источника для подписей.</summary>
        private static string ExtraSourceName(string marketplace) =>
            GetString(marketplace switch
            {
                "ozon" => "MainWindow_ExtraSource_Ozon",
                "yandex" => "MainWindow_ExtraSource_Yandex",
                _ => "MainWindow_ExtraSource_Avito",
            });

        /// <summary>
        /// Название источника в родительном падеже ("с Ozon") — для текста подсказки.
        /// </summary>
        private static string ExtraSourceNameOf(string marketplace) =>
            GetString(marketplace switch
            {
                "ozon" => "MainWindow_ExtraSourceOf_Ozon",
                "yandex" => "MainWindow_ExtraSourceOf_Yandex",
                _ => "MainWindow_ExtraSourceOf_Avito",
            });

        /// <summary>Строки дополнительных источников: Avito, Ozon, Яндекс.</summary>
        private IEnumerable<(Grid row, TextBlock text, TextBlock state, ToggleSwitch toggle, string marketplace)> ExtraSourceRows()
        {
            // Rows are always yielded in this order: Avito, Ozon, Yandex. UpdateExtraSourcesUI
            // relies on it as the default order, while the toggle handler takes its marketplace
            // from the toggle's Tag instead.
            yield return (ExtraSourceAvitoRow, ExtraSourceAvitoText, ExtraSourceAvitoState, ExtraSourceAvitoToggle, "avito");
            yield return (ExtraSourceOzonRow, ExtraSourceOzonText, ExtraSourceOzonState, ExtraSourceOzonToggle, "ozon");
            yield return (ExtraSourceYandexRow, ExtraSourceYandexText, ExtraSourceYandexState, ExtraSourceYandexToggle, "yandex");
        }

        /// <summary>
        /// Строка "Дополнительные источники" и её список: подписи, состояние переключателей
        /// и порядок строк в панели.
        /// </summary>
        private void UpdateExtraSourcesUI()
        {
            // Nothing is updated until the row, the panel and the settings service all exist.
            if (ExtraSourcesRow == null || ExtraSourcesPanel == null || _settingsService == null)
            {
                return;
            }

            var profile = _settingsService.Settings.SelectedProfile;
            // Visible(profile) decides which source rows appear; when it is empty, the whole
            // "extra sources" row collapses.
            var offered = ExtraSourceRules.Visible(profile);
            ExtraSourcesRow.Visibility = offered.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            var enabled = EnabledExtraSources();
            // Example: with ozon and yandex enabled, the summary is the label followed by both
            // names joined by ", "; with none enabled, it is the label plus the "none" string.
            var enabledNames = enabled.Count == 0
                ? GetString("MainWindow_ExtraSourcesNone")
                : string.Join(", ", enabled.Select(ExtraSourceName));
            ExtraSourcesSummary.Text = $"{GetString("MainWindow_ExtraSourcesLabel")} {enabledNames}";
            ExtraSourcesButtonText.Text = GetString("MainWindow_ExtraSourcesButton");
            AutomationProperties.SetName(ExtraSourcesButton, GetString("MainWindow_ExtraSourcesButtonA11yName"));
            // The help text repeats the summary, so assistive technology reads the current
            // selection along with the button name.
            AutomationProperties.SetHelpText(ExtraSourcesButton, ExtraSourcesSummary.Text);
            ExtraSourcesTitle.Text = GetString("MainWindow_ExtraSourcesTitle");
            ExtraSourcesHint.Text = GetString("MainWindow_ExtraSourcesHint");
            // The note lists each offered source with its mark; a marketplace without a mark gets
            // an empty string rather than null.
            ExtraSourcesNote.Text = FormatString(
                "MainWindow_ExtraSourcesNote",
                string.Join(", ", offered.Select(mp =>
                    ExtraSourceRules.WithMark(ExtraSourceRules.MarkOf(mp) ?? string.Empty, "12"))));

            var enabledLabel = GetString("MainWindow_ToggleOn");
            var disabledLabel = GetString("MainWindow_ToggleOff");

            // IsOn is assigned below, which raises Toggled; the handler checks this flag, so these
            // assignments never call SetExtraSource back. The finally block clears the flag even
            // if something throws.
            _syncingExtraToggles = true;
            try
            {
                foreach (var (row, text, state, toggle, marketplace) in ExtraSourceRows())
                {
                    // Codes are compared ordinally, so they must match the exact strings
                    // ExtraSourceRules returns.
                    row.Visibility = offered.Contains(marketplace, StringComparer.Ordinal) ? Visibility.Visible : Visibility.Collapsed;
                    text.Text = ExtraSourceName(marketplace);
                    toggle.IsOn = ExtraSourceRules.IsEnabled(_settingsService.Settings.ExtraSources, profile, marketplace);
                    // The state text is read after IsOn is set, so it always matches the switch
                    // position.
                    state.Text = toggle.IsOn ? enabledLabel : disabledLabel;
                    AutomationProperties.SetName(toggle, text.Text);
                }

                // Порядок строк следует источникам, которые предлагает профиль; панель перестраивается,
                // только если этот порядок отличается от текущего.
                var offeredOrder = ExtraSourceRules.Offered(profile);
                var rows = ExtraSourceRows().ToList();
                // OrderBy is stable: offered rows go first, keeping the Avito, Ozon, Yandex order
                // among themselves, then the rest. Example: if Offered gives only ozon, the order
                // is Ozon, Avito, Yandex.
                var ordered = rows
                    .OrderBy(r => offeredOrder.Contains(r.marketplace, StringComparer.Ordinal) ? 0 : 1)
                    .Select(r => r.row)
                    .ToList();
                // Current order is each row's index in the panel, so the two lists compare row for
                // row.
                var current = rows
                    .Select(r => r.row)
                    .OrderBy(r => ExtraSourcesPanel.Children.IndexOf(r))
                    .ToList();
                // The panel is rebuilt only when the order differs, so a plain refresh does not
                // remove and reinsert visible elements.
                if (!ordered.SequenceEqual(current))
                {
                    foreach (var row in ordered)
                    {
                        // All three rows are taken out first, so the hint's index below is
                        // measured without them.
                        ExtraSourcesPanel.Children.Remove(row);
                    }

                    // Rows are reinserted right after ExtraSourcesHint, one after another, in the
                    // computed order.
                    var anchor = ExtraSourcesPanel.Children.IndexOf(ExtraSourcesHint) + 1;
                    foreach (var row in ordered)
                    {
                        ExtraSourcesPanel.Children.Insert(anchor++, row);
                    }
                }

                // The quick view is refreshed while the sync flag is still set, using the same
                // offered and enabled lists.
                UpdateExtraSourcesQuick(profile, offered, enabled);
            }
            finally
            {
                _syncingExtraToggles = false;
            }
        }

        /// <summary>
        /// Ignores programmatic syncing, window initialization, and any sender that is not a
        /// ToggleSwitch with a string Tag.
        /// </summary>
        private void ExtraSourceToggle_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncingExtraToggles || _isInitializing
                || sender is not ToggleSwitch toggle || toggle.Tag is not string marketplace)
            {
                return;
            }

            // The "toggle" trigger is recorded in the diagnostics event to tell it apart from the
            // hint button.
            SetExtraSource(marketplace, toggle.IsOn, "toggle");
        }

        /// <summary>
        /// Общая точка включения и выключения дополнительного источника — для переключателя и для подсказки:
        /// сохраняет настройки, синхронизирует мост и обновляет интерфейс.
        /// </summary>
        private void SetExtraSource(string marketplace, bool on, string trigger)
        {
            if (_settingsService == null)
            {
                return;
            }

            var settings = _settingsService.Settings;
            var profile = settings.SelectedProfile;
            // The usage code is taken before and after the change, so usage is noted only when the
            // enabled set for this profile actually changed.
            var before = ExtraSourceRules.UsageCode(settings.ExtraSources, profile);
            // Returns without saving or refreshing anything when the marketplace is unavailable or
            // SetEnabled returns false.
            if (!ExtraSourceRules.IsAvailable(marketplace)
                || !ExtraSourceRules.SetEnabled(settings.ExtraSources, profile, marketplace, on))
            {
                return;
            }
            var after = ExtraSourceRules.UsageCode(settings.ExtraSources, profile);
            if (!string.Equals(before, after, StringComparison.Ordinal))
            {
                UsageTouched.Note(settings, UsageRegistry.ExtraSources);
            }

            // The diagnostics fields are built only while logging is enabled.
            if (DiagLog.Enabled)
            {
                DiagLog.Event("UI.EXTRA", new DiagFields()
                    .Add(ErrorSourceProfile, DiagProfileCode(profile)).Add("mp", marketplace)
                    .Add("on", on).Add("now", after).Add("trigger", trigger));
            }

            // Order matters: settings are saved first, then the bridge marketplace is synced, then
            // the effects (which may start or stop the bridge) run, and the panel is redrawn last.
            SaveSettings();
            SyncBridgeMarketplace();
            ApplyExtraSourceEffects();
            UpdateExtraSourcesUI();
            // If the source just enabled is the one the open hint is about, the hint closes; the
            // flag keeps the Closed handler from logging this as a dismissal.
            if (on && string.Equals(_extraHintMarketplace, marketplace, StringComparison.Ordinal)
                && ExtraSourceHintBar.IsOpen)
            {
                _extraHintEnabling = true;
                ExtraSourceHintBar.IsOpen = false;
                _extraHintEnabling = false;
            }
        }

        /// <summary>
        /// Последствия смены дополнительных источников: строки Озон, правило дефисов, браузерный мост
        /// при профиле Wildberries, кнопки, трей и строка состояния.
        /// </summary>
        private void ApplyExtraSourceEffects()
        {
            // Computed once and used for both Ozon-only rows.
            var ozon = IsOzonPrinted();
            PrintOzonQrRow.Visibility = ozon ? Visibility.Visible : Visibility.Collapsed;
            ShelfReminderRow.Visibility = ozon ? Visibility.Visible : Visibility.Collapsed;

            UpdateIgnoreHyphenRow();
            // The bridge is managed here only under a Wildberries profile. Example: the
            // Wildberries monitor is running and Ozon is just enabled, so the bridge starts; the
            // last source is switched off while the bridge runs, so it stops; the monitor is
            // stopped with sources enabled, so nothing happens.
            if (IsWildberriesProfile() && _ozonMonitorService != null)
            {
                if ((_wbMonitorService?.IsMonitoring ?? false) && HasBrowserExtras())
                {
                    StartBridgeWithWb();
                }
                else if (!HasBrowserExtras() && _ozonMonitorService.IsMonitoring)
                {
                    StopBridgeWithWb();
                }
            }
            UpdateControlButtonState();
            UpdateTrayStateForCurrentProfile();
            UpdateExtraStatus();
            EvaluateRatePrompt(false);
            UpdateOzonInstallPanel();
            // A refit is requested because rows may have appeared or disappeared.
            ScheduleAutoFitHeight(true);
        }

        /// <summary>Запускает браузерный мост вместе с Wildberries, если включены дополнительные источники
        /// и мост ещё не запущен.</summary>
        private void StartBridgeWithWb()
        {
            // These guards make a second call harmless: nothing starts without a Wildberries
            // profile or an enabled source, or while the bridge is already running.
            if (!IsWildberriesProfile() || !HasBrowserExtras() || _ozonMonitorService == null
                || _ozonMonitorService.IsMonitoring)
            {
                return;
            }

            _ozonMonitorService.StartMonitoring();
            // IsMonitoring is read after StartMonitoring, so a start that did not take is logged
            // as not-started.
            LogMonitorAction("start", ErrorSourceBridge,
                _ozonMonitorService.IsMonitoring ? "started-with-wb" : "not-started");
        }

        /// <summary>Останавливает браузерный мост при профиле Wildberries, если он запущен.</summary>
        private void StopBridgeWithWb()
        {
            // "!= true" covers both a null service and a bridge that is not running.
            if (!IsWildberriesProfile() || _ozonMonitorService?.IsMonitoring != true)
            {
                return;
            }

            _ozonMonitorService.StopMonitoring();
            LogMonitorAction("stop", ErrorSourceBridge, "stopped-with-wb");
        }

        /// <summary>
        /// Rebuilds the status line and error text from each enabled source's bridge state; it runs
        /// on demand and on every timer tick.
        /// </summary>
        private void UpdateExtraStatus()
        {
            if (ExtraStatusText == null || _ozonMonitorService == null || _settingsService == null)
            {
                return;
            }

            // These defaults leave the line empty and hidden, with no error, when no source is
            // enabled or the app is unlicensed.
            var statusText = string.Empty;
            string? error = null;
            var updateNeeded = false;
            var enabled = EnabledExtraSources();
            if (enabled.Count > 0 && _isLicensed)
            {
                var active = IsActiveProfileRunning();
                var ready = new List<string>(enabled.Count);
                var problems = new List<string>(enabled.Count);
                foreach (var marketplace in enabled)
                {
                    var name = ExtraSourceName(marketplace);
                    // Ready sources go to the running list; NeedsAccess and NeedsUpdate each add a
                    // formatted problem for that source.
                    switch (_ozonMonitorService.GetExtraSourceState(marketplace))
                    {
                        case OzonMonitorService.ExtraSourceState.Ready:
                            ready.Add(name);
                            break;
                        case OzonMonitorService.ExtraSourceState.NeedsAccess:
                            problems.Add(FormatString("MainWindow_ExtraStatusNeedsAccess", name));
                            break;
                        case OzonMonitorService.ExtraSourceState.NeedsUpdate:
                            // NeedsUpdate also sets updateNeeded, which refreshes the install
                            // panel below.
                            problems.Add(FormatString("MainWindow_ExtraStatusNeedsUpdate", name, "1.3.0"));
                            updateNeeded = true;
                            break;
                        default:
                            // Any other state counts as ready only while the active profile runs,
                            // and under Wildberries only if the bridge reports no blocking error.
                            if (active && !(IsWildberriesProfile() && _ozonMonitorService.GetBlockingErrorText() != null))
                            {
                                ready.Add(name);
                            }
                            break;
                    }
                }

                // Example: ozon Ready, yandex NeedsAccess, profile running gives a running line
                // naming Ozon and an error naming Yandex; several problems are joined with " · ".
                statusText = active && ready.Count > 0
                    ? FormatString("MainWindow_ExtraStatusRunning", string.Join(", ", ready))
                    : string.Empty;
                error = problems.Count > 0 ? string.Join(" · ", problems) : null;
            }

            // Text is assigned only when it changed, so the two-second ticks do not rewrite an
            // unchanged line.
            if (!string.Equals(ExtraStatusText.Text, statusText, StringComparison.Ordinal))
            {
                ExtraStatusText.Text = statusText;
            }
            ExtraStatusText.Visibility = statusText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

            // Both changes are computed before the fields are overwritten.
            var errorChanged = !string.Equals(_extraSourceError, error, StringComparison.Ordinal);
            var updateChanged = _extraSourceNeedsUpdate != updateNeeded;
            _extraSourceError = error;
            _extraSourceNeedsUpdate = updateNeeded;
            // When the update flag changed, only the install panel is refreshed; the error line is
            // refreshed only when the error alone changed.
            if (updateChanged)
            {
                UpdateOzonInstallPanel();
            }
            else if (errorChanged)
            {
                UpdateStatusErrorLine();
            }

            // Пока есть включённые источники, состояние перепроверяется по таймеру.
            if (enabled.Count > 0 && _isLicensed)
            {
                // The timer keeps rechecking while sources are enabled and licensed, and is
                // stopped otherwise.
                EnsureExtraStatusTimer();
            }
            else
            {
                _extraStatusTimer?.Stop();
            }
        }

        /// <summary>
        /// Creates the timer once, repeating every two seconds. Its tick swallows exceptions, so a
        /// failing update does not break the timer.
        /// </summary>
        private void EnsureExtraStatusTimer()
        {
            if (_extraStatusTimer == null)
            {
                _extraStatusTimer = DispatcherQueue.CreateTimer();
                _extraStatusTimer.Interval = TimeSpan.FromSeconds(2);
                _extraStatusTimer.IsRepeating = true;
                _extraStatusTimer.Tick += (_, _) =>
                {
                    try
                    {
                        UpdateExtraStatus();
                    }
                    catch (Exception)
                    {
                    }
                };
            }

            // Starts only when stopped, so repeated calls do not restart the interval.
            if (!_extraStatusTimer.IsRunning)
            {
                _extraStatusTimer.Start();
            }
        }

        /// <summary>
        /// Метка ячейки для маркетплейса: у основного маркетплейса профиля — как есть,
        /// у другого — с его отметкой, если она есть.
        /// </summary>
        private string BridgeLabel(string cell, string marketplace)
        {
            // With no settings service, Manual is used as the profile.
            var profile = _settingsService?.Settings.SelectedProfile ?? ProfileType.Manual;
            // Example: under a profile whose main marketplace is another, a cell for a marketplace
            // that has a mark is returned with that mark; a cell from the main marketplace, or
            // from one without a mark, is returned unchanged.
            if (!string.Equals(ExtraSourceRules.MainMarketplace(profile), marketplace, StringComparison.Ordinal))
            {
                var mark = ExtraSourceRules.MarkOf(marketplace);
                if (mark != null)
                {
                    return ExtraSourceRules.WithMark(mark, cell);
                }
            }

            return cell;
        }

        /// <summary>
        /// Пришли заказы с маркетплейса, который не включён, — показывает подсказку в потоке интерфейса.
        /// </summary>
        private void OzonMonitorService_MarketplaceOff(object? sender, string marketplace)
        {
            // The event is marshalled onto the UI queue, and any exception inside it is swallowed
            // there.
            _ui.TryEnqueue(() =>
            {
                try
                {
                    ShowExtraSourceHint(marketplace);
                }
                catch (Exception)
                {
                }
            });
        }

        private void ShowExtraSourceHint(string marketplace)
        {
            if (_settingsService == null || ExtraSourceHintBar == null || _isInitializing)
            {
                return;
            }

            var profile = _settingsService.Settings.SelectedProfile;
            // Hints are shown only while the active profile runs and the app is licensed.
            if (!IsActiveProfileRunning() || !_isLicensed) { return; }

            // Источник можно включить прямо из подсказки, если профиль его предлагает.
            var available = ExtraSourceRules.Visible(profile).Contains(marketplace, StringComparer.Ordinal);

            // Иначе для Озон и Яндекса, которые не основные в этом профиле, подсказка говорит о другом профиле.
            var otherAvailable = !available
                && marketplace is "ozon" or "yandex"
                && !string.Equals(ExtraSourceRules.MainMarketplace(profile), marketplace, StringComparison.Ordinal);
            // Example: Avito orders under a profile that does not offer Avito fall into neither
            // case, so no hint appears.
            if (!available && !otherAvailable) { return; }

            // Не чаще одного раза за запуск для каждого маркетплейса.
            if (!_extraHintShown.Add(marketplace)) { return; }

            // The click handler reads both fields: which marketplace the hint is about, and
            // whether it may be enabled.
            _extraHintMarketplace = marketplace;
            _extraHintCanEnable = available;

            // An "enable" hint names the source; an "other profile" hint also names the current
            // profile.
            ExtraSourceHintBar.Message = available
                ? FormatString("MainWindow_ExtraHintAvito", ExtraSourceNameOf(marketplace))
                : FormatString("MainWindow_ExtraHintOtherProfile", ExtraSourceNameOf(marketplace), ProfileDisplayName(profile));
            ExtraSourceHintButtonText.Text = GetString("MainWindow_ExtraHintButton");
            AutomationProperties.SetName(ExtraSourceHintButton, ExtraSourceHintButtonText.Text);
            // The button is hidden for "other profile" hints; the click handler also checks
            // _extraHintCanEnable.
            ExtraSourceHintButton.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
            ExtraSourceHintBar.IsOpen = true;
            DiagLog.Event("UI.EXTRA_HINT", new DiagFields()
                .Add("action", "shown").Add("mp", marketplace).Add(ErrorSourceProfile, DiagProfileCode(profile))
                .Add("kind", available ? "enable" : "other-profile"));
            ScheduleAutoFitHeight(false);
        }

        /// <summary>
        /// Profiles not listed here, including the Wildberries variants, get the manual title.
        /// </summary>
        private static string ProfileDisplayName(ProfileType profile) => profile switch
        {
            ProfileType.Wildberries => Messages.Profile.WildberriesTitle,
            ProfileType.Ozon => Messages.Profile.OzonTitle,
            ProfileType.YandexMarket => Messages.Profile.YandexMarketTitle,
            ProfileType.Avito => Messages.Profile.AvitoTitle,
            _ => Messages.Profile.ManualTitle,
        };

        /// <summary>
        /// Does nothing unless the current hint allows enabling its marketplace.
        /// </summary>
        private void ExtraSourceHintButton_Click(object sender, RoutedEventArgs e)
        {
            var marketplace = _extraHintMarketplace;
            if (marketplace == null || !_extraHintCanEnable)
            {
                return;
            }

            DiagLog.Event("UI.EXTRA_HINT", new DiagFields().Add("action", "enable").Add("mp", marketplace));

            // Через общую точку включения — сохранение, мост и обновление интерфейса.
            SetExtraSource(marketplace, true, "hint");
            // SetExtraSource may already have closed the bar; closing again under the flag keeps
            // it from being logged as a dismissal.
            _extraHintEnabling = true;
            ExtraSourceHintBar.IsOpen = false;
            _extraHintEnabling = false;
        }

        /// <summary>
        /// Logs only closes not made by the code (the user's own) with their reason, and always
        /// requests a refit.
        /// </summary>
        private void ExtraSourceHintBar_Closed(InfoBar sender, InfoBarClosedEventArgs args)
        {
            if (!_extraHintEnabling)
            {
                var marketplace = _extraHintMarketplace;
                if (marketplace != null)
                {
                    DiagLog.Event("UI.EXTRA_HINT", new DiagFields()
                        .Add("action", "closed").Add("mp", marketplace)
                        .Add("reason", args.Reason.ToString()));
                }
            }

            ScheduleAutoFitHeight(true);
        }

        /// <summary>
        /// Closes an open hint without logging it as dismissed.
        /// </summary>
        private void CloseExtraSourceHint()
        {
            if (ExtraSourceHintBar?.IsOpen == true)
            {
                _extraHintEnabling = true;
                ExtraSourceHintBar.IsOpen = false;
                _extraHintEnabling = false;
            }
        }
    }
}
