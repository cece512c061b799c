using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using pridevio.Helpers;

namespace pridevio.Services;

/// <summary>
/// Собирает коды сканера штрихкодов из нажатий клавиш через Windows Raw Input: скрытое окно
/// сообщений получает WM_INPUT от всех клавиатур (и в фоне, RIDEV_INPUTSINK), нажатия копятся
/// отдельно для каждого устройства, а код завершается клавишей Enter или Tab, паузой между
/// клавишами или тишиной после последней клавиши. Фокус окна и ввод в WB Point не трогает.
/// </summary>
public sealed class WbRawInputScanner : IDisposable
{
    private readonly int _minScanLength;
    private readonly int _maxKeyGapMs;
    private readonly int _idleFinalizeMs;
    private readonly int _staleBufferMs;
    private readonly object _lock = new();
    private readonly Dictionary<string, KeyBuffer> _buffers = new(StringComparer.Ordinal);
    private IDisposable? _source;
    private Timer? _idleTimer;
    private bool _disposed;

    /// <summary>
    /// Источник нажатий. По умолчанию — окно Raw Input; тесты, где его нет, подставляют своё и
    /// передают нажатия в OnKey.
    /// </summary>
    internal static Func<WbRawInputScanner, IDisposable>? SourceOverride;

    /// <summary>Готовый код скана.</summary>
    public event EventHandler<WbScanCapture>? ScanCaptured;

    /// <param name="minScanLength">Код короче отбрасывается (набор руками, случайные клавиши).</param>
    /// <param name="maxKeyGapMs">Пауза между клавишами дольше этой завершает код и начинает новый.</param>
    /// <param name="idleFinalizeMs">Код нужной длины без Enter завершается после такой тишины.</param>
    /// <param name="staleBufferMs">Короткий набор без продолжения отбрасывается после такой тишины.</param>
    public WbRawInputScanner(int minScanLength, int maxKeyGapMs, int idleFinalizeMs, int staleBufferMs)
    {
        _minScanLength = Math.Max(1, minScanLength);
        _maxKeyGapMs = maxKeyGapMs;
        _idleFinalizeMs = idleFinalizeMs;
        _staleBufferMs = staleBufferMs;
    }

