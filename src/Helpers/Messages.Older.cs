/*
 * Looks up localised UI text by key through the Windows App SDK ResourceManager, in the Resources
 * subtree of the main resource map, using one shared context whose Language qualifier SetLanguage
 * changes. Every string property and format helper reads through GetString. GetString tries the
 * key, then a slash form of a dotted key, then returns the key itself, so a missing string shows
 * its key instead of failing. Format helpers pass the text and arguments to string.Format. Nested
 * classes group keys by area, and BridgeMonitorStrings adds a fallback from a marketplace-specific
 * key to the OzonMonitor key of the same name.
 */
using Microsoft.Windows.ApplicationModel.Resources;

namespace pridevio.Helpers;

/// <summary>
/// Доступ к локализованным строкам из Localization/Resources.resw через Windows App SDK ResourceManager.
/// Строки читаются по ключу с учётом текущей культуры.
/// </summary>
public static class Messages
{
    /// <summary>
    /// The three fields are filled on first use by the properties below and kept for the life of
    /// the process; the context and the map are both made from this one manager.
    /// </summary>
    private static ResourceManager? _resourceManager;
    private static ResourceContext? _resourceContext;
    private static ResourceMap? _resourceMap;

    private static ResourceManager ResourceManager =>
        _resourceManager ??= new ResourceManager();

    /// <summary>
    /// Every lookup passes this one context. SetLanguage edits its qualifiers in place, so later
    /// lookups follow the new language without anything being recreated.
    /// </summary>
    private static ResourceContext ResourceContext =>
        _resourceContext ??= ResourceManager.CreateResourceContext();

    /// <summary>
    /// Keys are resolved inside the Resources subtree, so a key such as Wizard_WindowTitle is
    /// looked up without a file prefix.
    /// </summary>
    private static ResourceMap ResourceMap =>
        _resourceMap ??= ResourceManager.MainResourceMap.GetSubtree("Resources");

    /// <summary>
    /// Переключает язык интерфейса на рантайме.
    /// </summary>
    /// <param name="languageTag">Тег BCP-47, например "ru-RU" или "en-US".</param>
    public static void SetLanguage(string languageTag)
    {
        try
        {
            // Only the shared context changes. Text a caller has already read and stored keeps the
            // old language until it is read again.
            ResourceContext.QualifierValues["Language"] = languageTag;
        }
        catch
        {
            // Язык мог не поменяться (например, такой культуры в .pri нет) — оставляем прежний.
        }
    }

    /// <summary>
    /// Возвращает переведённую строку по ключу. Если ключ отсутствует, возвращается сам ключ.
    /// </summary>
    public static string Translate(string key) => GetString(key);

    /// <summary>
    /// Возвращает переведённую строку, подставив аргументы в формат.
    /// </summary>
    public static string TranslateFormat(string key, params object[] args) => Format(key, args);

    private static string GetString(string key)
    {
        // Сначала пробуем ключ как есть, а если не нашлось и в ключе есть точка —
        // пробуем вариант, где точка заменена на "/" (ключи свойств UI-элементов).
        var value = TryGetString(key);
        // TryGetString returns null for blank text as well, so a resource whose value is only
        // whitespace counts as missing here.
        if (!string.IsNullOrEmpty(value))
        {
            return value;
        }

        // For LicenseActivationDialog_DeactivateButton.Text, the first lookup uses the key as
        // written and the second uses LicenseActivationDialog_DeactivateButton/Text. A key without
        // a dot skips this step.
        if (key.Contains('.'))
        {
            value = TryGetString(key.Replace('.', '/'));
            if (!string.IsNullOrEmpty(value))
            {
                return value;
            }
        }

        // A key with no resource in either form becomes the text itself. Passed on to Format, it
        // has no placeholders, so the arguments do not appear.
        return key;
    }

    private static string Format(string key, params object[] args)
    {
        var value = GetString(key);
        // Numbers and dates passed as objects are formatted by the rules of CurrentUICulture, the
        // interface language, not those of the thread's current culture.
        return string.Format(System.Globalization.CultureInfo.CurrentUICulture, value, args);
    }

    // Значение-заглушка для форматных сообщений, когда переданное поле отсутствует.
    private static string UnknownValue => GetString("Common_UnknownValue");
    /// <summary>
    /// Like every property here, this is looked up again on each read, so it follows a language set
    /// later by SetLanguage.
    /// </summary>
    private static string UnknownDate => GetString("Common_UnknownDate");

    // ============ LicenseService: события лицензирования ============

    public static string LicenseActivating => GetString("Messages_LicenseActivating");
    /// <summary>
    /// None of these fixed messages is cached; each read does a fresh lookup and returns the key
    /// itself when the resource is missing.
    /// </summary>
    public static string LicenseVerifying => GetString("Messages_LicenseVerifying");
    public static string LicenseNotFound => GetString("Messages_LicenseNotFound");
    public static string LicenseInvalid => GetString("Messages_LicenseInvalid");
    public static string LicenseExpired => GetString("Messages_LicenseExpired");
    public static string LicenseDisabled => GetString("Messages_LicenseDisabled");
    public static string LicenseTimeShift => GetString("Messages_LicenseTimeShift");
    public static string LicenseReset => GetString("Messages_LicenseReset");
    public static string LicenseInactiveLoaded => GetString("Messages_LicenseInactiveLoaded");
    public static string LicenseDecryptFailed => GetString("Messages_LicenseDecryptFailed");
    public static string LicenseEncryptFailed => GetString("Messages_LicenseEncryptFailed");
    public static string LicenseFileModified => GetString("Messages_LicenseFileModified");
    public static string LicenseFileCorrupted => GetString("Messages_LicenseFileCorrupted");
    public static string LicenseDataModified => GetString("Messages_LicenseDataModified");
    public static string LicenseDeviceMismatch => GetString("Messages_LicenseDeviceMismatch");
    public static string LicenseActivationError => GetString("Messages_LicenseActivationError");
    public static string LicenseVerifyError => GetString("Messages_LicenseVerifyError");
    public static string LicenseVerifyTimeout => GetString("Messages_LicenseVerifyTimeout");
    public static string LicenseRequestTimeout => GetString("Messages_LicenseRequestTimeout");
    public static string NetworkError => GetString("Messages_NetworkError");
    public static string ServerIncorrectResponse => GetString("Messages_ServerIncorrectResponse");

