/*
 * Looks up every user-facing string of the app in the packaged .resw resources by key, using one
 * ResourceManager, ResourceContext and Resources map that all lookups share and that are created
 * on first use. The members are grouped into nested classes by the screen or service that shows
 * them, and each calls GetString for plain text or Format for text with arguments. Nothing is
 * cached, so every read reflects the language last set through SetLanguage. GetString tries the
 * key as given, then with dots turned into slashes, and finally returns the key itself, so a
 * missing translation shows its key instead of throwing. BridgeMonitorStrings adds a
 * per-marketplace layer whose prefixed keys fall back to the base monitor keys.
 */
using System;
using System.Globalization;
using pridevio.Licensing;
using Microsoft.Windows.ApplicationModel.Resources;

namespace pridevio.Helpers;

/// <summary>
/// Static entry point for localized text; the nested classes reach its private GetString, Format
/// and unknown-value helpers, which C# allows for nested types.
/// </summary>
public static class Messages
{
    /// <summary>
    /// Backing field for the lazy ResourceManager property; stays null until the first lookup and
    /// is assigned only if construction returns, so a failed construction is retried on the next
    /// lookup.
    /// </summary>
    private static ResourceManager? _resourceManager;
    /// <summary>
    /// Holds the one context whose Language qualifier SetLanguage changes; every lookup passes this
    /// same instance, so the chosen language applies to all later reads.
    /// </summary>
    private static ResourceContext? _resourceContext;
    /// <summary>
    /// Caches the "Resources" subtree of the main map; like the other two fields it is filled at
    /// most once per successful creation and never reset.
    /// </summary>
    private static ResourceMap? _resourceMap;

    /// <summary>
    /// Created on first access through the ??= operator; if the constructor throws, the exception
    /// reaches the caller (TryGetString or SetLanguage) and the field stays null.
    /// </summary>
    private static ResourceManager ResourceManager
        => _resourceManager ??= OperatingSystem.IsWindows() ? new ResourceManager() : throw new PlatformNotSupportedException();

    /// <summary>
    /// Caching matters here: if a new context were created per lookup, the Language qualifier set
    /// by SetLanguage would be lost and every string would come back in the default language.
    /// </summary>
    private static ResourceContext ResourceContext
        => _resourceContext ??= ResourceManager.CreateResourceContext();

    /// <summary>
    /// Keys are resolved relative to the "Resources" subtree, so callers pass bare names such as
    /// "Common_UnknownValue" without a path prefix.
    /// </summary>
    private static ResourceMap ResourceMap
        => _resourceMap ??= ResourceManager.MainResourceMap.GetSubtree("Resources");

    /// <summary>
    /// Changes the language used by all later lookups, including properties read after this call;
    /// strings already returned to callers keep the text they had. It must run before the UI reads
    /// its texts for them to appear in the new language.
    /// </summary>
    public static void SetLanguage(string languageTag)
    {
        try
        {
            // Writing the qualifier may throw for an unsupported tag or when resources are
            // unavailable; the catch leaves the context with whatever language it had before,
            // which on a fresh context is the system default.
            ResourceContext.QualifierValues["Language"] = languageTag;
        }
        catch
        {
            // Fallback остаётся дефолтный язык, если тег некорректен.
        }
    }

    /// <summary>
    /// Public pass-through to GetString for keys not covered by a named property; on a miss the key
    /// itself comes back, never null or an empty string.
    /// </summary>
    public static string Translate(string key) => GetString(key);

    /// <summary>
    /// Public pass-through to Format; the args are applied with CurrentUICulture, and a missing key
    /// yields the key text used as the format string.
    /// </summary>
    public static string TranslateFormat(string key, params object[] args) => Format(key, args);

    // ==================== Helper методы ====================

    /// <summary>
    /// Получить строку из RESW по ключу
    /// </summary>
    private static string GetString(string key)
    {
        // Пробуем напрямую
        var value = TryGetString(key);
        // TryGetString already maps blank values to null, so this check only separates a hit from
        // a miss.
        if (!string.IsNullOrEmpty(value))
        {
            return value;
        }

        // Пробуем со слешем вместо точки (если пришел Section.Property)
        if (key.Contains('.'))
        {
            // Second attempt for property-style keys:
            // "LicenseActivationDialog_DeactivateButton.Text" is retried as
            // "LicenseActivationDialog_DeactivateButton/Text", the path form under which WinUI
            // resource maps store x:Uid property entries.
            value = TryGetString(key.Replace('.', '/'));
            if (!string.IsNullOrEmpty(value))
            {
                return value;
            }
        }

        // Final fallback: the key is returned unchanged, so a missing translation is visible in
        // the UI as its key. BridgeMonitorStrings.S relies on this exact return to detect a miss.
        return key;
    }

    /// <summary>
    /// Форматировать строку с аргументами
    /// </summary>
    private static string Format(string key, params object[] args)
    {
        // The format string comes through the same lookup chain, so a missing key becomes its own
        // format string; a key without braces then formats to itself and the args are ignored.
        var format = GetString(key);
        // Numbers in args are formatted by the UI culture, and a null element of args prints as
        // empty text. string.Format throws FormatException if the looked-up text refers to an
        // index beyond args.Length or has unbalanced braces.
        return string.Format(CultureInfo.CurrentUICulture, format, args);
    }

    // ==================== Переиспользуемые строки ====================

    private static string UnknownValue => GetString("Common_UnknownValue");
    /// <summary>
    /// Shared placeholder for dates that are not known; like UnknownValue it is looked up on every
    /// read, so it follows the current language.
    /// </summary>
    private static string UnknownDate => GetString("Common_UnknownDate");

    // ==================== Лицензия ====================

