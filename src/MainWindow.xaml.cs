/*
 * Holds the main window's instance state and the native Windows calls it relies on: only fields,
 * constants and platform-invoke declarations, with no method bodies. The service references are
 * fixed once set, while the flags, nullable values and dispatcher timers are mutable state that
 * any member of the class may read or change. Text resources are reached through static fields
 * shared by every instance. The Win32 imports cover restoring, raising, activating and focusing a
 * window, attaching thread input and synthesizing keyboard events, which are the usual building
 * blocks for pulling a window to the foreground.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Windows.Forms;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.ApplicationModel.Resources;
using pridevio.Helpers;
using pridevio.Licensing;
using pridevio.Services;
using pridevio.Windows;
using pridevio.Windows.LabelEditor;
using WinRT;
using Windows.Foundation;
using Windows.Graphics;
using Windows.UI.ViewManagement;
using WinUIRect = Windows.Graphics.RectInt32;
using WinForms = System.Windows.Forms;

namespace pridevio
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Usage", "WCA002:Do not call Application.Current.Exit in WinUI 3 app", Justification = "Application exit is required in modern WinUI 3/.NET projection builds.")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Performance", "WCA001:Do not call WinRTApp.As<T> on the current App instance", Justification = "WinRT interface projection helpers need As<T> for explicit WinUI/UWP casts.")]
    public sealed partial class MainWindow : Microsoft.UI.Xaml.Window
    {
        /// <summary>
        /// Being readonly, these service references can be assigned only in their declarations or
        /// in a constructor, so every member sees the same instances for the window's lifetime.
        /// </summary>
        private readonly CaptureService _captureService;
        private readonly PrintService _printService;
        private readonly SettingsService _settingsService;
        private readonly TsplCapabilityService _tsplCapabilityService;
        private readonly LicenseService _licenseService;
        private readonly UpdateService _updateService;
        private string? _extraHintMarketplace;
        private bool _extraHintCanEnable;
        private bool _extraHintEnabling;
        private bool _syncingExtraToggles;
        /// <summary>
        /// Each dispatcher timer is null until created, and it raises Tick on the dispatcher queue
        /// that created it.
        /// </summary>
        private DispatcherQueueTimer? _extraStatusTimer;
        private Popup? _labelEditorPopup;
        private LabelEditorView? _labelEditorView;
        private WinUIRect? _labelEditorRestoreBounds;
        private bool _labelRowsWatched;
        private bool _labelRowsTwoColumns;
        private bool _printRangeTightGap;
        private bool _contentFitQueued;
        private bool _fitAfterSizeMove;
        /// <summary>
        /// The width limits span 540 to 870, so both WideThresholdEpx (720) and
        /// TwoColumnCardsThresholdEpx (850) fall inside the allowed width range.
        /// </summary>
        private const double MinWidthEpx = 540.0;
        private const double MaxWidthEpx = 870.0;
        /// <summary>
        /// The narrow minimum height (720) is larger than the wide one (440), and both sit below
        /// MaxHeightEpx (1200).
        /// </summary>
        private const double MinHeightNarrowEpx = 720.0;
        private const double MinHeightWideEpx = 440.0;
        private bool _wasWideMode;
        private const double MaxHeightEpx = 1200.0;
        private const double WideThresholdEpx = 720.0;
        private const double TwoColumnCardsThresholdEpx = 850.0;
        private bool _isLoadingProfile;
        private bool _isLoadingPrintSpeedMode;
        private bool _isLoadingOrientation;
        private bool _isLoadingLabelAppearance;
        private bool _isLoadingFilterToggles;
        private DispatcherQueueTimer? _tsplProbeDebounceTimer;
        private DispatcherQueueTimer? _licenseRecheckTimer;
        private WbMonitorService? _wbMonitorService;
        private OzonMonitorService? _ozonMonitorService;
        private bool _isCustomSizeSelected;
        private long _lastOperatorActivityTicks;
        /// <summary>
        /// The explicit false matches the default value of a bool field, so the window starts in
        /// the unlicensed state either way.
        /// </summary>
        private bool _isLicensed = false;
        /// <summary>
        /// Unlike the plain bool above, this nullable holds a third state, null, which is distinct
        /// from both true and false.
        /// </summary>
        private bool? _controlStateLicensed;
        private bool _bootAutoStartPending;
        private bool _licenseProgressRingActive;
        private LicenseSnapshot? _currentLicenseSnapshot;
        private bool _updateDialogShowing;
        private bool _licenseGateActive;
        private ContentDialog? _lossDialog;
        private TextBlock? _lossDialogStatus;
        private bool _lossDialogOpened;
        private bool _lossDialogClosingByLicense;
        private DispatcherQueueTimer? _lossWaitTimer;
        private WindowSubclass? _wndSubclass;
        private PrintPauseBadgeForm? _pauseBadge;
        private PrintPauseCodesForm? _pauseCodes;
        private pridevio.Windows.HelperWindow? _helperWindow;
        private DispatcherQueueTimer? _pauseFollowTimer;
        private DispatcherQueueTimer? _pauseNoticeTimer;
        private DispatcherQueueTimer? _rateTimer;
        private int _rateCounting;
        private bool _rateShownThisSession;
        private nint _pauseBadgeMonitorWindow;
        private bool _pauseCodesPrinting;
        private int _rateCalmChecks;
        private ExtensionStore _rateStore;
        private Action<string>? _rateLabelHook;

        /// <summary>
        /// These resource fields are static, so all MainWindow instances share them and they
        /// outlive any single window. They stay null until first assigned.
        /// </summary>
        private static ResourceManager? _resourceManager;
        private static ResourceMap? _resourceMap;
        /// <summary>
        /// The three keyword tables hold lowercase fragments, partly Russian stems and partly
        /// English words. Several entries are partial stems rather than whole words. The arrays are
        /// static but not readonly, so the field references can be replaced at run time.
        /// </summary>
        private static string[] _licenseErrorKeywords = { "не продлена", "ложь", "недействительн", "отозв", "истекл", "не действует", "не активирована", "не совпадает", "отсутствует лицензия", "ошибка лицензии", "invalid", "revoked", "expired", "not active", "not activated", "mismatch", "error" };
        private static string[] _licenseWarningKeywords = { "истекает", "не пройдена", "не выполнена", "не проверена", "нет связи", "warning" };
        private static string[] _licenseInfoKeywords = { "действует", "продлена", "активирована", "бессрочно", "полная версия", "active", "verified", "valid", "perpetual" };

        private static ResourceContext? _resourceContext;

        private const string ErrorSourceLicense = "license";
        private const string ErrorSourceProfile = "profile";
        private const string ErrorSourcePrinter = "printer";
        private const string ErrorSourceWb = "wb";
        private const string ErrorSourceBridge = "bridge";
        private const string ErrorSourceCapture = "capture";
        private const string ErrorSourceExtra = "extra";
        private const string ErrorSourceEvent = "event";
        private UISettings? _uiSettings;
        private string? _transientStatusError;
        private bool _transientStatusErrorOfInstall;
        private string? _captureErrorText;
        private string? _extraSourceError;
        private bool _extraSourceNeedsUpdate;
        private bool _extraInstallButtonWanted;
        private string _printerProblemKey = string.Empty;
        private string? _printerProblemPrinter;
        private bool _isTsplSupported;
        private bool _installButtonWanted;
        private bool _captureNotResumedNotice;
        private string? _shownStatusError;
        private bool _statusLineReady;
        private string? _shownStatusErrorSource;
        /// <summary>
        /// This field starts as a shared empty array rather than null, so enumerating it before any
        /// assignment yields no items.
        /// </summary>
        private IReadOnlyList<HotKeyReplacement> _hotKeyReplacements = Array.Empty<HotKeyReplacement>();
        private DispatcherQueueTimer? _printerRecheckTimer;
        private DispatcherQueueTimer? _dragRegionDebounceTimer;
        private bool _isDragRegionUpdatePending;
        private bool _titleBarInitialized;
        private bool _closeConfirmed = false;
        /// <summary>
        /// With volatile, every read sees the latest write made from any thread, rather than a
        /// value cached by the compiler or processor.
        /// </summary>
        private volatile bool _sessionEnding;
        private int? _lastFitMode;
        private bool _autoFitBusy;
        private int _autoFitRetries;
        private bool _autoFitShrinkPending;
        private bool _autoFitLayoutPending;
        private double _autoFitPendingViewport;
        private bool _autoFitDeferred;
        private int _autoFitDeferrals;
        private LicenseSnapshot? _lastLoggedLicenseSnapshot;
        private string? _lastLoggedLicenseLine;
        private long _lastLoggedLicenseTicks;
        private bool _updateInstallFlowActive;
        private int _printerStatusVersion;
        private int? _trialShownDaysLeft;
        private bool _trialShownLoaded;

        /// <summary>
        /// This value is the INPUT type that marks a keyboard event for SendInput.
        /// </summary>
        private const uint INPUT_KEYBOARD = 1u;
        /// <summary>
        /// This is the virtual-key code of the Alt key.
        /// </summary>
        private const ushort VK_MENU = 18;
        /// <summary>
        /// Without this flag a keyboard event is a key press. With it, the event is a key release.
        /// </summary>
        private const uint KEYEVENTF_KEYUP = 2u;
        /// <summary>
        /// SW_RESTORE brings a minimized or maximized window back to its normal size and position.
        /// SW_SHOW activates the window and shows it at its current size and position.
        /// </summary>
        private const int SW_RESTORE = 9;
        private const int SW_SHOW = 5;
        /// <summary>
        /// Combining SWP_NOMOVE and SWP_NOSIZE makes SetWindowPos ignore the X, Y, cx and cy
        /// arguments, so only the z-order and visibility change.
        /// </summary>
        private const uint SWP_NOMOVE = 2u;
        private const uint SWP_NOSIZE = 1u;
        private const uint SWP_SHOWWINDOW = 64u;

        /// <summary>
        /// EntryPoint binds the managed name ShowWindowWin32 to the user32 export ShowWindow.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        private static extern bool ShowWindowWin32(nint hWnd, int nCmdShow);

        /// <summary>
        /// Windows can refuse a foreground change requested by a process that does not own the
        /// current foreground input, and in that case this call returns false.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindow(nint hWnd);

        [DllImport("user32.dll", EntryPoint = "BringWindowToTop")]
        private static extern bool BringWindowToTop(nint hWnd);

        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        private static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        /// <summary>
        /// This returns true while the window is minimized.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "IsIconic")]
        private static extern bool IsIconic(nint hWnd);

        /// <summary>
        /// This can return zero, for example while activation is passing between windows.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        private static extern nint GetForegroundWindow();

        /// <summary>
        /// The return value is the id of the thread that created the window, and the out parameter
        /// receives the id of the owning process.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        private static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

        /// <summary>
        /// Attaching joins two threads' input state, so focus and activation calls act as if made
        /// from the other thread. Each attach with fAttach true should be paired with a call that
        /// passes false.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "AttachThreadInput")]
        private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

        [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
        private static extern uint GetCurrentThreadId();

        [DllImport("user32.dll", EntryPoint = "SetActiveWindow")]
        private static extern nint SetActiveWindow(nint hWnd);

        [DllImport("user32.dll", EntryPoint = "SetFocus")]
        private static extern nint SetFocus(nint hWnd);

        /// <summary>
        /// The second argument tells Windows whether the switch was made through Alt+Tab.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SwitchToThisWindow")]
        private static extern void SwitchToThisWindow(nint hWnd, bool fAltTab);

        /// <summary>
        /// The return value is the number of events actually inserted, and zero means the input was
        /// blocked. Because SetLastError is true, Marshal.GetLastWin32Error can read the cause.
        /// cbSize must equal the size of one INPUT structure.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendInput", SetLastError = true)]
        private static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);
    }
}