    /// <summary>
    /// The date is turned into text first, with the short pattern "d" of the thread's current
    /// culture rather than the UI culture. With no date, the plain LicenseExpired text is returned
    /// and no format is used.
    /// </summary>
    public static string LicenseExpiredOn(DateTime? expiresAt) =>
        expiresAt.HasValue
            ? Format("Messages_LicenseExpiredOn_Format", expiresAt.Value.ToString("d"))
            : LicenseExpired;

    /// <summary>
    /// Сообщение об успешной активации лицензии.
    /// </summary>
    public static string LicenseActivated(DateTime? expiration) =>
        Format("Messages_LicenseActivated_Format", expiration?.ToString("d", System.Globalization.CultureInfo.CurrentUICulture) ?? UnknownDate);

    /// <summary>
    /// Сообщение о подтвержденной серверной лицензии.
    /// </summary>
    public static string LicenseLoaded(int? remainingDays) =>
        Format("Messages_LicenseLoaded_Format", remainingDays?.ToString(System.Globalization.CultureInfo.CurrentUICulture) ?? UnknownValue);

    /// <summary>
    /// Сообщение о связанной серверной лицензии.
    /// </summary>
    public static string LicenseValid(int? remainingDays) =>
        Format("Messages_LicenseValid_Format", remainingDays?.ToString(System.Globalization.CultureInfo.CurrentUICulture) ?? UnknownValue);

    /// <summary>
    /// Сообщение об отзыве серверной лицензии.
    /// </summary>
    public static string LicenseRevoked(string? reason) =>
        string.IsNullOrWhiteSpace(reason)
            ? GetString("Messages_LicenseRevokedPlain")
            : Format("Messages_LicenseRevoked_Format", reason);

    /// <summary>
    /// Сообщение о невалидной лицензии с причиной.
    /// </summary>
    public static string LicenseInvalidWithDetails(string? details)
    {
        // Null, empty or whitespace details become the UnknownValue text, so the format always
        // gets an argument. LicenseSaveError and LicenseReadError below follow the same rule.
        var resolved = string.IsNullOrWhiteSpace(details) ? UnknownValue : details;
        return Format("Messages_LicenseInvalidWithDetails_Format", resolved);
    }

    /// <summary>
    /// Сообщение об ошибке сохранения лицензии.
    /// </summary>
    public static string LicenseSaveError(string? error)
    {
        var resolved = string.IsNullOrWhiteSpace(error) ? UnknownValue : error;
        return Format("Messages_LicenseSaveError_Format", resolved);
    }

    /// <summary>
    /// Сообщение об ошибке чтения лицензии.
    /// </summary>
    public static string LicenseReadError(string? error)
    {
        var resolved = string.IsNullOrWhiteSpace(error) ? UnknownValue : error;
        return Format("Messages_LicenseReadError_Format", resolved);
    }

    // ============ UpdateService: события обновления ============

    public static string UpdateChecking => GetString("Messages_UpdateChecking");
    public static string UpdateNotAvailable => GetString("Messages_UpdateNotAvailable");

    /// <summary>
    /// A blank version is replaced the same way, so UpdateAvailable(null) formats with the
    /// Common_UnknownValue text.
    /// </summary>
    public static string UpdateAvailable(string? version)
    {
        var resolved = string.IsNullOrWhiteSpace(version) ? UnknownValue : version;
        return Format("Messages_UpdateAvailable_Format", resolved);
    }

    public static string UpdateError(string? error)
    {
        var resolved = string.IsNullOrWhiteSpace(error) ? UnknownValue : error;
        return Format("Messages_UpdateError_Format", resolved);
    }

    /// <summary>
    /// Any exception from the map lookup, like a null or blank value, ends in null, and GetString
    /// then tries its next fallback. It is internal, so other code in the assembly can check for a
    /// key without getting the key back as text.
    /// </summary>
    internal static string? TryGetString(string resourceKey)
    {
        try
        {
            var value = ResourceMap.GetValue(resourceKey, ResourceContext)?.ValueAsString;
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }
        catch
        {
            // Ключ не найден — возвращаем null, вызывающий код подставит fallback.
        }

        return null;
    }