    /// <summary>
    /// Регистрирует приём Raw Input. Бросает исключение, если регистрация не удалась — монитор
    /// тогда работает только по базе.
    /// </summary>
    public void Install()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_source != null) return;
        _source = SourceOverride?.Invoke(this) ?? RawInputWindow.Start(this);
        _idleTimer = new Timer(_ => CheckIdle(), null, 50, 50);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _idleTimer?.Dispose();
        _idleTimer = null;
        try { _source?.Dispose(); } catch (Exception) { }
        _source = null;
        lock (_lock) _buffers.Clear();
    }

    /// <summary>
    /// Одно нажатие или отпускание клавиши устройства device. timestamp — отметка Stopwatch
    /// нажатия, lagMs — на сколько сообщение опоздало к обработке.
    /// </summary>
    internal void OnKey(string device, ushort vkey, bool keyDown, long timestamp, int lagMs)
    {
        WbScanCapture? finished = null;
        lock (_lock)
        {
            if (!_buffers.TryGetValue(device, out var buffer))
            {
                buffer = new KeyBuffer();
                _buffers[device] = buffer;
            }

            if (vkey is VkShift or VkLShift or VkRShift)
            {
                buffer.Shift = keyDown;
                return;
            }
            if (!keyDown) return;

            if (vkey is VkControl or VkMenu or VkLWin or VkRWin or >= VkLControl and <= VkRMenu)
            {
                // Ctrl, Alt и Win — не часть кода: начатый набор сбрасывается.
                if (buffer.Text.Length > 0)
                {
                    buffer.Reset();
                    buffer.ModifierResets++;
                }
                return;
            }

            if (vkey is VkReturn or VkTab)
            {
                finished = Finish(device, buffer, vkey == VkReturn ? "enter" : "tab", timestamp);
            }
            else
            {
                var ch = Translate(vkey, buffer.Shift);
                if (ch == '\0') return;
                if (buffer.Text.Length > 0 && MsBetween(buffer.LastKeyTimestamp, timestamp) > _maxKeyGapMs)
                    finished = Finish(device, buffer, "gap", timestamp);
                if (buffer.Text.Length == 0) buffer.FirstKeyTimestamp = timestamp;
                buffer.Text.Append(ch);
                buffer.LastKeyTimestamp = timestamp;
                buffer.MaxLagMs = Math.Max(buffer.MaxLagMs, lagMs);
            }
        }

        if (finished != null) Raise(finished);
    }

    private void CheckIdle()
    {
        var now = Stopwatch.GetTimestamp();
        List<WbScanCapture>? finished = null;
        lock (_lock)
        {
            foreach (var (device, buffer) in _buffers)
            {
                if (buffer.Text.Length == 0) continue;
                var idleMs = MsBetween(buffer.LastKeyTimestamp, now);
                if (buffer.Text.Length >= _minScanLength && idleMs >= _idleFinalizeMs)
                {
                    var capture = Finish(device, buffer, "idle", now);
                    if (capture != null) (finished ??= new()).Add(capture);
                }
                else if (buffer.Text.Length < _minScanLength && idleMs >= _staleBufferMs)
                {
                    buffer.Reset();
                }
            }
        }

        if (finished == null) return;
        foreach (var capture in finished) Raise(capture);
    }

    /// <summary>Завершает набор устройства; короткий набор отбрасывается (null). Вызывается под _lock.</summary>
    private WbScanCapture? Finish(string device, KeyBuffer buffer, string reason, long finalizedTimestamp)
    {
        var code = buffer.Text.ToString();
        WbScanCapture? capture = null;
        if (code.Length >= _minScanLength)
        {
            var ageMs = MsBetween(finalizedTimestamp, Stopwatch.GetTimestamp());
            capture = new WbScanCapture(code, finalizedTimestamp, code.Length,
                MsBetween(buffer.FirstKeyTimestamp, buffer.LastKeyTimestamp),
                MsBetween(buffer.LastKeyTimestamp, finalizedTimestamp),
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - (long)ageMs)
            {
                MaxLagMs = buffer.MaxLagMs,
                ModifierResets = buffer.ModifierResets,
                EndReason = reason,
                Device = device
            };
        }
        buffer.Reset();
        buffer.ModifierResets = 0;
        return capture;
    }

    private void Raise(WbScanCapture capture)
    {
        try { ScanCaptured?.Invoke(this, capture); }
        catch (Exception ex) { DiagLog.Error("WB.scanner", ex); }
    }

    private static double MsBetween(long from, long to) => (to - from) * 1000d / Stopwatch.Frequency;

    /// <summary>Символ клавиши, как его набирает сканер в латинской раскладке; '\0' — не символ кода.</summary>
    private static char Translate(ushort vkey, bool shift)
    {
        if (vkey is >= 0x30 and <= 0x39)
            return shift ? ")!@#$%^&*("[vkey - 0x30] : (char)vkey;
        if (vkey is >= 0x41 and <= 0x5A)
            return shift ? (char)vkey : char.ToLowerInvariant((char)vkey);
        if (vkey is >= 0x60 and <= 0x69)
            return (char)('0' + vkey - 0x60);
        return vkey switch
        {
            0x6A => '*',
            0x6B => '+',
            0x6D => '-',
            0x6E => '.',
            0x6F => '/',
            0xBA => shift ? ':' : ';',
            0xBB => shift ? '+' : '=',
            0xBC => shift ? '<' : ',',
            0xBD => shift ? '_' : '-',
            0xBE => shift ? '>' : '.',
            0xBF => shift ? '?' : '/',
            0xDB => shift ? '{' : '[',
            0xDD => shift ? '}' : ']',
            0x20 => ' ',
            _ => '\0'
        };
    }

    private const ushort VkTab = 0x09, VkReturn = 0x0D, VkShift = 0x10, VkControl = 0x11, VkMenu = 0x12;
    private const ushort VkLWin = 0x5B, VkRWin = 0x5C, VkLShift = 0xA0, VkRShift = 0xA1;
    private const ushort VkLControl = 0xA2, VkRMenu = 0xA5;

    private sealed class KeyBuffer
    {
        public StringBuilder Text { get; } = new();
        public bool Shift { get; set; }
        public long FirstKeyTimestamp { get; set; }
        public long LastKeyTimestamp { get; set; }
        public int MaxLagMs { get; set; }
        public int ModifierResets { get; set; }

        public void Reset()
        {
            Text.Clear();
            MaxLagMs = 0;
        }
    }

    /// <summary>
    /// Скрытое окно сообщений (HWND_MESSAGE) на своём потоке: регистрирует клавиатуры для Raw
    /// Input и передаёт каждое WM_INPUT в OnKey.
    /// </summary>
    private sealed class RawInputWindow : IDisposable
    {
        private readonly WbRawInputScanner _owner;
        private readonly WndProc _wndProc;
        private readonly ManualResetEventSlim _ready = new();
        private readonly Dictionary<IntPtr, string> _deviceNames = new();
        private Thread? _thread;
        private IntPtr _hwnd;
        private Exception? _error;

        private RawInputWindow(WbRawInputScanner owner)
        {
            _owner = owner;
            _wndProc = WindowProc;
        }

        public static RawInputWindow Start(WbRawInputScanner owner)
        {
            var window = new RawInputWindow(owner);
            window._thread = new Thread(window.Run) { IsBackground = true, Name = "PRIDEVIO-WbRawInput" };
            window._thread.SetApartmentState(ApartmentState.STA);
            window._thread.Start();
            window._ready.Wait();
            if (window._error != null)
            {
                window.Dispose();
                throw window._error;
            }
            return window;
        }

        private void Run()
        {
            try
            {
                var hInstance = GetModuleHandle(null);
                var className = "PRIDEVIO.WbRawInput." + Environment.ProcessId + "." + GetHashCode();
                var wc = new WNDCLASSEX
                {
                    cbSize = (uint)Marshal.SizeOf<WNDCLASSEX>(),
                    lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_wndProc),
                    hInstance = hInstance,
                    lpszClassName = className
                };
                if (RegisterClassEx(ref wc) == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
                _hwnd = CreateWindowEx(0, className, string.Empty, 0, 0, 0, 0, 0, HwndMessage, IntPtr.Zero, hInstance, IntPtr.Zero);
                if (_hwnd == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
                var device = new RAWINPUTDEVICE { usUsagePage = 0x01, usUsage = 0x06, dwFlags = RidevInputSink, hwndTarget = _hwnd };
                if (!RegisterRawInputDevices([device], 1, (uint)Marshal.SizeOf<RAWINPUTDEVICE>()))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            catch (Exception ex)
            {
                _error = ex;
                _ready.Set();
                return;
            }

            _ready.Set();
            while (GetMessage(out var msg, IntPtr.Zero, 0, 0) > 0)
            {
                TranslateMessage(ref msg);
                DispatchMessage(ref msg);
            }
        }

        private IntPtr WindowProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            if (msg == WmInput)
            {
                try { HandleInput(lParam); }
                catch (Exception ex) { DiagLog.Error("WB.rawinput", ex); }
            }
            else if (msg == WmClose)
            {
                DestroyWindow(hwnd);
                PostQuitMessage(0);
                return IntPtr.Zero;
            }
            return DefWindowProc(hwnd, msg, wParam, lParam);
        }

        private void HandleInput(IntPtr lParam)
        {
            var now = Stopwatch.GetTimestamp();
            var lagMs = Math.Max(0, (int)(Environment.TickCount - GetMessageTime()));
            uint size = 0;
            var headerSize = (uint)Marshal.SizeOf<RAWINPUTHEADER>();
            GetRawInputData(lParam, RidInput, IntPtr.Zero, ref size, headerSize);
            if (size == 0) return;
            var buffer = Marshal.AllocHGlobal((int)size);
            try
            {
                if (GetRawInputData(lParam, RidInput, buffer, ref size, headerSize) != size) return;
                var header = Marshal.PtrToStructure<RAWINPUTHEADER>(buffer);
                if (header.dwType != RimTypeKeyboard) return;
                var keyboard = Marshal.PtrToStructure<RAWKEYBOARD>(buffer + (int)headerSize);
                var keyDown = keyboard.Message is WmKeyDown or WmSysKeyDown;
                _owner.OnKey(DeviceName(header.hDevice), keyboard.VKey, keyDown,
                    now - lagMs * Stopwatch.Frequency / 1000, lagMs);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>Короткий хэш имени устройства: для лога и раздельных наборов, без самого имени.</summary>
        private string DeviceName(IntPtr hDevice)
        {
            if (_deviceNames.TryGetValue(hDevice, out var known)) return known;
            var name = "kbd-" + hDevice.ToString("x");
            try
            {
                uint chars = 0;
                GetRawInputDeviceInfo(hDevice, RidiDeviceName, IntPtr.Zero, ref chars);
                if (chars > 0)
                {
                    var text = Marshal.AllocHGlobal((int)chars * 2);
                    try
                    {
                        if (GetRawInputDeviceInfo(hDevice, RidiDeviceName, text, ref chars) > 0)
                            name = "kbd-" + DiagLog.ShortHash(Marshal.PtrToStringUni(text) ?? name, 6);
                    }
                    finally { Marshal.FreeHGlobal(text); }
                }
            }
            catch (Exception) { }
            _deviceNames[hDevice] = name;
            return name;
        }

        public void Dispose()
        {
            if (_hwnd != IntPtr.Zero)
                PostMessage(_hwnd, WmClose, IntPtr.Zero, IntPtr.Zero);
            _thread?.Join(1000);
            _hwnd = IntPtr.Zero;
            _ready.Dispose();
        }

        private const uint WmInput = 0x00FF, WmClose = 0x0010, WmKeyDown = 0x0100, WmSysKeyDown = 0x0104;
        private const uint RidInput = 0x10000003, RidiDeviceName = 0x20000007, RimTypeKeyboard = 1, RidevInputSink = 0x00000100;
        private static readonly IntPtr HwndMessage = new(-3);

        private delegate IntPtr WndProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WNDCLASSEX
        {
            public uint cbSize;
            public uint style;
            public IntPtr lpfnWndProc;
            public int cbClsExtra;
            public int cbWndExtra;
            public IntPtr hInstance;
            public IntPtr hIcon;
            public IntPtr hCursor;
            public IntPtr hbrBackground;
            public string? lpszMenuName;
            public string lpszClassName;
            public IntPtr hIconSm;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RAWINPUTDEVICE
        {
            public ushort usUsagePage;
            public ushort usUsage;
            public uint dwFlags;
            public IntPtr hwndTarget;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RAWINPUTHEADER
        {
            public uint dwType;
            public uint dwSize;
            public IntPtr hDevice;
            public IntPtr wParam;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RAWKEYBOARD
        {
            public ushort MakeCode;
            public ushort Flags;
            public ushort Reserved;
            public ushort VKey;
            public uint Message;
            public uint ExtraInformation;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MSG
        {
            public IntPtr hwnd;
            public uint message;
            public IntPtr wParam;
            public IntPtr lParam;
            public uint time;
            public int ptX;
            public int ptY;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandle(string? moduleName);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern ushort RegisterClassEx(ref WNDCLASSEX wc);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateWindowEx(uint exStyle, string className, string windowName, uint style,
            int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] devices, uint count, uint size);

        [DllImport("user32.dll")]
        private static extern uint GetRawInputData(IntPtr rawInput, uint command, IntPtr data, ref uint size, uint headerSize);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern uint GetRawInputDeviceInfo(IntPtr device, uint command, IntPtr data, ref uint size);

        [DllImport("user32.dll")]
        private static extern int GetMessage(out MSG msg, IntPtr hwnd, uint min, uint max);

        [DllImport("user32.dll")]
        private static extern bool TranslateMessage(ref MSG msg);

        [DllImport("user32.dll")]
        private static extern IntPtr DispatchMessage(ref MSG msg);

        [DllImport("user32.dll")]
        private static extern IntPtr DefWindowProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool DestroyWindow(IntPtr hwnd);

        [DllImport("user32.dll")]
        private static extern void PostQuitMessage(int exitCode);

        [DllImport("user32.dll")]
        private static extern int GetMessageTime();
    }
}