    public static string LicenseActivating => GetString("Messages_LicenseActivating");
    /// <summary>
    /// The license texts below are all plain lookups; each read goes through GetString again, so
    /// none of them hold a stale language.
    /// </summary>
    public static string LicenseVerifying => GetString("Messages_LicenseVerifying");
    public static string LicenseNotFound => GetString("Messages_LicenseNotFound");
    public static string LicenseInvalid => GetString("Messages_LicenseInvalid");
    public static string LicenseExpired => GetString("Messages_LicenseExpired");

    public static string LicenseDisabled => GetString("Messages_LicenseDisabled");
    public static string LicenseTimeShift => GetString("Messages_LicenseTimeShift");

    /// <summary>
    /// A null expiry picks the plain expired message instead of formatting; otherwise the date
    /// passed through LicenseClock.ToLocal is printed with the short date pattern "d" of the
    /// current culture and placed in the format.
    /// </summary>
    public static string LicenseExpiredOn(DateTime? expiresAt)
        => expiresAt is null
            ? LicenseExpired
            : Format("Messages_LicenseExpiredOn_Format",
                LicenseClock.ToLocal(expiresAt.Value).ToString("d"));

    /// <summary>
    /// Further fixed license and network texts; each returns its key when the resource is missing.
    /// </summary>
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
    /// Сообщение об успешной активации лицензии
    /// </summary>
    public static string LicenseActivated(DateTime? expiration)
    {
        // A known expiration is printed with the UI culture's short date pattern; a null one is
        // replaced by the unknown-date text, so the format always receives exactly one argument.
        var displayDate = expiration.HasValue
            ? LicenseClock.ToLocal(expiration.Value).ToString("d", CultureInfo.CurrentUICulture)
            : UnknownDate;
        return Format("Messages_LicenseActivated_Format", displayDate);
    }

    /// <summary>
    /// Сообщение о загруженной лицензии
    /// </summary>
    public static string LicenseLoaded(int? remainingDays)
    {
        // The day count is printed with the UI culture, so 30 becomes "30" and 0 becomes "0"; only
        // null is replaced by the unknown-value text.
        var displayDays = remainingDays?.ToString(CultureInfo.CurrentUICulture) ?? UnknownValue;
        return Format("Messages_LicenseLoaded_Format", displayDays);
    }

    /// <summary>
    /// Сообщение о валидной лицензии
    /// </summary>
    public static string LicenseValid(int? remainingDays)
    {
        // Same null handling as LicenseLoaded: a missing count becomes the unknown-value text, and
        // any number, including zero or a negative one, is printed as is.
        var displayDays = remainingDays?.ToString(CultureInfo.CurrentUICulture) ?? UnknownValue;
        return Format("Messages_LicenseValid_Format", displayDays);
    }

    /// <summary>
    /// Лицензия отозвана
    /// </summary>
    public static string LicenseRevoked(string reason)
    {
        // A null, empty or whitespace-only reason selects a separate plain key with no
        // placeholder, so the message never shows an empty slot where the reason would go.
        if (!string.IsNullOrWhiteSpace(reason))
        {
            return Format("Messages_LicenseRevoked_Format", reason);
        }

        return GetString("Messages_LicenseRevokedPlain");
    }

    /// <summary>
    /// Лицензия недействительна с деталями
    /// </summary>
    public static string LicenseInvalidWithDetails(string details)
    {
        // Blank details are replaced by the unknown-value text before formatting; non-blank
        // details are passed through unchanged, including surrounding spaces.
        var displayDetails = string.IsNullOrWhiteSpace(details) ? UnknownValue : details;
        return Format("Messages_LicenseInvalidWithDetails_Format", displayDetails);
    }

    /// <summary>
    /// Ошибка сохранения лицензии
    /// </summary>
    public static string LicenseSaveError(string error)
    {
        // Blank error text becomes the unknown-value text, so the formatted message always carries
        // a value in its placeholder.
        var displayError = string.IsNullOrWhiteSpace(error) ? UnknownValue : error;
        return Format("Messages_LicenseSaveError_Format", displayError);
    }

    /// <summary>
    /// Ошибка чтения лицензии
    /// </summary>
    public static string LicenseReadError(string error)
    {
        // Same substitution rule as LicenseSaveError, applied to read failures.
        var displayError = string.IsNullOrWhiteSpace(error) ? UnknownValue : error;
        return Format("Messages_LicenseReadError_Format", displayError);
    }

    // ==================== Обновления ====================

    /// <summary>
    /// Проверка обновлений
    /// </summary>
    public static string UpdateChecking => GetString("Messages_UpdateChecking");

    /// <summary>
    /// Обновлений нет
    /// </summary>
    public static string UpdateNotAvailable => GetString("Messages_UpdateNotAvailable");

    /// <summary>
    /// Доступно обновление
    /// </summary>
    public static string UpdateAvailable(string version)
    {
        // A blank version string is shown as the unknown-value text rather than leaving the
        // placeholder empty.
        var displayVersion = string.IsNullOrWhiteSpace(version) ? UnknownValue : version;
        return Format("Messages_UpdateAvailable_Format", displayVersion);
    }

    /// <summary>
    /// Ошибка обновления
    /// </summary>
    public static string UpdateError(string error)
    {
        // Blank error text is replaced by the unknown-value text before formatting, the same rule
        // used by the license error messages.
        var displayError = string.IsNullOrWhiteSpace(error) ? UnknownValue : error;
        return Format("Messages_UpdateError_Format", displayError);
    }

    /// <summary>
    /// Single point of contact with the resource system: returns the text for one exact key, or
    /// null when the key is missing, the value is blank, or the lookup throws. Because the lazy
    /// properties are read inside the try, a failure to create the manager, context or map also
    /// ends here as null.
    /// </summary>
    internal static string? TryGetString(string resourceKey)
    {
        try
        {
            // Resolves the candidate for the current context, so the result reflects the Language
            // qualifier set by SetLanguage; the ?. turns a null candidate into a null value.
            var value = ResourceMap.GetValue(resourceKey, ResourceContext)?.ValueAsString;
            // A value that is empty or only whitespace counts as missing, so GetString moves on to
            // the slash form or the key itself.
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }
        catch
        {
            // В unpackaged/CLI-запусках WinUI-ресурсы могут быть недоступны.
        }

        // Null is the miss signal that GetString checks before trying its fallbacks.
        return null;
    }

