using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using WinRT.Interop;

namespace pridevio.Helpers;

/// <summary>
/// Provides a thin lifetime wrapper around a native window-procedure subclass.
/// </summary>
public sealed class WindowSubclass : IDisposable
{
    private const int GWLP_WNDPROC = -4;
    private const uint WM_HOTKEY = 0x0312;
    private const uint WM_NCLBUTTONDBLCLK = 0x00A3;
    private const uint WM_SYSCOMMAND = 0x0112;
    private const uint SC_MAXIMIZE = 0xF030;
    private const uint WM_QUERYENDSESSION = 0x0011;
    private const uint WM_ENDSESSION = 0x0016;

    private readonly Window _window;
    private readonly nint _hwnd;
    private readonly WndProcDelegate _wndProc;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowLongPtr(nint hWnd, int nIndex, nint dwNewLong);

    [DllImport("user32.dll")]
    private static extern nint CallWindowProc(nint lpPrevWndFunc, nint hWnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint RegisterWindowMessage(string lpString);

    private delegate nint WndProcDelegate(nint hWnd, uint msg, nint wParam, nint lParam);

    private GCHandle _delegateHandle;

    private nint _previousWndProc;
    private bool _installed;
    private bool _disposed;
    private readonly Dictionary<int, Action> _hotKeyHandlers = [];
    
    // Broadcast message ID used to signal existing instance to activate (constant per machine)
    private static uint _bringToFrontMessage;
    private Action? _bringToFrontHandler;
    private const long BringToFrontThrottleMs = 750;
    private long _lastBringToFrontTick;
    private static string? _currentImagePath;
    private static bool _currentImagePathResolved;

    /// <summary>
    /// Initializes a new instance of the <see cref="WindowSubclass"/> class.
    /// </summary>
    /// <param name="window">The WinUI window that should receive subclassed messages.</param>
    public WindowSubclass(Window window)
    {
        _window = window ?? throw new ArgumentNullException(nameof(window));
        _hwnd = WindowNative.GetWindowHandle(window);
        _wndProc = WindowProc;
    }

    /// <summary>
    /// Installs the subclass on the underlying window if it is not already installed.
    /// </summary>
    public void Install()
    {
        ThrowIfDisposed();
        if (_installed || _hwnd == nint.Zero)
        {
            return;
        }

        _delegateHandle = GCHandle.Alloc(_wndProc);

        var newProc = Marshal.GetFunctionPointerForDelegate(_wndProc);
        var previous = SetWindowLongPtr(_hwnd, GWLP_WNDPROC, newProc);
        var error = Marshal.GetLastWin32Error();
        var errorThrown = error != 0;

        if (previous == nint.Zero && errorThrown)
        {
            _delegateHandle.Free();
            throw new Win32Exception(error, Messages.UiHelpers.SetWindowSubclassFailed);
        }

        _previousWndProc = previous;
        _installed = true;
        lock (s_installed)
        {
            s_installed.TryAdd(_hwnd, this);
        }
    }

    private static readonly Dictionary<nint, WindowSubclass> s_installed = [];

    /// <summary>
    /// The subclass installed on a window, so another part can add its handlers to it instead of
    /// chaining a second subclass.
    /// </summary>
    internal static WindowSubclass? InstalledOn(nint hwnd)
    {
        lock (s_installed)
        {
            return s_installed.TryGetValue(hwnd, out var subclass) ? subclass : null;
        }
    }

    /// <summary>
    /// Removes the subclass and restores the original window procedure when present.
    /// </summary>
    public void Uninstall()
    {
        if (!_installed || _hwnd == nint.Zero)
        {
            return;
        }

        if (_previousWndProc != nint.Zero)
        {
            SetWindowLongPtr(_hwnd, GWLP_WNDPROC, _previousWndProc);
        }

        if (_delegateHandle.IsAllocated)
        {
            _delegateHandle.Free();
        }

        _hotKeyHandlers.Clear();
        _previousWndProc = nint.Zero;
        _installed = false;
        lock (s_installed)
        {
            if (s_installed.TryGetValue(_hwnd, out var current) && ReferenceEquals(current, this))
            {
                s_installed.Remove(_hwnd);
            }
        }
    }

    /// <summary>
    /// Registers a hot key handler for a specific hot key ID.
    /// </summary>
    /// <param name="id">The hot key ID to handle.</param>
    /// <param name="handler">The action to execute when the hot key is pressed.</param>
    public void RegisterHotKeyHandler(int id, Action handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        _hotKeyHandlers[id] = handler;
    }

    /// <summary>
    /// Unregisters a hot key handler for a specific hot key ID.
    /// </summary>
    /// <param name="id">The hot key ID to unregister.</param>
    public void UnregisterHotKeyHandler(int id)
    {
        _hotKeyHandlers.Remove(id);
    }

    /// <summary>
    /// Registers a handler for cross-process bring-to-front requests.
    /// </summary>
    /// <param name="handler">The action to execute when another instance requests activation.</param>
    public void RegisterBringToFrontHandler(Action handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        _bringToFrontHandler = handler;
        if (_bringToFrontMessage == 0)
        {
            // Register a broadcast message for cross-process activation signaling
            _bringToFrontMessage = RegisterWindowMessage("WM_NUMBERRIES_BRING_TO_FRONT");
        }
    }

    /// <summary>
    /// Registers native maximize handling that preserves WinUI maximize semantics.
    /// </summary>
    /// <param name="handler">The action to execute when the window should be maximized.</param>
    public void RegisterMaximizeHandler(Action handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        _maximizeHandler = handler;
    }

    /// <summary>
    /// Registers session-end handlers that run while the subclass is installed.
    /// </summary>
    /// <param name="onQueryEndSession">Invoked before Windows commits the session end.</param>
    /// <param name="onEndSession">Invoked after Windows commits the session end.</param>
    public void RegisterSessionEndHandlers(Action onQueryEndSession, Action<bool> onEndSession)
    {
        ArgumentNullException.ThrowIfNull(onQueryEndSession);
        ArgumentNullException.ThrowIfNull(onEndSession);
        _queryEndSessionHandler = onQueryEndSession;
        _endSessionHandler = onEndSession;
    }

    /// <summary>
    /// Registers the handler for the end of a user drag or resize of the window frame.
    /// </summary>
    /// <param name="handler">The action to execute when the move/size loop ends.</param>
    public void RegisterSizeMoveEndedHandler(Action handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        _sizeMoveEndedHandler = handler;
    }

    /// <summary>
    /// True between WM_ENTERSIZEMOVE and WM_EXITSIZEMOVE, while the user drags or resizes the frame.
    /// </summary>
    public bool IsInSizeMove { get; private set; }

    private const uint WM_ENTERSIZEMOVE = 0x0231;
    private const uint WM_EXITSIZEMOVE = 0x0232;
    private Action? _sizeMoveEndedHandler;
    private Action? _maximizeHandler;
    private Action? _queryEndSessionHandler;
    private Action<bool>? _endSessionHandler;

    private nint WindowProc(nint hWnd, uint msg, nint wParam, nint lParam)
    {
        if (msg == WM_ENTERSIZEMOVE)
        {
            IsInSizeMove = true;
        }
        else if (msg == WM_EXITSIZEMOVE)
        {
            IsInSizeMove = false;
            if (_sizeMoveEndedHandler != null)
            {
                DispatcherQueueHelper.TryEnqueue(DispatcherQueue.GetForCurrentThread(), _sizeMoveEndedHandler, "Size-move handler error");
            }
        }

        if (msg == WM_QUERYENDSESSION && _queryEndSessionHandler is not null)
        {
            try
            {
                _queryEndSessionHandler();
            }
            catch (Exception)
            {
                // Never propagate exceptions from window messaging callbacks.
            }

            return new nint(1);
        }

        if (msg == WM_ENDSESSION && _endSessionHandler is not null)
        {
            try
            {
                _endSessionHandler(wParam != nint.Zero);
            }
            catch (Exception)
            {
                // Never propagate exceptions from window messaging callbacks.
            }
        }

        if (msg == WM_HOTKEY)
        {
            var id = (int)wParam;
            if (_hotKeyHandlers.TryGetValue(id, out var handler))
            {
                DispatcherQueueHelper.TryEnqueue(DispatcherQueue.GetForCurrentThread(), handler, "Global hot key handler error");
                return nint.Zero; // We handled this message
            }
        }

        // Handle cross-process bring-to-front messages
        if (_bringToFrontMessage != 0 && msg == _bringToFrontMessage && _bringToFrontHandler != null)
        {
            if (IsTrustedBringToFrontSender(wParam))
            {
                DispatcherQueueHelper.TryEnqueue(DispatcherQueue.GetForCurrentThread(), _bringToFrontHandler, "BringToFront handler error");
            }
            return nint.Zero; // We handled this message
        }

        // Handle native maximize messages while still preserving WinUI state synchronization
        if (msg == WM_SYSCOMMAND && ((uint)wParam & 0xFFF0) == SC_MAXIMIZE && _maximizeHandler != null)
        {
            DispatcherQueueHelper.TryEnqueue(DispatcherQueue.GetForCurrentThread(), _maximizeHandler, "Maximize handler error");
            return nint.Zero; // We handled this message
        }

        // Handle native title-bar double-click maximize messages
        if (msg == WM_NCLBUTTONDBLCLK)
        {
            if (_maximizeHandler != null)
            {
                DispatcherQueueHelper.TryEnqueue(DispatcherQueue.GetForCurrentThread(), _maximizeHandler, "Maximize handler error");
            }
            // Prevent the window manager from maximizing directly so we can use the WinUI State Machine
            return nint.Zero; // We handled this message
        }

        return CallWindowProc(_previousWndProc, hWnd, msg, wParam, lParam);
    }

    private bool IsTrustedBringToFrontSender(nint wParam)
    {
        var now = Environment.TickCount64;
        var lastTick = _lastBringToFrontTick;
        if (lastTick != 0 && now - lastTick < BringToFrontThrottleMs)
        {
            return false;
        }

        if (!IsBringToFrontSenderImageTrusted(wParam))
        {
            return false;
        }

        _lastBringToFrontTick = now;
        return true;
    }

    private static bool IsBringToFrontSenderImageTrusted(nint wParam)
    {
        var senderProcessId = wParam.ToInt64();
        if (senderProcessId <= 0)
        {
            return true;
        }

        try
        {
            using var senderProcess = Process.GetProcessById((int)senderProcessId);
            var senderImagePath = TryGetProcessImagePath(senderProcess);
            var currentImagePath = CurrentImagePath;
            if (string.IsNullOrEmpty(senderImagePath) || string.IsNullOrEmpty(currentImagePath))
            {
                return true;
            }

            return string.Equals(senderImagePath, currentImagePath, StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException)
        {
            return true;
        }
        catch
        {
            return true;
        }
    }

    private static string? CurrentImagePath
    {
        get
        {
            if (!_currentImagePathResolved)
            {
                using var currentProcess = Process.GetCurrentProcess();
                _currentImagePath = TryGetProcessImagePath(currentProcess);
                _currentImagePathResolved = true;
            }

            return _currentImagePath;
        }
    }

    private static string? TryGetProcessImagePath(Process process)
    {
        try
        {
            return process.MainModule?.FileName;
        }
        catch
        {
            return null;
        }
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(WindowSubclass));
        }
    }

    /// <summary>
    /// Releases the subclass if it is currently installed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        Uninstall();
        _disposed = true;
        GC.SuppressFinalize(this);
    }
}