    // ============ Диалог активации лицензии ============
    public static class LicenseDialog
    {
        /// <summary>
        /// Status, error and button texts of the licence activation dialog, each read fresh from
        /// resources.
        /// </summary>
        public static string StatusActive => GetString("LicenseActivationDialog_Status_Active");
        public static string StatusInactive => GetString("LicenseActivationDialog_Status_Inactive");
        public static string ExpiryPerpetual => GetString("LicenseActivationDialog_Expiry_Perpetual");
        public static string ExpiryNotSpecified => GetString("LicenseActivationDialog_Expiry_NotSpecified");
        public static string EmailNotSpecified => GetString("LicenseActivationDialog_Email_NotSpecified");
        public static string ActivatedDateNever => GetString("LicenseActivationDialog_ActivatedDate_Never");
        public static string ErrorEnterKey => GetString("LicenseActivationDialog_Error_EnterKey");
        public static string MessageActivationSuccess => GetString("LicenseActivationDialog_Message_ActivationSuccess");
        public static string ErrorAlreadyBound => GetString("LicenseActivationDialog_Error_AlreadyBound");
        public static string ErrorInvalidKey => GetString("LicenseActivationDialog_Error_InvalidKey");
        public static string ErrorActivationFailed => GetString("LicenseActivationDialog_Error_ActivationFailed");
        public static string ErrorUnexpectedResponse => GetString("LicenseActivationDialog_Error_UnexpectedResponse");
        public static string ErrorConnectionProblem => GetString("LicenseActivationDialog_Error_ConnectionProblem");
        public static string UnbindConfirmTitle => GetString("LicenseActivationDialog_UnbindConfirm_Title");
        public static string UnbindConfirmMessage => GetString("LicenseActivationDialog_UnbindConfirm_Message");
        public static string MessageUnbinding => GetString("LicenseActivationDialog_Message_Unbinding");
        public static string MessageUnbindSuccess => GetString("LicenseActivationDialog_Message_UnbindSuccess");
        public static string ButtonActivate => GetString("LicenseActivationDialog_Button_Activate");
        /// <summary>
        /// This is the only key in this class with a dot. GetString tries it as written and then as
        /// LicenseActivationDialog_DeactivateButton/Text.
        /// </summary>
        public static string ButtonUnbindLicense => GetString("LicenseActivationDialog_DeactivateButton.Text");
        public static string MessageUnboundEnterKey => GetString("LicenseActivationDialog_Message_UnboundEnterKey");
        public static string ErrorUnbindFailedGeneric => GetString("LicenseActivationDialog_Error_UnbindFailedGeneric");
        public static string ButtonClose => GetString("LicenseActivationDialog_Button_Close");
        public static string ErrorRequiresActivation => GetString("LicenseActivationDialog_Error_RequiresActivation");
        public static string ErrorInvalidLicenseEnterNew => GetString("LicenseActivationDialog_Error_InvalidLicenseEnterNew");
        public static string ErrorDeviceMismatch => GetString("LicenseActivationDialog_Error_DeviceMismatch");

        /// <summary>
        /// A blank error message is replaced by UnknownValue before formatting, as in the licence
        /// helpers above.
        /// </summary>
        public static string ErrorUnbindFailed(string? errorMessage) =>
            Format("LicenseActivationDialog_Error_UnbindFailed_Format",
                string.IsNullOrWhiteSpace(errorMessage) ? UnknownValue : errorMessage);
    }

    /// <summary>
    /// Подписи размеров этикетки в выпадающем списке настроек принтера.
    /// </summary>
    public static class LabelSizes
    {
        /// <summary>
        /// The size is part of each key, so adding a size needs a new resource key as well as a new
        /// property here.
        /// </summary>
        public static string Size_30x20 => GetString("PrinterSettings_LabelSize_30x20");
        public static string Size_40x30 => GetString("PrinterSettings_LabelSize_40x30");
        public static string Size_40x40 => GetString("PrinterSettings_LabelSize_40x40");
        public static string Size_58x40 => GetString("PrinterSettings_LabelSize_58x40");
        public static string SizeCustom => GetString("PrinterSettings_LabelSize_Custom");
    }

    /// <summary>
    /// Сообщения и валидация модуля печати этикеток.
    /// </summary>
    public static class Print
    {
        public static string EmptyNumberSkipped => GetString("PrintService_EmptyNumberSkipped");
        /// <summary>
        /// The label number is the first argument of both formats; PrintError passes the error text
        /// as the second.
        /// </summary>
        public static string PrintCompleted(string number) => Format("PrintService_PrintCompleted", number);
        public static string PrintError(string number, string error) => Format("PrintService_PrintError", number, error);
        public static string NoPrinterSelected => GetString("PrintService_NoPrinterSelected");
        public static string EmptyNumber => GetString("PrintService_EmptyNumber");
        public static string InvalidFormat => GetString("PrintService_InvalidFormat");
        public static string OnlyOneDashAllowed => GetString("PrintService_OnlyOneDashAllowed");
        public static string OnlyDigitsAndDash => GetString("PrintService_OnlyDigitsAndDash");
        public static string FirstPartRange => GetString("PrintService_FirstPartRange");
        public static string SecondPartRange => GetString("PrintService_SecondPartRange");
        /// <summary>
        /// Arguments go in the order number, min, max; for example, NumberOutOfRange(250, 1, 200)
        /// formats with 250, 1 and 200.
        /// </summary>
        public static string NumberOutOfRange(int number, int min, int max) =>
            Format("PrintService_NumberOutOfRange_Format", number, min, max);
        public static string PrinterUnavailable(string printerName) => Format("PrintService_PrinterUnavailable_Format", printerName);
        /// <summary>
        /// The fallback size arrives already as text; only width and height in whole millimetres
        /// are numbers here.
        /// </summary>
        public static string PaperSizeUnsupported(int widthMm, int heightMm, string fallbackSize) =>
            Format("PrintService_PaperSizeUnsupported_Format", widthMm, heightMm, fallbackSize);
        /// <summary>
        /// Sizes are rounded to one decimal place before formatting, so 57.96 mm is passed as 58
        /// and 40.04 as 40.
        /// </summary>
        public static string PaperSizeFormat(double widthMm, double heightMm, string paperName) =>
            Format("PrintService_PaperSizeFormat", Math.Round(widthMm, 1), Math.Round(heightMm, 1), paperName);
        public static string TestPrintSent => GetString("PrintService_TestPrintSent");
        public static string PrintErrorSimple => GetString("PrintService_PrintError_Simple");
    }