    /// <summary>
    /// Texts of the license activation dialog; every member is a plain lookup except
    /// ErrorUnbindFailed, which formats an error message.
    /// </summary>
    public static class LicenseDialog
    {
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
        /// This key uses the dotted property form, so it normally resolves through the slash retry
        /// in GetString.
        /// </summary>
        public static string ButtonUnbindLicense => GetString("LicenseActivationDialog_DeactivateButton.Text");
        public static string MessageUnboundEnterKey => GetString("LicenseActivationDialog_Message_UnboundEnterKey");
        public static string ErrorUnbindFailedGeneric => GetString("LicenseActivationDialog_Error_UnbindFailedGeneric");
        public static string ButtonClose => GetString("LicenseActivationDialog_Button_Close");
        public static string ErrorRequiresActivation => GetString("LicenseActivationDialog_Error_RequiresActivation");
        public static string ErrorInvalidLicenseEnterNew => GetString("LicenseActivationDialog_Error_InvalidLicenseEnterNew");
        public static string ErrorDeviceMismatch => GetString("LicenseActivationDialog_Error_DeviceMismatch");

        /// <summary>
        /// A blank error message is replaced by the unknown-value text, so the format always
        /// receives one non-empty argument.
        /// </summary>
        public static string ErrorUnbindFailed(string errorMessage)
        {
            var displayError = string.IsNullOrWhiteSpace(errorMessage) ? UnknownValue : errorMessage;
            return Format("LicenseActivationDialog_Error_UnbindFailed_Format", displayError);
        }
    }

    /// <summary>
    /// Display names for the printer settings label sizes; the member names carry the millimetre
    /// size but the shown text comes from resources.
    /// </summary>
    public static class LabelSizes
    {
        public static string Size_30x20 => GetString("PrinterSettings_LabelSize_30x20");
        public static string Size_40x30 => GetString("PrinterSettings_LabelSize_40x30");
        public static string Size_40x40 => GetString("PrinterSettings_LabelSize_40x40");
        public static string Size_58x40 => GetString("PrinterSettings_LabelSize_58x40");
        public static string SizeCustom => GetString("PrinterSettings_LabelSize_Custom");
    }

    /// <summary>
    /// Texts for the print service: per-number results, input validation errors, printer errors and
    /// test print messages.
    /// </summary>
    public static class Print
    {
        // === Пропуск пустых номеров ===
        public static string EmptyNumberSkipped => GetString("PrintService_EmptyNumberSkipped");

        // === Результаты печати ===
        public static string PrintCompleted(string number) =>
            Format("PrintService_PrintCompleted", number);

        /// <summary>
        /// The number is passed as {0} and the error as {1}; the order must match the placeholders
        /// in the resource text.
        /// </summary>
        public static string PrintError(string number, string error) =>
            Format("PrintService_PrintError", number, error);

        // === Ошибки валидации ===
        public static string NoPrinterSelected => GetString("PrintService_NoPrinterSelected");
        public static string EmptyNumber => GetString("PrintService_EmptyNumber");
        public static string InvalidFormat => GetString("PrintService_InvalidFormat");
        public static string OnlyOneDashAllowed => GetString("PrintService_OnlyOneDashAllowed");
        public static string OnlyDigitsAndDash => GetString("PrintService_OnlyDigitsAndDash");
        public static string FirstPartRange => GetString("PrintService_FirstPartRange");
        public static string SecondPartRange => GetString("PrintService_SecondPartRange");
        /// <summary>
        /// min and max are passed after the number, so the resource text sees them as {1} and {2};
        /// all three are printed with the UI culture.
        /// </summary>
        public static string NumberOutOfRange(int number, int min, int max) =>
            Format("PrintService_NumberOutOfRange_Format", number, min, max);

        // === Ошибки принтера ===
        public static string PrinterUnavailable(string printerName) =>
            Format("PrintService_PrinterUnavailable_Format", printerName);

        /// <summary>
        /// Both sizes are whole millimetres here, while PaperSizeFormat below takes fractional
        /// sizes and rounds them.
        /// </summary>
        public static string PaperSizeUnsupported(int widthMm, int heightMm, string fallbackSize) =>
            Format("PrintService_PaperSizeUnsupported_Format", widthMm, heightMm, fallbackSize);

        /// <summary>
        /// Widths and heights are rounded to one decimal before formatting with the default
        /// midpoint rule, which rounds to even: 57.96 becomes 58 and 40.25 becomes 40.2.
        /// </summary>
        public static string PaperSizeFormat(double widthMm, double heightMm, string paperName) =>
            Format("PrintService_PaperSizeFormat", Math.Round(widthMm, 1), Math.Round(heightMm, 1), paperName);

        // === Тестовая печать ===
        public static string TestPrintSent => GetString("PrintService_TestPrintSent");
        public static string PrintErrorSimple => GetString("PrintService_PrintError_Simple");
    }

    /// <summary>
    /// Texts for checking, downloading and installing updates; messages with an argument format it
    /// into a resource template.
    /// </summary>
    public static class Update
    {
        public static string CheckFailed => GetString("UpdateService_CheckFailed");
        public static string ConnectionProblem => GetString("UpdateService_ConnectionProblem");
        public static string TimeoutResponse => GetString("UpdateService_TimeoutResponse");
        public static string GeneralError => GetString("UpdateService_GeneralError");
        public static string FailedOpenDownload(string errorMessage) =>
            Format("UpdateService_FailedOpenDownload", errorMessage);

