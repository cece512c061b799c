/*
 * Keeps the editor's print mode in step with the page that decides it. The resolver from the
 * context is asked again, and the context record is replaced only when the mode or its reason
 * differs. A reason-only change refreshes the notes. A mode change also reloads the printer page
 * and repeats the variant search. Nothing happens before the session has started, after the
 * editor's lifetime is cancelled, or while a gesture is in progress.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using pridevio.Models;
using pridevio.Services;
using static pridevio.Services.PrintService;
using Windows.Graphics.Imaging;

namespace pridevio.Windows.LabelEditor;

/// <summary>
/// Визуальный подбор расположения этикетки для конкретного принтера.
///
/// Это не конфигуратор драйвера и не выбор фирменного размера. Пользователь видит
/// физическую этикетку и двигает содержимое внутри неё. Сдвиг прижимается к
/// безопасному краевому зазору размещения; рамка, QR и размер этикетки сдвигом
/// не меняются. Любое действие сразу пробует напечатанный образец в том же
/// маршруте, что и обычная печать.
///
/// Пересборка этикетки идёт в два канала — тем же способом, что в основной
/// печати (PrintPage): предпросмотр — лёгкая генерация PNG в сокет, печать —
/// тот же код под бэкстоп. Сдвиг не создаёт отдельной печатной программы.
/// Кнопки сдвига не блокируются на время генерации, но их быстрые нажатия
/// склеиваются в один запрос превью и один сокет-flush.
///
/// Маршрут, который показан в превью, после применения помечается как
/// проверенный для размера, выбранного до открытия редактора.
/// </summary>
public sealed partial class LabelEditorView : UserControl
{
    // ------------------------------------------------- переход в печать

    internal void RecheckPrintMode()
    {
        var resolve = _ctx?.ResolveMode;
        if (resolve is null || _session is null || !_started || _life.IsCancellationRequested)
            return;
        // During a drag or resize the check is not run; the pending flag only records that a
        // recheck was skipped.
        if (_gesture is not null)
        {
            _modeRecheckPending = true;
            return;
        }
        _modeRecheckPending = false;
        (PrintSpeedMode mode, string reason) resolution;
        try { resolution = resolve(); }
        catch (Exception) { return; }        // без настроек и диска — остаётся прежний режим
        // The reason is compared ordinally, so a change of letter case alone counts as a new
        // reason and updates the notes.
        if (resolution.mode == _ctx.Mode
            && string.Equals(resolution.reason, _ctx.ModeReason, StringComparison.Ordinal))
            return;
        // Режим меняется и в окне — решает страница, как и до открытия. При
        // смене самого режима страница принтера перечитывается и варианты
        // ищутся заново; смена одной причины только обновляет подсказки.
        bool modeChanged = resolution.mode != _ctx.Mode;
        // The context is an immutable record, so the new mode is stored by swapping in a copy;
        // code still holding the old instance keeps seeing the old mode.
        _ctx = _ctx with { Mode = resolution.mode, ModeReason = resolution.reason };
        UpdateNotes();
        // The reload and search are started without awaiting, so this method returns at once; a
        // newer search cancels an older one through its own token and version.
        if (modeChanged)
            _ = ApplyPrintModeAsync();
    }
}