    // ============ UpdateService: события обновления (Helpers) ============
    public static class Update
    {
        public static string CheckFailed => GetString("UpdateService_CheckFailed");
        public static string ConnectionProblem => GetString("UpdateService_ConnectionProblem");
        public static string TimeoutResponse => GetString("UpdateService_TimeoutResponse");
        public static string GeneralError => GetString("UpdateService_GeneralError");
        /// <summary>
        /// The message is passed as given: unlike UpdateError above, a blank message is not
        /// replaced by UnknownValue.
        /// </summary>
        public static string FailedOpenDownload(string errorMessage) => Format("UpdateService_FailedOpenDownload", errorMessage);
        public static string UrlNotFound => GetString("UpdateService_UrlNotFound");
        public static string Downloading => GetString("UpdateService_Downloading");
        public static string EmptyFile => GetString("UpdateService_EmptyFile");
        public static string LaunchingInstaller => GetString("UpdateService_LaunchingInstaller");
        public static string UpdateStarted => GetString("UpdateService_UpdateStarted");
        public static string InstallError(string errorMessage) => Format("UpdateService_InstallError_Format", errorMessage);
        /// <summary>
        /// Both sizes arrive already in whole megabytes; this helper does no conversion.
        /// </summary>
        public static string FileTooLarge(long actualMb, long maxMb) =>
            Format("UpdateService_FileTooLarge_Format", actualMb, maxMb);
        public static string ChecksumMismatch => GetString("UpdateService_ChecksumMismatch");
        public static string UntrustedUrl => GetString("UpdateService_UntrustedUrl");
        /// <summary>
        /// Takes a whole number of seconds, not a TimeSpan.
        /// </summary>
        public static string DownloadStalled(int seconds) => Format("UpdateService_DownloadStalled_Format", seconds);
        public static string DownloadConnectionLost => GetString("UpdateService_DownloadConnectionLost");
        /// <summary>
        /// The installer's exit code is passed as an int and formatted under the UI culture.
        /// </summary>
        public static string InstallerFailed(int exitCode) => Format("UpdateService_InstallerFailed_Format", exitCode);
    }

    // ============ CaptureService: события OCR ============
    /// <summary>
    /// Сообщения модуля захвата и OCR.
    /// </summary>
    public static class Capture
    {
        /// <summary>
        /// The single limit is passed twice, as first and second argument, so AreaTooSmall(50)
        /// gives a format 50 and 50; AreaTooLarge does the same with its maximum.
        /// </summary>
        public static string AreaTooSmall(int min) => Format("CaptureService_AreaTooSmall", min, min);
        public static string AreaTooLarge(int max) => Format("CaptureService_AreaTooLarge", max, max);
        public static string AreaSaved(int width, int height) => Format("CaptureService_AreaSaved", width, height);
        /// <summary>
        /// SaveError, GeneralError, FrameError and OcrInitError each pass the caller's message as
        /// their only argument, with no blank check.
        /// </summary>
        public static string SaveError(string errorMessage) => Format("CaptureService_SaveError", errorMessage);
        public static string Started => GetString("CaptureService_Started");
        public static string Stopped => GetString("CaptureService_Stopped");
        public static string GeneralError(string errorMessage) => Format("CaptureService_GeneralError", errorMessage);
        public static string FrameError(string errorMessage) => Format("CaptureService_FrameError", errorMessage);
        public static string OcrInitError(string errorMessage) => Format("CaptureService_OcrInitError", errorMessage);
    }

    // ============ Core: сообщения статус-строки и помощников ядра ============
    public static class App
    {
        /// <summary>
        /// Текст сообщения о том, что на машине нет рантайма Windows App SDK нужной версии.
        /// </summary>
        /// <param name="version">Требуемая версия рантайма.</param>
        /// <param name="newLine">Перевод строки.</param>
        /// <param name="installerUrl">URL установщика рантайма для скачивания.</param>
        /// <param name="hresultHex">HRESULT в hex-формате.</param>
        public static string WindowsAppSdkMissing(string version, string newLine, string installerUrl, string hresultHex) =>
            Format("App_WindowsAppSdkMissing_Format", version, newLine, installerUrl, hresultHex);
    }

    /// <summary>
    /// Сообщения помощников ядра.
    /// </summary>
    public static class CoreHelpers
    {
        public static string InvalidBoundsPositive => GetString("CoreHelpers_InvalidBoundsPositive");
        /// <summary>
        /// The maximum dimension is the only argument; the other two bounds messages are fixed
        /// texts.
        /// </summary>
        public static string InvalidBoundsMaxDimension(int maxDimension) =>
            Format("CoreHelpers_InvalidBoundsMaxDimension_Format", maxDimension);
        public static string InvalidBoundsTotalArea => GetString("CoreHelpers_InvalidBoundsTotalArea");
    }

    public static class DialogHelper
    {
        /// <summary>
        /// Button captions for dialogs, read on every use, so a dialog built after SetLanguage
        /// shows the new language.
        /// </summary>
        public static string CloseButton => GetString("DialogHelper_CloseButton");
        public static string ConfirmButton => GetString("DialogHelper_ConfirmButton");
    }

    public static class UiHelpers
    {
        /// <summary>
        /// Fixed error texts for window subclassing, keyboard hooks, hotkey registration and
        /// dispatcher use; none takes an argument.
        /// </summary>
        public static string SetWindowSubclassFailed => GetString("UiHelpers_SetWindowSubclassFailed");
        public static string SetKeyboardHookFailed => GetString("UiHelpers_SetKeyboardHookFailed");
        public static string UnhookKeyboardHookFailed => GetString("UiHelpers_UnhookKeyboardHookFailed");
        public static string DispatcherQueueUiThreadOnly => GetString("UiHelpers_DispatcherQueueUiThreadOnly");
        public static string RegisterHotKeyFailed => GetString("UiHelpers_RegisterHotKeyFailed");
    }

    public static class FileLicenseStore
    {
        /// <summary>
        /// Fixed messages about the stored licence file; none takes details.
        /// </summary>
        public static string ReadIncomplete => GetString("FileLicenseStore_ReadIncomplete");
        public static string IntegrityViolation => GetString("FileLicenseStore_IntegrityViolation");
        public static string EmptyDeviceSecret => GetString("FileLicenseStore_EmptyDeviceSecret");
    }