        public static string UrlNotFound => GetString("UpdateService_UrlNotFound");
        public static string Downloading => GetString("UpdateService_Downloading");
        public static string EmptyFile => GetString("UpdateService_EmptyFile");
        public static string LaunchingInstaller => GetString("UpdateService_LaunchingInstaller");
        public static string UpdateStarted => GetString("UpdateService_UpdateStarted");
        public static string InstallError(string errorMessage) =>
            Format("UpdateService_InstallError_Format", errorMessage);

        public static string FileTooLarge(long actualMb, long maxMb) =>
            Format("UpdateService_FileTooLarge_Format", actualMb, maxMb);

        public static string ChecksumMismatch => GetString("UpdateService_ChecksumMismatch");
        public static string UntrustedUrl => GetString("UpdateService_UntrustedUrl");
        /// <summary>
        /// The stall time is passed as a whole number of seconds and printed with the UI culture.
        /// </summary>
        public static string DownloadStalled(int seconds) =>
            Format("UpdateService_DownloadStalled_Format", seconds);

        public static string DownloadConnectionLost => GetString("UpdateService_DownloadConnectionLost");
        /// <summary>
        /// The installer's exit code is shown as a plain integer; negative codes keep their minus
        /// sign.
        /// </summary>
        public static string InstallerFailed(int exitCode) =>
            Format("UpdateService_InstallerFailed_Format", exitCode);
    }

    /// <summary>
    /// Texts for the capture area setup and the capture loop.
    /// </summary>
    public static class Capture
    {
        // === Область захвата ===
        public static string AreaTooSmall(int min) =>
            Format("CaptureService_AreaTooSmall", min, min);

        /// <summary>
        /// The same max is passed as both {0} and {1} so the resource text can show the limit in
        /// two places; AreaTooSmall does the same with min.
        /// </summary>
        public static string AreaTooLarge(int max) =>
            Format("CaptureService_AreaTooLarge", max, max);

        /// <summary>
        /// Width is {0} and height is {1}; callers must pass them in that order.
        /// </summary>
        public static string AreaSaved(int width, int height) =>
            Format("CaptureService_AreaSaved", width, height);

        public static string SaveError(string errorMessage) =>
            Format("CaptureService_SaveError", errorMessage);

        // === Захват ===
        public static string Started => GetString("CaptureService_Started");
        public static string Stopped => GetString("CaptureService_Stopped");
        public static string GeneralError(string errorMessage) =>
            Format("CaptureService_GeneralError", errorMessage);

        public static string FrameError(string errorMessage) =>
            Format("CaptureService_FrameError", errorMessage);

        public static string OcrInitError(string errorMessage) =>
            Format("CaptureService_OcrInitError", errorMessage);
    }

    /// <summary>
    /// Startup text shown when the Windows App SDK runtime is missing.
    /// </summary>
    public static class App
    {
        /// <summary>
        /// The line break, installer link and HRESULT text are passed in as arguments {1} to {3},
        /// so the resource template holds only placeholders for them and the caller decides their
        /// exact form.
        /// </summary>
        public static string WindowsAppSdkMissing(string version, string newLine, string installerUrl,
            string hresultHex) =>
            Format("App_WindowsAppSdkMissing_Format", version, newLine, installerUrl, hresultHex);
    }

    /// <summary>
    /// Validation texts for screen bounds; only the maximum dimension message takes a value.
    /// </summary>
    public static class CoreHelpers
    {
        public static string InvalidBoundsPositive => GetString("CoreHelpers_InvalidBoundsPositive");

        /// <summary>
        /// The limit is printed with the UI culture, so a large value may include group separators.
        /// </summary>
        public static string InvalidBoundsMaxDimension(int maxDimension) =>
            Format("CoreHelpers_InvalidBoundsMaxDimension_Format", maxDimension);

        public static string InvalidBoundsTotalArea => GetString("CoreHelpers_InvalidBoundsTotalArea");
    }

    /// <summary>
    /// Shared button captions for dialogs.
    /// </summary>
    public static class DialogHelper
    {
        public static string CloseButton => GetString("DialogHelper_CloseButton");
        public static string ConfirmButton => GetString("DialogHelper_ConfirmButton");
    }

    /// <summary>
    /// Failure texts for window subclassing, keyboard hooks, hot keys and dispatcher use.
    /// </summary>
    public static class UiHelpers
    {
        // === UiHelpers ===
        public static string SetWindowSubclassFailed => GetString("UiHelpers_SetWindowSubclassFailed");
        public static string SetKeyboardHookFailed => GetString("UiHelpers_SetKeyboardHookFailed");
        public static string UnhookKeyboardHookFailed => GetString("UiHelpers_UnhookKeyboardHookFailed");
        public static string DispatcherQueueUiThreadOnly => GetString("UiHelpers_DispatcherQueueUiThreadOnly");
        public static string RegisterHotKeyFailed => GetString("UiHelpers_RegisterHotKeyFailed");
    }

    /// <summary>
    /// Texts raised when reading or checking the stored license file fails.
    /// </summary>
    public static class FileLicenseStore
    {
        // === FileLicenseStore ===
        public static string ReadIncomplete => GetString("FileLicenseStore_ReadIncomplete");
        public static string IntegrityViolation => GetString("FileLicenseStore_IntegrityViolation");
        public static string EmptyDeviceSecret => GetString("FileLicenseStore_EmptyDeviceSecret");
    }

    /// <summary>
    /// Texts for the license server's activation answers: invalid key, already bound, and
    /// activation limit reached.
    /// </summary>
    public static class SupabaseLicenseBackend
    {
        // === SupabaseLicenseBackend ===
        public static string InvalidKey => GetString("SupabaseLicenseBackend_InvalidKey");
        public static string AlreadyBound => GetString("SupabaseLicenseBackend_AlreadyBound");
        public static string MaxActivations => GetString("SupabaseLicenseBackend_MaxActivations");
    }

