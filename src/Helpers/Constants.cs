/*
 * Holds the program's fixed intervals, thresholds, sample strings and marker lists, grouped into
 * nested classes by area. The TimeSpan and array values are built once at type initialisation and
 * shared by every reader. Two members work out their value per call instead: HardwareId asks
 * SystemInfoService, and ShipmentQrPayload trims its argument.
 */
namespace pridevio.Helpers;

/// <summary>
/// Общие константы программы: интервалы, пороги и списки маркеров, сгруппированные по разделам.
/// </summary>
public static class Constants
{
    /// <summary>
    /// AttemptOffsets runs from zero to 6 days, one day short of MaxAge. FirstPrintIgnoredSources
    /// holds the exact source strings of the three test prints.
    /// </summary>
    public static class AppEvents
    {
        public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(5);
        public static readonly TimeSpan StartupRetryDelay = TimeSpan.FromSeconds(60);
        /// <summary>Событие, не доставленное за 7 суток, отбрасывается.</summary>
        public static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);
        public static readonly TimeSpan MaxRetryAfter = TimeSpan.FromDays(1);
        /// <summary>Смещения 14 попыток доставки от первой записи события.</summary>
        public static readonly TimeSpan[] AttemptOffsets =
        {
            TimeSpan.Zero, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(15),
            TimeSpan.FromHours(1), TimeSpan.FromHours(3), TimeSpan.FromHours(6), TimeSpan.FromHours(12),
            TimeSpan.FromDays(1), TimeSpan.FromDays(2), TimeSpan.FromDays(3), TimeSpan.FromDays(4),
            TimeSpan.FromDays(5), TimeSpan.FromDays(6),
        };
        /// <summary>Источники печати, которые не считаются первой настоящей печатью.</summary>
        public static readonly string[] FirstPrintIgnoredSources = { "test", "wizard-test", "editor-test" };
    }

    public static class Avito
    {
        public static readonly TimeSpan RepeatWindow = TimeSpan.FromMinutes(10);
    }

    public static class Capture
    {
        public const int DefaultIntervalMilliseconds = 500;
    }

    /// <summary>
    /// These are five TimeSpans. The smallest is WindowEscapeCheck at 150 ms and the largest is
    /// MinDuplicateInterval at 5 s.
    /// </summary>
    public static class Delays
    {
        public static readonly TimeSpan MenuAnimation = TimeSpan.FromMilliseconds(200);
        public static readonly TimeSpan WindowEscapeCheck = TimeSpan.FromMilliseconds(150);
        public static readonly TimeSpan MinAbsenceForReprint = TimeSpan.FromSeconds(2);
        public static readonly TimeSpan MinDuplicateInterval = TimeSpan.FromSeconds(5);
        public static readonly TimeSpan PostPrintIgnore = TimeSpan.FromSeconds(1);
    }

    /// <summary>
    /// FirstUploadDelay of 2 minutes is shorter than the 30-minute UploadInterval. ExitUploadBudget
    /// gives 5 s, against 60 s for RequestTimeout.
    /// </summary>
    public static class DiagnosticsUpload
    {
        public static readonly TimeSpan FirstUploadDelay = TimeSpan.FromMinutes(2);
        public static readonly TimeSpan UploadInterval = TimeSpan.FromMinutes(30);
        public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(60);
        public static readonly TimeSpan ExitUploadBudget = TimeSpan.FromSeconds(5);
    }

    public static class Feedback
    {
        /// <summary>
        /// 5 * 1024 * 1024 is 5,242,880 bytes. The product fits in int before it is widened to
        /// long.
        /// </summary>
        public const long MaxAttachmentBytes = 5 * 1024 * 1024;
    }

    public static class FirstAcceptance
    {
        public static readonly TimeSpan FutureTolerance = TimeSpan.FromDays(1);
    }

    /// <summary>
    /// Both switches are compile-time constants, so their value true is copied into the code that
    /// reads them; changing one means rebuilding every assembly that uses it.
    /// </summary>
    public static class HelperWindow
    {
        public const bool BagQrEnabled = true;
        public const bool SafePackQrEnabled = true;
    }

    /// <summary>
    /// The array is one shared instance, so writing into an entry changes it for every reader.
    /// </summary>
    public static class HotKeys
    {
        /// <summary>Запасные клавиши (VK F8, F11, F12, F7), которые сканер-клавиатура не шлёт.</summary>
        public static readonly uint[] ScannerSafeFallbacks = { 0x77, 0x7A, 0x7B, 0x76 };
    }

    /// <summary>
    /// HardwareId is not cached here: each read calls SystemInfoService.Instance.GetHardwareId
    /// again.
    /// </summary>
    public static class Identifier
    {
        /// <summary>Идентификатор этого компьютера, который показывается пользователю.</summary>
        public static string HardwareId => pridevio.Services.SystemInfoService.Instance.GetHardwareId();
    }

    /// <summary>
    /// Sample values per label variant, from plain numbers to hyphenated and marketplace forms.
    /// They are kept as text, so spaces and letters stay exactly as written.
    /// </summary>
    public static class LabelEditor
    {
        public static readonly string[] VariantSampleNumbers = { "7", "42", "158", "1234" };
        public static readonly string[] VariantSampleHyphenated = { "12-3", "158-12" };
        public static readonly string[] VariantSampleWildberries = { "1058" };
        public static readonly string[] VariantSampleOzon = { "КГТ 12" };
        public static readonly string[] VariantSampleOzonShelfCell = { "Ozon Полка 3" };
    }

    /// <summary>
    /// CheckInterval is 6 h and InitialCheckDelay is 30 s. OfflineGracePeriod is three times
    /// MaxOfflineWithoutCheck (72 h against 24 h). The LossWait values range from the 1 s
    /// LossWaitTick to 30-minute intervals.
    /// </summary>
    public static class License
    {
        public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);
        public static readonly TimeSpan OfflineGracePeriod = TimeSpan.FromHours(72);
        public static readonly TimeSpan MaxOfflineWithoutCheck = TimeSpan.FromHours(24);
        public static readonly TimeSpan InitialCheckDelay = TimeSpan.FromSeconds(30);
        public static readonly TimeSpan ActiveRecheckInterval = TimeSpan.FromMinutes(30);
        public static readonly TimeSpan GateNotShownVerifyInterval = TimeSpan.FromMinutes(1);
        public static readonly TimeSpan GateNotShownRetryDelay = TimeSpan.FromSeconds(5);
        public static readonly TimeSpan GateNoXamlRootRetryDelay = TimeSpan.FromMilliseconds(500);
        public static readonly TimeSpan LossWaitTick = TimeSpan.FromSeconds(1);
        public static readonly TimeSpan LossWaitFastWindow = TimeSpan.FromMinutes(20);
        public static readonly TimeSpan LossWaitFastInterval = TimeSpan.FromSeconds(30);
        public static readonly TimeSpan LossWaitIdleAfter = TimeSpan.FromHours(12);
        public static readonly TimeSpan LossWaitIdleInterval = TimeSpan.FromMinutes(30);
        public static readonly TimeSpan LossWaitSlowInterval = TimeSpan.FromMinutes(5);
        public static readonly TimeSpan LossWaitFailBackoff = TimeSpan.FromMinutes(2);
        public static readonly TimeSpan LossWaitFocusMinGap = TimeSpan.FromSeconds(10);
        public static readonly TimeSpan LossWaitTimerSlack = TimeSpan.FromSeconds(1);
    }

    public static class Logging
    {
        public static readonly TimeSpan PulseInterval = TimeSpan.FromMinutes(1);
    }

    public static class MainWindow
    {
        /// <summary>Частей подсказки у полки: отгрузка, перед полкой, сейф-пакет, мешки.</summary>
        public const int HelperPartsTotal = 4;
    }

    /// <summary>
    /// For example, " 4601 " gives "4601", while null, "" or a string of only spaces gives null.
    /// </summary>
    public static class OzonQr
    {
        /// <summary>Содержимое QR отправления: штрихкод без пробелов по краям; пустой — без QR.</summary>
        public static string? ShipmentQrPayload(string? shipmentBarcode) =>
            string.IsNullOrWhiteSpace(shipmentBarcode) ? null : shipmentBarcode.Trim();
    }

    public static class OzonShelf
    {
        public static readonly string[] RouteHints = { "shelf", "placement", "storage" };
    }

    public static class Printing
    {
        public static readonly TimeSpan PrintErrorTrayNotificationCooldown = TimeSpan.FromMinutes(1);
    }

    /// <summary>
    /// MarkerName is a const and is copied into callers. PaymentPrefillParam is a null const of
    /// type string?, so code that uses it has to handle null.
    /// </summary>
    public static class Site
    {
        public const string MarkerName = "src";
        public const string? PaymentPrefillParam = null;
    }

    /// <summary>
    /// The spacing steps shrink from Normal 12 to Compact 8 to Tight 4, each 4 less than the one
    /// before.
    /// </summary>
    public static class UI
    {
        public const double ElementSpacingNormal = 12;
        public const double ElementSpacingCompact = 8;
        public const double ElementSpacingTight = 4;
    }

    public static class Updates
    {
        public static readonly TimeSpan ForcedUpdateIdleThreshold = TimeSpan.FromMinutes(2);
    }

    /// <summary>
    /// Path.Combine joins the third KnownSubPaths entry with the platform separator, so on Windows
    /// it reads wb-point\data.
    /// </summary>
    public static class WbMonitor
    {
        /// <summary>Папки под корнями поиска, где приложение ПВЗ WB держит wb_point_db.sqlite.</summary>
        public static readonly string[] KnownSubPaths = { "wb-point", "WB Point", Path.Combine("wb-point", "data") };
        public static readonly string[] SearchKeywords = { "wb", "wildberries", "point", "pvz" };
    }

    /// <summary>
    /// DeliveryOrderMarkers lists the longer phrase before the one-word phrase that begins it.
    /// Every marker is written in lower case.
    /// </summary>
    public static class WbUi
    {
        public static readonly string[] ItemSearchMarkers = { "поиск товара" };
        public static readonly string[] DeliveryOrderMarkers = { "выдача заказа", "выдача" };
        public static readonly string[] AlertMarkers = { "внимание", "ошибка" };
    }
}