    public static class SupabaseLicenseBackend
    {
        public static string InvalidKey => GetString("SupabaseLicenseBackend_InvalidKey");
        public static string AlreadyBound => GetString("SupabaseLicenseBackend_AlreadyBound");
        public static string MaxActivations => GetString("SupabaseLicenseBackend_MaxActivations");
    }

    // ============ Сообщения сервисов приложения ============
    public static class LicenseService
    {
        /// <summary>
        /// Both unbind helpers pass the error message unchanged, with no UnknownValue replacement.
        /// </summary>
        public static string UnbindServerError(string errorMessage) => Format("LicenseService_UnbindServerError_Format", errorMessage);
        public static string UnbindError(string errorMessage) => Format("LicenseService_UnbindError_Format", errorMessage);
        public static string DeviceUnbound => GetString("LicenseService_DeviceUnbound");
    }

    public static class FeedbackService
    {
        public static string SaveError => GetString("FeedbackService_SaveError");
        /// <summary>
        /// Error passes the message straight through, while SaveError is a fixed text without
        /// details.
        /// </summary>
        public static string Error(string errorMessage) => Format("FeedbackService_Error_Format", errorMessage);
    }

    public static class UiService
    {
        public static string RequiresLicense => GetString("UiService_RequiresLicense");
        public static string Start => GetString("UiService_Start");
        public static string Stop => GetString("UiService_Stop");
        public static string Settings => GetString("UiService_Settings");
        public static string Exit => GetString("UiService_Exit");
    }

    public static class OcrDebugLogger
    {
        /// <summary>
        /// The first two pass an error message. Input and Preprocessing take the image width and
        /// then the height.
        /// </summary>
        public static string LogError(string errorMessage) => Format("OcrDebugLogger_LogError", errorMessage);
        public static string EventError(string errorMessage) => Format("OcrDebugLogger_EventError", errorMessage);
        public static string Input(int width, int height) => Format("OcrDebugLogger_Input", width, height);
        public static string Preprocessing(int width, int height) => Format("OcrDebugLogger_Preprocessing", width, height);
        /// <summary>
        /// Extracted takes the recognised value, and Empty is the fixed text for no value.
        /// </summary>
        public static string Extracted(string value) => Format("OcrDebugLogger_Extracted", value);
        public static string Empty => GetString("OcrDebugLogger_Empty");
    }

    /// <summary>
    /// Диагностические сообщения захвата OCR.
    /// </summary>
    public static class CaptureServiceDebug
    {
        public static string DispatcherQueueError => GetString("CaptureService_DispatcherQueueError");
        public static string NumberDisappeared => GetString("CaptureService_NumberDisappeared");
        /// <summary>
        /// WasPrevious takes the earlier number as its only argument, and ShortRequires takes a
        /// frame count.
        /// </summary>
        public static string WasPrevious(string number) => Format("CaptureService_WasPrevious", number);
        public static string ShortRequires(int frames) => Format("CaptureService_ShortRequires", frames);
        public static string NewNumber => GetString("CaptureService_NewNumber");
        /// <summary>
        /// Three arguments in this order: the number, its length, and a lengthInfo text built by
        /// the caller.
        /// </summary>
        public static string NumberLength(string number, int length, string lengthInfo) => Format("CaptureService_NumberLength", number, length, lengthInfo);
        public static string DuplicateSkipped => GetString("CaptureService_DuplicateSkipped");
        public static string Stabilized => GetString("CaptureService_Stabilized");
        /// <summary>
        /// The number comes first and the frame count second.
        /// </summary>
        public static string StabilizedPrint(string number, int frames) => Format("CaptureService_StabilizedPrint", number, frames);
    }

    // ============ WizardWindow: «Подготовка к печати» ============
    public static class Wizard
    {
        public static string WindowTitle => GetString("Wizard_WindowTitle");
        /// <summary>
        /// The current step comes before the total, so step 2 of 5 is StepIndicator(2, 5).
        /// </summary>
        public static string StepIndicator(int current, int total) => Format("Wizard_StepIndicator", current, total);

        public static string WelcomeTitle => GetString("Wizard_Welcome_Title");
        public static string WelcomeMessage => GetString("Wizard_Welcome_Message");
        public static string RegistrationInfo => GetString("Wizard_Registration_Info");
        public static string RegistrationLinkText => GetString("Wizard_Registration_LinkText");
        public static string ButtonHaveKey => GetString("Wizard_Button_HaveKey");

        public static string ActivationTitle => GetString("Wizard_Activation_Title");
        public static string ActivationInstruction => GetString("Wizard_Activation_Instruction");
        public static string ActivationPlaceholder => GetString("Wizard_Activation_Placeholder");
        public static string ActivationButton => GetString("Wizard_Activation_Button");
        public static string StatusChecking => GetString("Wizard_Activation_Status_Checking");
        public static string StatusActivating => GetString("Wizard_Activation_Status_Activating");
        public static string StatusConnecting => GetString("Wizard_Activation_Status_Connecting");
        public static string StatusVerifying => GetString("Wizard_Activation_Status_Verifying");
        public static string StatusSuccess => GetString("Wizard_Activation_Status_Success");
        public static string ErrorEmpty => GetString("Wizard_Activation_Error_Empty");
        public static string ErrorInvalid => GetString("Wizard_Activation_Error_Invalid");

        public static string PrinterTitle => GetString("Wizard_Printer_Title");
        public static string PrinterInstruction => GetString("Wizard_Printer_Instruction");
        public static string PrinterHint => GetString("Wizard_Printer_Hint");
        public static string PrinterSelectPlaceholder => GetString("Wizard_Printer_SelectPlaceholder");
        public static string PrinterRefreshButton => GetString("Wizard_Printer_RefreshButton");
        public static string PrinterNoPrinters => GetString("Wizard_Printer_NoPrinters");