    /// <summary>
    /// Texts for unbinding a device; both error variants format the given message as {0}.
    /// </summary>
    public static class LicenseService
    {
        // === LicenseService ===
        public static string UnbindServerError(string errorMessage) =>
            Format("LicenseService_UnbindServerError_Format", errorMessage);

        public static string UnbindError(string errorMessage) =>
            Format("LicenseService_UnbindError_Format", errorMessage);

        public static string DeviceUnbound => GetString("LicenseService_DeviceUnbound");
    }

    /// <summary>
    /// Texts for saving feedback; Error passes its message unchanged, so a blank message leaves the
    /// placeholder empty.
    /// </summary>
    public static class FeedbackService
    {
        public static string SaveError => GetString("FeedbackService_SaveError");

        public static string Error(string errorMessage) =>
            Format("FeedbackService_Error_Format", errorMessage);
    }

    /// <summary>
    /// Tray menu captions and the license requirement notice.
    /// </summary>
    public static class UiService
    {
        // === UiService (трей) ===
        public static string RequiresLicense => GetString("UiService_RequiresLicense");
        public static string Start => GetString("UiService_Start");
        public static string Stop => GetString("UiService_Stop");
        public static string Settings => GetString("UiService_Settings");
        public static string Exit => GetString("UiService_Exit");
    }

    /// <summary>
    /// Texts written by the OCR debug logger; sizes are passed as width {0} and height {1}.
    /// </summary>
    public static class OcrDebugLogger
    {
        // === OcrDebugLogger ===
        public static string LogError(string errorMessage) =>
            Format("OcrDebugLogger_LogError", errorMessage);

        public static string EventError(string errorMessage) =>
            Format("OcrDebugLogger_EventError", errorMessage);

        /// <summary>
        /// The input image size is printed with the UI culture, as are all numbers passed through
        /// Format.
        /// </summary>
        public static string Input(int width, int height) =>
            Format("OcrDebugLogger_Input", width, height);

        public static string Preprocessing(int width, int height) =>
            Format("OcrDebugLogger_Preprocessing", width, height);

        public static string Extracted(string value) =>
            Format("OcrDebugLogger_Extracted", value);

        public static string Empty => GetString("OcrDebugLogger_Empty");
    }

    /// <summary>
    /// Debug texts for number stabilization in the capture loop.
    /// </summary>
    public static class CaptureServiceDebug
    {
        // === CaptureService (debug) ===
        public static string DispatcherQueueError => GetString("CaptureService_DispatcherQueueError");
        public static string NumberDisappeared => GetString("CaptureService_NumberDisappeared");

        public static string WasPrevious(string number) =>
            Format("CaptureService_WasPrevious", number);

        /// <summary>
        /// The required frame count is printed as {0}.
        /// </summary>
        public static string ShortRequires(int frames) =>
            Format("CaptureService_ShortRequires", frames);

        public static string NewNumber => GetString("CaptureService_NewNumber");
        /// <summary>
        /// The number, its length and a separate length description fill {0}, {1} and {2}.
        /// </summary>
        public static string NumberLength(string number, int length, string lengthInfo) =>
            Format("CaptureService_NumberLength", number, length, lengthInfo);

        public static string DuplicateSkipped => GetString("CaptureService_DuplicateSkipped");
        public static string Stabilized => GetString("CaptureService_Stabilized");
        public static string StabilizedPrint(string number, int frames) =>
            Format("CaptureService_StabilizedPrint", number, frames);
    }

    /// <summary>
    /// Texts for the setup wizard, ordered by step from welcome to completion, followed by the
    /// navigation buttons.
    /// </summary>
    public static class Wizard
    {
        // === MainWindow / Мастер ===
        public static string WindowTitle => GetString("Wizard_WindowTitle");
        /// <summary>
        /// The current step is {0} and the total is {1}: passing 2 and 6 fills them with "2" and
        /// "6".
        /// </summary>
        public static string StepIndicator(int current, int total) =>
            Format("Wizard_StepIndicator", current, total);

        // === Шаг 0: Welcome ===
        public static string WelcomeTitle => GetString("Wizard_Welcome_Title");
        public static string WelcomeMessage => GetString("Wizard_Welcome_Message");
        public static string RegistrationInfo => GetString("Wizard_Registration_Info");
        public static string RegistrationLinkText => GetString("Wizard_Registration_LinkText");
        public static string ButtonHaveKey => GetString("Wizard_Button_HaveKey");

        // === Шаг 1: Активация ===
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

        // === Шаг 2: Принтер ===
        public static string PrinterTitle => GetString("Wizard_Printer_Title");
        public static string PrinterInstruction => GetString("Wizard_Printer_Instruction");
        public static string PrinterHint => GetString("Wizard_Printer_Hint");
        public static string PrinterSelectPlaceholder => GetString("Wizard_Printer_SelectPlaceholder");
        public static string PrinterRefreshButton => GetString("Wizard_Printer_RefreshButton");
        public static string PrinterNoPrinters => GetString("Wizard_Printer_NoPrinters");

        // === Шаг 3: Тестовая печать ===
        public static string TestPrintTitle => GetString("Wizard_TestPrint_Title");
        public static string TestPrintInstruction => GetString("Wizard_TestPrint_Instruction");
        public static string TestPrintButton => GetString("Wizard_TestPrint_Button");
        public static string TestPrintPrinting => GetString("Wizard_TestPrint_Printing");
        public static string TestPrintSuccess => GetString("Wizard_TestPrint_Success");
        public static string TestPrintError => GetString("Wizard_TestPrint_Error");
        public static string TestPrintContinue => GetString("Wizard_TestPrint_Continue");

        // === Шаг 4: Область захвата ===
        public static string CaptureAreaTitle => GetString("Wizard_CaptureArea_Title");
        public static string CaptureAreaInstruction => GetString("Wizard_CaptureArea_Instruction");
        public static string CaptureAreaHint => GetString("Wizard_CaptureArea_Hint");
        public static string CaptureAreaButton => GetString("Wizard_CaptureArea_Button");
        /// <summary>
        /// The selected area's width and height fill {0} and {1}; CaptureAreaSelectedSimple is the
        /// same notice without sizes.
        /// </summary>
        public static string CaptureAreaSelected(int width, int height) =>
            Format("Wizard_CaptureArea_Selected", width, height);
        public static string CaptureAreaSelectedSimple => GetString("Wizard_CaptureArea_Selected_Simple");
        public static string CaptureAreaNotSelected => GetString("Wizard_CaptureArea_NotSelected");
        public static string CaptureAreaOcrSuccess(string value) =>
            Format("Wizard_CaptureArea_OcrSuccess", value);
        public static string CaptureAreaOcrError => GetString("Wizard_CaptureArea_OcrError");
        public static string CaptureAreaOcrTesting => GetString("Wizard_CaptureArea_OcrTesting");

        // === Шаг 5: Завершение ===
        public static string CompletionTitle => GetString("Wizard_Completion_Title");
        public static string CompletionMessage => GetString("Wizard_Completion_Message");
        public static string CompletionSummaryLicense => GetString("Wizard_Completion_Summary_License");
        /// <summary>
        /// The printer name is inserted as given; the other summary lines are fixed texts, one for
        /// each profile.
        /// </summary>
        public static string CompletionSummaryPrinter(string printerName) =>
            Format("Wizard_Completion_Summary_Printer", printerName);
        public static string CompletionSummaryArea => GetString("Wizard_Completion_Summary_Area");
        public static string CompletionSummaryOzonProfile => GetString("Wizard_Completion_Summary_OzonProfile");
        public static string CompletionSummaryYandexMarketProfile => GetString("Wizard_Completion_Summary_YandexMarketProfile");
        public static string CompletionSummaryAvitoProfile => GetString("Wizard_Completion_Summary_AvitoProfile");
        public static string CompletionSummaryWildberriesProfile => GetString("Wizard_Completion_Summary_WildberriesProfile");
        public static string CompletionHint => GetString("Wizard_Completion_Hint");

        // === Кнопки навигации мастера ===
        public static string ButtonNext => GetString("Wizard_Button_Next");
        public static string ButtonBack => GetString("Wizard_Button_Back");
        public static string ButtonFinish => GetString("Wizard_Button_Finish");
        public static string ButtonStart => GetString("Wizard_Button_Start");
    }

    /// <summary>
    /// Titles and descriptions of the profile choices in the wizard, plus the card and selection
    /// texts.
    /// </summary>
    public static class Profile
    {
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

        public static string AvitoTitle => GetString("Profile_Avito_Title");
        public static string AvitoDescription => GetString("Profile_Avito_Description");

        public static string ComingSoon => GetString("Profile_ComingSoon");

        public static string CardTitle => GetString("Profile_Card_Title");
        public static string SelectPlaceholder => GetString("Profile_SelectPlaceholder");

        public static string SelectRequiredStatus => GetString("Profile_SelectRequiredStatus");
    }

    /// <summary>
    /// Status texts for the window monitor of the first marketplace, including the names of the
    /// sections its top menu can show.
    /// </summary>
    public static class WbMonitor
    {
        // === Авто-детект окна приёмки WB ===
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

        // === Распознавание состояния окна WB (разделы приёмочной) ===
        public static string StatusWbNotRunning => GetString("WbMonitor_StatusWbNotRunning");
        public static string StatusWbMinimized => GetString("WbMonitor_StatusWbMinimized");
        public static string StatusWbNotForeground => GetString("WbMonitor_StatusWbNotForeground");
        public static string StatusWbReady => GetString("WbMonitor_StatusWbReady");
        public static string StatusWbNotInAcceptance => GetString("WbMonitor_StatusWbNotInAcceptance");
        public static string StatusWbSectionUnknown => GetString("WbMonitor_StatusWbSectionUnknown");

        // === Названия разделов top menubar ===
        public static string SectionAcceptance => GetString("WbMonitor_SectionAcceptance");
        public static string SectionDelivery => GetString("WbMonitor_SectionDelivery");
        public static string SectionReturns => GetString("WbMonitor_SectionReturns");
        public static string SectionParcels => GetString("WbMonitor_SectionParcels");
        public static string SectionCourier => GetString("WbMonitor_SectionCourier");
        public static string SectionMarketplaceBox => GetString("WbMonitor_SectionMarketplaceBox");
        public static string SectionSearch => GetString("WbMonitor_SectionSearch");
        public static string SectionMore => GetString("WbMonitor_SectionMore");

        // Formatted messages
        public static string StatusWbInSection(string sectionName) =>
            string.Format(GetString("WbMonitor_StatusWbInSection"), sectionName);
        /// <summary>
        /// These formatters call string.Format with no culture argument, so the current thread
        /// culture applies, and a missing key becomes a format string without placeholders that
        /// returns the key and drops the argument.
        /// </summary>
        public static string PrintSuppressed(string cell) =>
            string.Format(GetString("WbMonitor_PrintSuppressed"), cell);
        public static string AlreadyAccepted(string cell) =>
            string.Format(GetString("WbMonitor_AlreadyAccepted"), cell);
        public static string NotAcceptance(string status) =>
            string.Format(GetString("WbMonitor_NotAcceptance"), status);

        public static string ScanIgnored => GetString("WbMonitor_ScanIgnored");
        public static string CourierReturn => GetString("WbMonitor_CourierReturn");
        public static string OtherSection(string section) =>
            string.Format(GetString("WbMonitor_OtherSection"), section);
    }