        public static string TestPrintTitle => GetString("Wizard_TestPrint_Title");
        public static string TestPrintInstruction => GetString("Wizard_TestPrint_Instruction");
        public static string TestPrintButton => GetString("Wizard_TestPrint_Button");
        public static string TestPrintPrinting => GetString("Wizard_TestPrint_Printing");
        public static string TestPrintSuccess => GetString("Wizard_TestPrint_Success");
        public static string TestPrintError => GetString("Wizard_TestPrint_Error");
        public static string TestPrintContinue => GetString("Wizard_TestPrint_Continue");

        public static string CaptureAreaTitle => GetString("Wizard_CaptureArea_Title");
        public static string CaptureAreaInstruction => GetString("Wizard_CaptureArea_Instruction");
        public static string CaptureAreaHint => GetString("Wizard_CaptureArea_Hint");
        public static string CaptureAreaButton => GetString("Wizard_CaptureArea_Button");
        /// <summary>
        /// Width and height are passed as integers. CaptureAreaSelectedSimple is the same message
        /// without sizes.
        /// </summary>
        public static string CaptureAreaSelected(int width, int height) => Format("Wizard_CaptureArea_Selected", width, height);
        public static string CaptureAreaSelectedSimple => GetString("Wizard_CaptureArea_Selected_Simple");
        public static string CaptureAreaNotSelected => GetString("Wizard_CaptureArea_NotSelected");
        // Статус в мастере подготовки к печати
        public static string CaptureAreaOcrSuccess(string value) => Format("Wizard_CaptureArea_OcrSuccess", value);
        /// <summary>
        /// The OCR test texts have no arguments except CaptureAreaOcrSuccess, which takes the
        /// recognised value.
        /// </summary>
        public static string CaptureAreaOcrError => GetString("Wizard_CaptureArea_OcrError");
        public static string CaptureAreaOcrTesting => GetString("Wizard_CaptureArea_OcrTesting");

        public static string CompletionTitle => GetString("Wizard_Completion_Title");
        public static string CompletionMessage => GetString("Wizard_Completion_Message");
        public static string CompletionSummaryLicense => GetString("Wizard_Completion_Summary_License");
        // {0} — имя выбранного принтера
        public static string CompletionSummaryPrinter(string printerName) => Format("Wizard_Completion_Summary_Printer", printerName);
        public static string CompletionSummaryArea => GetString("Wizard_Completion_Summary_Area");
        /// <summary>
        /// There is one fixed summary line per profile; only the printer summary takes an argument,
        /// the printer name.
        /// </summary>
        public static string CompletionSummaryOzonProfile => GetString("Wizard_Completion_Summary_OzonProfile");
        public static string CompletionSummaryYandexMarketProfile => GetString("Wizard_Completion_Summary_YandexMarketProfile");
        public static string CompletionSummaryWildberriesProfile => GetString("Wizard_Completion_Summary_WildberriesProfile");
        public static string CompletionHint => GetString("Wizard_Completion_Hint");

        /// <summary>
        /// Navigation captions shared by every wizard step.
        /// </summary>
        public static string ButtonNext => GetString("Wizard_Button_Next");
        public static string ButtonBack => GetString("Wizard_Button_Back");
        public static string ButtonFinish => GetString("Wizard_Button_Finish");
        public static string ButtonStart => GetString("Wizard_Button_Start");
    }

    // ============ Профиль OCR (шаг мастера и настройки) ============
    public static class Profile
    {
        /// <summary>
        /// Titles and descriptions come in pairs per profile; ComingSoon, CardTitle and the select
        /// texts stand on their own.
        /// </summary>
        public static string WizardTitle => GetString("Profile_Wizard_Title");
        public static string WizardInstruction => GetString("Profile_Wizard_Instruction");
        public static string ManualTitle => GetString("Profile_Manual_Title");
        public static string ManualDescription => GetString("Profile_Manual_Description");
        public static string WildberriesTitle => GetString("Profile_Wildberries_Title");
        public static string WildberriesDescription => GetString("Profile_Wildberries_Description");
        public static string OzonTitle => GetString("Profile_Ozon_Title");
        public static string OzonDescription => GetString("Profile_Ozon_Description");
        public static string YandexMarketTitle => GetString("Profile_YandexMarket_Title");
        public static string YandexMarketDescription => GetString("Profile_YandexMarket_Description");
        public static string ComingSoon => GetString("Profile_ComingSoon");
        public static string CardTitle => GetString("Profile_Card_Title");
        public static string SelectPlaceholder => GetString("Profile_SelectPlaceholder");
        public static string SelectRequiredStatus => GetString("Profile_SelectRequiredStatus");
    }