    /// <summary>
    /// Base bridge monitor texts; BridgeMonitorStrings falls back to these same keys when a
    /// marketplace has no text of its own.
    /// </summary>
    public static class OzonMonitor
    {
        public static string AutoStartLabel => GetString("OzonMonitor_AutoStartLabel");
        public static string StatusSupported => GetString("OzonMonitor_StatusSupported");
        public static string StatusLaunching => GetString("OzonMonitor_StatusLaunching");
        public static string StatusLaunchingForBrowser(string browserName) =>
            Format("OzonMonitor_StatusLaunchingForBrowser", browserName);
        public static string StatusBrowserNotDetected => GetString("OzonMonitor_StatusBrowserNotDetected");
        public static string StatusExtensionMissing => GetString("OzonMonitor_StatusExtensionMissing");
        public static string StatusSupportedBrowserNotFound =>
            GetString("OzonMonitor_StatusSupportedBrowserNotFound");
        public static string StatusExtensionMissingForBrowser(string browserName) =>
            Format("OzonMonitor_StatusExtensionMissingForBrowser", browserName);
        public static string StatusLegacyExtensionInstalled =>
            GetString("OzonMonitor_StatusLegacyExtensionInstalled");
        public static string StatusLegacyExtensionInstalledForBrowser(string browserName) =>
            Format("OzonMonitor_StatusLegacyExtensionInstalledForBrowser", browserName);
        /// <summary>
        /// Only the browser name is passed here, while the BridgeMonitorStrings version of this
        /// text also passes a minimum version as {1}.
        /// </summary>
        public static string StatusExtensionOutdatedForBrowser(string browserName) =>
            Format("OzonMonitor_StatusExtensionOutdatedForBrowser", browserName);
        public static string StatusExtensionInstalled => GetString("OzonMonitor_StatusExtensionInstalled");
        public static string StatusExtensionInstalledForBrowser(string browserName) =>
            Format("OzonMonitor_StatusExtensionInstalledForBrowser", browserName);
        public static string StatusStoreNotConfigured => GetString("OzonMonitor_StatusStoreNotConfigured");
        public static string StatusStoreNotConfiguredForBrowser(string browserName) =>
            Format("OzonMonitor_StatusStoreNotConfiguredForBrowser", browserName);
        public static string StatusOzonMinimized => GetString("OzonMonitor_StatusOzonMinimized");
        public static string StatusOzonTabInactive => GetString("OzonMonitor_StatusOzonTabInactive");
        public static string StatusNotInReceiving => GetString("OzonMonitor_StatusNotInReceiving");
        public static string StatusReady => GetString("OzonMonitor_StatusReady");
        public static string StatusMonitoring => GetString("OzonMonitor_StatusMonitoring");
        public static string StatusStopped => GetString("OzonMonitor_StatusStopped");
        public static string CellFound => GetString("OzonMonitor_CellFound");
        public static string InstallUserscriptButton => GetString("OzonMonitor_InstallUserscriptButton");
        public static string InstallExtensionForBrowser(string browserName) =>
            Format("OzonMonitor_InstallExtensionForBrowser", browserName);
        public static string InstallHint => GetString("OzonMonitor_InstallHint");
        public static string InstallHintForBrowser(string browserName) =>
            Format("OzonMonitor_InstallHintForBrowser", browserName);
        public static string StatusBridgeErrorGeneric => GetString("OzonMonitor_StatusBridgeErrorGeneric");
        public static string StatusBridgeError => GetString("OzonMonitor_StatusBridgeError");
    }

    /// <summary>
    /// Строки моста одного маркетплейса: префиксные ключи приоритетны, базовые (OzonMonitor_*)
    /// — запасной вариант.
    /// </summary>
    public sealed class BridgeMonitorStrings
    {
        /// <summary>
        /// Key prefix of one marketplace, joined to a member name with an underscore to form the
        /// preferred key.
        /// </summary>
        private readonly string _prefix;
        /// <summary>
        /// Minimum extension version passed into the outdated-extension message; it is set once and
        /// never changes.
        /// </summary>
        private readonly string _minimumVersion;

        /// <summary>
        /// Internal, so instances exist only as created by BridgeMonitor, one per marketplace.
        /// </summary>
        internal BridgeMonitorStrings(string prefix, string minimumVersion)
        {
            _prefix = prefix;
            _minimumVersion = minimumVersion;
        }

        /// <summary>
        /// Two-level lookup: GetString returns the key unchanged on a miss, so if the result equals
        /// the prefixed key, the base monitor key with the same name is tried. If both miss, the
        /// base key is returned, not the prefixed one.
        /// </summary>
        private string S(string name)
        {
            // With prefix P and name "StatusReady" this builds "P_StatusReady"; the separator must
            // match the keys in the resources.
            var prefixed = _prefix + "_" + name;
            var value = GetString(prefixed);
            // An ordinal comparison against the key detects a miss. A translation whose text is
            // exactly its own key is also treated as missing and replaced by the base text.
            return !string.Equals(value, prefixed, StringComparison.Ordinal)
                ? value
                : GetString("OzonMonitor_" + name);
        }

        /// <summary>
        /// Formats the text that S picked, prefixed or base, with the UI culture; the argument
        /// count must match the placeholders of whichever template wins.
        /// </summary>
        private string F(string name, params object[] args) =>
            string.Format(CultureInfo.CurrentUICulture, S(name), args);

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

        /// <summary>
        /// Adds the marketplace's minimum version as {1} after the browser name, so a prefixed
        /// template can name the version it requires.
        /// </summary>
        public string StatusExtensionOutdatedForBrowser(string browserName) =>
            F("StatusExtensionOutdatedForBrowser", browserName, _minimumVersion);
        public string StatusExtensionDisabledForBrowser(string browserName) => F("StatusExtensionDisabledForBrowser", browserName);
        public string StatusExtensionAwaitingPermissionsForBrowser(string browserName) =>
            F("StatusExtensionAwaitingPermissionsForBrowser", browserName);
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
        /// The version comes from the caller here, not from the stored minimum version.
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

    /// <summary>
    /// Picks the string set of a marketplace; the three instances are created once when the class
    /// is first used and shared by all callers.
    /// </summary>
    public static class BridgeMonitor
    {
        /// <summary>
        /// The version given to each instance is the one shown by its
        /// StatusExtensionOutdatedForBrowser message.
        /// </summary>
        private static readonly BridgeMonitorStrings s_ozon = new("OzonMonitor", "1.1.0");
        private static readonly BridgeMonitorStrings s_yandex = new("YandexMonitor", "1.1.0");
        private static readonly BridgeMonitorStrings s_avito = new("AvitoMonitor", "1.3.0");

        /// <summary>
        /// Matches two marketplace names case-insensitively; any other value, including null or an
        /// empty string, gets the default set with the base monitor prefix.
        /// </summary>
        public static BridgeMonitorStrings ForMarketplace(string marketplace) =>
            string.Equals(marketplace, "yandex", StringComparison.OrdinalIgnoreCase) ? s_yandex :
            string.Equals(marketplace, "avito", StringComparison.OrdinalIgnoreCase) ? s_avito :
            s_ozon;

        /// <summary>
        /// Plain lookups on prefixed keys with no fallback to the base keys, unlike the members of
        /// BridgeMonitorStrings.
        /// </summary>
        public static string YandexPermissionRequired => GetString("YandexMonitor_StatusPermissionRequired");
        public static string AvitoPermissionRequired => GetString("AvitoMonitor_StatusPermissionRequired");
    }

    /// <summary>
    /// Texts for the shelf reminder panel; every count is passed as {0} and printed with the UI
    /// culture.
    /// </summary>
    public static class ShelfReminder
    {
        /// <summary>
        /// The count is inserted as a number only; the resource text has to handle any wording that
        /// depends on the number.
        /// </summary>
        public static string Header(int count) =>
            Format("ShelfReminder_Header", count);

        public static string Minutes(int minutes) =>
            Format("ShelfReminder_Minutes", minutes);

        public static string More(int count) =>
            Format("ShelfReminder_More", count);

        public static string Expand(int count) =>
            Format("ShelfReminder_Expand", count);

        public static string Collapse => GetString("ShelfReminder_Collapse");

        public static string CollapseMore(int count) =>
            Format("ShelfReminder_CollapseMore", count);

        public static string OpenShelf => GetString("ShelfReminder_OpenShelf");
        public static string LinkLost => GetString("ShelfReminder_LinkLost");
        public static string TabClosed => GetString("ShelfReminder_TabClosed");
        public static string HeaderPlain => GetString("ShelfReminder_HeaderPlain");
        public static string Dispatch(int count) =>
            Format("ShelfReminder_Dispatch", count);

        public static string BeforeShelf(int count) =>
            Format("ShelfReminder_BeforeShelf", count);

        public static string PackMark => GetString("ShelfReminder_PackMark");
    }

    /// <summary>
    /// Texts for the packing helper panel; Selected and Added insert the size name as {0}.
    /// </summary>
    public static class HelperPanel
    {
        public static string SafePackTitle => GetString("HelperPanel_SafePackTitle");

        public static string Selected(string size) =>
            Format("HelperPanel_Selected", size);

        public static string BagsTitle => GetString("HelperPanel_BagsTitle");

        public static string Added(string size) =>
            Format("HelperPanel_Added", size);

        public static string BoxXs => GetString("HelperPanel_BoxXs");
        public static string Hint => GetString("HelperPanel_Hint");
    }

    /// <summary>
    /// Texts for paused printing: skipped cells, the pause bar, tray items, code labels and
    /// per-source hints.
    /// </summary>
    public static class PrintPause
    {
        public static string CellSkipped(string cell) =>
            Format("PrintPause_CellSkipped", cell);

        public static string BarTitle => GetString("PrintPause_BarTitle");
        public static string BarText => GetString("PrintPause_BarText");

        /// <summary>
        /// The number of skipped labels is {0}; zero is printed as "0" like any other value.
        /// </summary>
        public static string Skipped(int count) =>
            Format("PrintPause_Skipped", count);

        public static string StartButton => GetString("PrintPause_StartButton");
        public static string BadgeTitle => GetString("PrintPause_BadgeTitle");
        public static string TrayTooltip => GetString("PrintPause_TrayTooltip");
        public static string TrayStart => GetString("PrintPause_TrayStart");
        public static string RowTitle => GetString("PrintPause_RowTitle");
        public static string RowCaption => GetString("PrintPause_RowCaption");
        public static string RowButton => GetString("PrintPause_RowButton");
        public static string RowButtonTip => GetString("PrintPause_RowButtonTip");
        public static string CodesTitle => GetString("PrintPause_CodesTitle");
        public static string CodesIntro => GetString("PrintPause_CodesIntro");
        public static string LabelPause => GetString("PrintPause_LabelPause");
        public static string LabelStart => GetString("PrintPause_LabelStart");
        public static string Print => GetString("PrintPause_Print");
        public static string Sent => GetString("PrintPause_Sent");
        /// <summary>
        /// The reason is inserted as given; a blank reason leaves the placeholder empty.
        /// </summary>
        public static string Failed(string reason) =>
            Format("PrintPause_Failed", reason);

        public static string HintWb => GetString("PrintPause_HintWb");
        public static string HintBridge => GetString("PrintPause_HintBridge");
        public static string HintExtension => GetString("PrintPause_HintExtension");
        public static string HintBridgeAvito => GetString("PrintPause_HintBridgeAvito");
        public static string HintExtensionAvito => GetString("PrintPause_HintExtensionAvito");
        public static string HintScanner => GetString("PrintPause_HintScanner");
        public static string AutoPrinted => GetString("PrintPause_AutoPrinted");
        public static string BagWord => GetString("PrintPause_BagWord");
        public static string BagsPrint => GetString("PrintPause_BagsPrint");
    }
}