    /// <summary>
    /// Статусы и сообщения WB-мониторинга.
    /// </summary>
    public static class WbMonitor
    {
        /// <summary>
        /// Status texts for WB monitoring; the section names below are separate keys, one per menu
        /// section.
        /// </summary>
        public static string StatusSearching => GetString("WbMonitor_StatusSearching");
        public static string StatusConnected => GetString("WbMonitor_StatusConnected");
        public static string StatusNotFound => GetString("WbMonitor_StatusNotFound");
        public static string StatusError => GetString("WbMonitor_StatusError");
        public static string StatusTooManyErrors => GetString("WbMonitor_StatusTooManyErrors");
        public static string StatusMonitoring => GetString("WbMonitor_StatusMonitoring");
        public static string StatusStopped => GetString("WbMonitor_StatusStopped");
        public static string AutoStartLabel => GetString("WbMonitor_AutoStartLabel");
        public static string CellFound => GetString("WbMonitor_CellFound");
        public static string CellNotFound => GetString("WbMonitor_CellNotFound");
        public static string StatusWbNotRunning => GetString("WbMonitor_StatusWbNotRunning");
        public static string StatusWbMinimized => GetString("WbMonitor_StatusWbMinimized");
        public static string StatusWbNotForeground => GetString("WbMonitor_StatusWbNotForeground");
        public static string StatusWbReady => GetString("WbMonitor_StatusWbReady");
        public static string StatusWbNotInAcceptance => GetString("WbMonitor_StatusWbNotInAcceptance");
        public static string StatusWbSectionUnknown => GetString("WbMonitor_StatusWbSectionUnknown");
        /// <summary>
        /// Названия разделов меню WB.
        /// </summary>
        public static string SectionAcceptance => GetString("WbMonitor_SectionAcceptance");
        public static string SectionDelivery => GetString("WbMonitor_SectionDelivery");
        public static string SectionReturns => GetString("WbMonitor_SectionReturns");
        public static string SectionParcels => GetString("WbMonitor_SectionParcels");
        public static string SectionCourier => GetString("WbMonitor_SectionCourier");
        public static string SectionMarketplaceBox => GetString("WbMonitor_SectionMarketplaceBox");
        public static string SectionSearch => GetString("WbMonitor_SectionSearch");
        public static string SectionMore => GetString("WbMonitor_SectionMore");
        /// <summary>
        /// Unlike the helpers above, these use string.Format without a culture, so the thread's
        /// current culture applies; since the arguments are strings, nothing in them changes. A
        /// missing key becomes the format text, and the argument is then not shown.
        /// </summary>
        public static string StatusWbInSection(string sectionName) => string.Format(GetString("WbMonitor_StatusWbInSection"), sectionName);
        /// <summary>
        /// PrintSuppressed and AlreadyAccepted take the cell text, and NotAcceptance takes a status
        /// text.
        /// </summary>
        public static string PrintSuppressed(string cell) => string.Format(GetString("WbMonitor_PrintSuppressed"), cell);
        public static string AlreadyAccepted(string cell) => string.Format(GetString("WbMonitor_AlreadyAccepted"), cell);
        public static string NotAcceptance(string status) => string.Format(GetString("WbMonitor_NotAcceptance"), status);
        public static string ScanIgnored => GetString("WbMonitor_ScanIgnored");
        public static string CourierReturn => GetString("WbMonitor_CourierReturn");
        /// <summary>
        /// Takes a section name, for example one of the Section properties above.
        /// </summary>
        public static string OtherSection(string section) => string.Format(GetString("WbMonitor_OtherSection"), section);
    }

    /// <summary>
    /// Статусы OZON-мониторинга.
    /// </summary>
    public static class OzonMonitor
    {
        /// <summary>
        /// Each ForBrowser variant takes the browser name as its single argument and formats it
        /// under the UI culture.
        /// </summary>
        public static string AutoStartLabel => GetString("OzonMonitor_AutoStartLabel");
        public static string StatusSupported => GetString("OzonMonitor_StatusSupported");
        public static string StatusLaunching => GetString("OzonMonitor_StatusLaunching");
        public static string StatusLaunchingForBrowser(string browserName) => Format("OzonMonitor_StatusLaunchingForBrowser", browserName);
        public static string StatusBrowserNotDetected => GetString("OzonMonitor_StatusBrowserNotDetected");
        public static string StatusExtensionMissing => GetString("OzonMonitor_StatusExtensionMissing");
        public static string StatusSupportedBrowserNotFound => GetString("OzonMonitor_StatusSupportedBrowserNotFound");
        public static string StatusExtensionMissingForBrowser(string browserName) => Format("OzonMonitor_StatusExtensionMissingForBrowser", browserName);
        public static string StatusLegacyExtensionInstalled => GetString("OzonMonitor_StatusLegacyExtensionInstalled");
        public static string StatusLegacyExtensionInstalledForBrowser(string browserName) => Format("OzonMonitor_StatusLegacyExtensionInstalledForBrowser", browserName);
        public static string StatusExtensionOutdatedForBrowser(string browserName) => Format("OzonMonitor_StatusExtensionOutdatedForBrowser", browserName);
        public static string StatusExtensionInstalled => GetString("OzonMonitor_StatusExtensionInstalled");
        public static string StatusExtensionInstalledForBrowser(string browserName) => Format("OzonMonitor_StatusExtensionInstalledForBrowser", browserName);
        public static string StatusStoreNotConfigured => GetString("OzonMonitor_StatusStoreNotConfigured");
        public static string StatusStoreNotConfiguredForBrowser(string browserName) => Format("OzonMonitor_StatusStoreNotConfiguredForBrowser", browserName);
        public static string StatusOzonMinimized => GetString("OzonMonitor_StatusOzonMinimized");
        public static string StatusOzonTabInactive => GetString("OzonMonitor_StatusOzonTabInactive");
        public static string StatusNotInReceiving => GetString("OzonMonitor_StatusNotInReceiving");
        public static string StatusReady => GetString("OzonMonitor_StatusReady");
        public static string StatusMonitoring => GetString("OzonMonitor_StatusMonitoring");
        public static string StatusStopped => GetString("OzonMonitor_StatusStopped");
        public static string CellFound => GetString("OzonMonitor_CellFound");
        public static string InstallUserscriptButton => GetString("OzonMonitor_InstallUserscriptButton");
        public static string InstallExtensionForBrowser(string browserName) => Format("OzonMonitor_InstallExtensionForBrowser", browserName);
        public static string InstallHint => GetString("OzonMonitor_InstallHint");
        public static string InstallHintForBrowser(string browserName) => Format("OzonMonitor_InstallHintForBrowser", browserName);
        /// <summary>
        /// The generic bridge error has no argument and neither does StatusBridgeError; details are
        /// not part of either text.
        /// </summary>
        public static string StatusBridgeErrorGeneric => GetString("OzonMonitor_StatusBridgeErrorGeneric");
        public static string StatusBridgeError => GetString("OzonMonitor_StatusBridgeError");
    }

    /// <summary>
    /// Статусы bridge-мониторинга для маркетплейса: маркетплейс-специфичный ключ,
    /// а при его отсутствии — эталонный ключ OZON-мониторинга (<see cref="OzonMonitor"/>).
    /// </summary>
    public sealed class BridgeMonitorStrings
    {
        /// <summary>
        /// The first part of every marketplace-specific key, joined to the member name by an
        /// underscore.
        /// </summary>
        private readonly string _prefix;
        /// <summary>
        /// The constructor is internal, so code outside the assembly gets instances from
        /// BridgeMonitor.ForMarketplace.
        /// </summary>
        internal BridgeMonitorStrings(string prefix) => _prefix = prefix;

        /// <summary>
        /// Ключ маркетплейс-варианта, при его отсутствии — эталонный ключ OZON-мониторинга.
        /// </summary>
        private string S(string name)
        {
            // With prefix YandexMonitor and name StatusReady, the lookup is
            // YandexMonitor_StatusReady; when it is missing, the text comes from
            // OzonMonitor_StatusReady.
            var specific = _prefix + "_" + name;
            var value = Messages.GetString(specific);
            // GetString returns its input when nothing is found, so equality with the specific key
            // marks a miss. For the OzonMonitor prefix both keys are the same, so a miss looks the
            // key up twice and returns OzonMonitor_ plus the name.
            return string.Equals(value, specific, StringComparison.Ordinal) ? GetString("OzonMonitor_" + name) : value;
        }

        /// <summary>
        /// Formats the resolved text under CurrentUICulture, as the static Format helper does.
        /// </summary>
        private string F(string name, params object[] args) =>
            string.Format(System.Globalization.CultureInfo.CurrentUICulture, S(name), args);

        public string AutoStartLabel => S("AutoStartLabel");
        public string StatusSupported => S("StatusSupported");
        public string StatusLaunching => S("StatusLaunching");
        public string StatusLaunchingForBrowser(string browserName) => F("StatusLaunchingForBrowser", browserName);
        public string StatusBrowserNotDetected => S("StatusBrowserNotDetected");
        public string StatusExtensionMissing => S("StatusExtensionMissing");
        public string StatusSupportedBrowserNotFound => S("StatusSupportedBrowserNotFound");
        public string StatusExtensionMissingForBrowser(string browserName) => F("StatusExtensionMissingForBrowser", browserName);
        public string StatusLegacyExtensionInstalled => S("StatusLegacyExtensionInstalled");
        public string StatusLegacyExtensionInstalledForBrowser(string browserName) => F("StatusLegacyExtensionInstalledForBrowser", browserName);
        public string StatusExtensionOutdatedForBrowser(string browserName) => F("StatusExtensionOutdatedForBrowser", browserName);
        /// <summary>
        /// These two and the shelf statuses have no counterpart in the OzonMonitor class, yet they
        /// still fall back to OzonMonitor_ keys of the same name.
        /// </summary>
        public string StatusExtensionDisabledForBrowser(string browserName) => F("StatusExtensionDisabledForBrowser", browserName);
        public string StatusExtensionAwaitingPermissionsForBrowser(string browserName) => F("StatusExtensionAwaitingPermissionsForBrowser", browserName);
        public string StatusExtensionInstalled => S("StatusExtensionInstalled");
        public string StatusExtensionInstalledForBrowser(string browserName) => F("StatusExtensionInstalledForBrowser", browserName);
        public string StatusStoreNotConfigured => S("StatusStoreNotConfigured");
        public string StatusStoreNotConfiguredForBrowser(string browserName) => F("StatusStoreNotConfiguredForBrowser", browserName);
        public string StatusOzonMinimized => S("StatusOzonMinimized");
        public string StatusOzonTabInactive => S("StatusOzonTabInactive");
        public string StatusNotInReceiving => S("StatusNotInReceiving");
        public string StatusReady => S("StatusReady");
        public string StatusMonitoring => S("StatusMonitoring");
        public string StatusStopped => S("StatusStopped");
        public string CellFound => S("CellFound");
        public string StatusShelfReady => S("StatusShelfReady");
        public string StatusShelfMonitoring => S("StatusShelfMonitoring");
        /// <summary>
        /// Two arguments: the browser name first, then the version text.
        /// </summary>
        public string StatusShelfExtensionOutdatedForBrowser(string browserName, string version) =>
            F("StatusShelfExtensionOutdatedForBrowser", browserName, version);
        public string InstallUserscriptButton => S("InstallUserscriptButton");
        public string InstallExtensionForBrowser(string browserName) => F("InstallExtensionForBrowser", browserName);
        public string InstallHint => S("InstallHint");
        public string InstallHintForBrowser(string browserName) => F("InstallHintForBrowser", browserName);
        public string StatusBridgeErrorGeneric => S("StatusBridgeErrorGeneric");
        public string StatusBridgeError => S("StatusBridgeError");
    }

    public static class BridgeMonitor
    {
        /// <summary>
        /// Строки bridge-мониторинга для маркетплейса: "yandex" — Яндекс Маркет, иначе — Ozon.
        /// </summary>
        public static BridgeMonitorStrings ForMarketplace(string marketplace) =>
            string.Equals(marketplace, "yandex", StringComparison.OrdinalIgnoreCase) ? s_yandex : s_ozon;
        /// <summary>
        /// A plain GetString lookup of a YandexMonitor_ key, with no fallback to an OzonMonitor_
        /// key.
        /// </summary>
        public static string YandexPermissionRequired => GetString("YandexMonitor_StatusPermissionRequired");

        /// <summary>
        /// Both instances are made once at type initialisation and shared. ForMarketplace returns
        /// the same object for every call, and null or any value other than yandex, in any letter
        /// case, gets this one.
        /// </summary>
        private static readonly BridgeMonitorStrings s_ozon = new BridgeMonitorStrings("OzonMonitor");
        private static readonly BridgeMonitorStrings s_yandex = new BridgeMonitorStrings("YandexMonitor");
    }
}
