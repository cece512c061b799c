/*
 * Capture loop of the manual profile. While capturing, the chosen screen area is grabbed every
 * CaptureIntervalMs, prepared by ImagePreprocessor, read by TesseractOcrService and handed to
 * OcrStabilizer; a number the stabilizer confirms is announced through NumberDetected and printed
 * through PrintService. The area is kept in Settings (CaptureSettings) and saved into the program
 * settings on request. Events are raised on the capture thread.
 */
using System.Drawing;
using pridevio.Helpers;
using pridevio.Models;

namespace pridevio.Services;

public sealed class CaptureService : IDisposable
{
    /// <summary>Источник печати в журнале и статистике.</summary>
    private const string PrintSource = "capture";

    /// <summary>Наименьшая сторона области захвата, px.</summary>
    private const int MinAreaSize = 10;

    /// <summary>Наибольшая сторона области захвата, px.</summary>
    private const int MaxAreaSize = 4096;

    private readonly PrintService _printService;
    private readonly SettingsService _settingsService;
    private readonly OcrStabilizer _stabilizer = new();
    private readonly object _lock = new();
    /// <summary>Один кадр за раз: движок OCR не потокобезопасен, а прежний цикл может дочитывать кадр.</summary>
    private readonly object _frameLock = new();
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private TesseractOcrService? _ocr;
    private string? _lastError;
    private volatile bool _isCapturing;
    private bool _disposed;

    public CaptureSettings Settings { get; set; } = new();

    public bool IsCapturing => _isCapturing;

    public event EventHandler<string>? StatusChanged;
    public event EventHandler? CaptureStarted;
    public event EventHandler? CaptureStopped;
    public event EventHandler<string>? NumberDetected;
    /// <summary>Текст ошибки захвата; null — ошибка снята.</summary>
    public event EventHandler<string?>? ErrorChanged;

    public CaptureService(PrintService printService, SettingsService settingsService)
    {
        _printService = printService;
        _settingsService = settingsService;
        _stabilizer.StableValueReady += OnStableValue;
    }

    public bool HasValidCaptureArea()
    {
        var area = Settings.CaptureArea;
        return area.Width >= MinAreaSize && area.Height >= MinAreaSize &&
               area.Width <= MaxAreaSize && area.Height <= MaxAreaSize;
    }

    /// <summary>
    /// Принимает область в физических пикселях экрана; слишком малая или слишком большая не
    /// меняет текущую и сообщается в статусе.
    /// </summary>
    public void SetCaptureArea(Rectangle area)
    {
        if (area.Width < MinAreaSize || area.Height < MinAreaSize)
        {
            StatusChanged?.Invoke(this, Messages.Capture.AreaTooSmall(MinAreaSize));
            return;
        }

        if (area.Width > MaxAreaSize || area.Height > MaxAreaSize)
        {
            StatusChanged?.Invoke(this, Messages.Capture.AreaTooLarge(MaxAreaSize));
            return;
        }

        Settings.CaptureArea = area;
        // Новая область — прежнее число к ней не относится.
        _stabilizer.Reset();
    }

    public void SaveCaptureAreaSettings()
    {
        try
        {
            _settingsService.Settings.CaptureSettings.CaptureArea = Settings.CaptureArea;
            _settingsService.Save();
            StatusChanged?.Invoke(this, Messages.Capture.AreaSaved(Settings.CaptureArea.Width, Settings.CaptureArea.Height));
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke(this, Messages.Capture.SaveError(ex.Message));
        }
    }

    /// <summary>Снимок области захвата; null, если области нет или снять не удалось.</summary>
    public Bitmap? CapturePreview()
    {
        if (!HasValidCaptureArea())
            return null;
        try
        {
            return ScreenCapture.CaptureBitmap(Settings.CaptureArea);
        }
        catch (Exception ex)
        {
            SetError(Messages.Capture.FrameError(ex.Message));
            return null;
        }
    }

    /// <summary>Изображение в том виде, в каком его читает OCR.</summary>
    public Bitmap? ProcessImageForOCR(Bitmap bitmap) => ImagePreprocessor.PreprocessForOcr(bitmap);

    /// <summary>Снимок всего основного дисплея; null при ошибке.</summary>
    public Bitmap? CaptureMainDisplayDirect()
    {
        try
        {
            var screen = System.Windows.Forms.Screen.PrimaryScreen;
            return screen is null ? null : ScreenCapture.CaptureBitmap(screen.Bounds);
        }
        catch (Exception ex)
        {
            SetError(Messages.Capture.FrameError(ex.Message));
            return null;
        }
    }

    public void StartCapture()
    {
        lock (_lock)
        {
            if (_isCapturing)
                return;

            if (_ocr is null)
            {
                try
                {
                    _ocr = new TesseractOcrService();
                }
                catch (Exception ex)
                {
                    SetError(Messages.Capture.OcrInitError(ex.Message));
                    return;
                }
            }

            _stabilizer.Reset();
            _cts = new CancellationTokenSource();
            _isCapturing = true;
            var token = _cts.Token;
            _loop = Task.Run(() => CaptureLoopAsync(token));
        }

        SetError(null);
        CaptureStarted?.Invoke(this, EventArgs.Empty);
        StatusChanged?.Invoke(this, Messages.Capture.Started);
    }

    public void StopCapture()
    {
        lock (_lock)
        {
            if (!_isCapturing)
                return;
            _isCapturing = false;
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
            _loop = null;
        }

        _stabilizer.FinalizeTracking();
        CaptureStopped?.Invoke(this, EventArgs.Empty);
        StatusChanged?.Invoke(this, Messages.Capture.Stopped);
    }

    private async Task CaptureLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                using (var frame = ScreenCapture.CaptureBitmap(Settings.CaptureArea))
                {
                    ProcessFrame(frame);
                }
                SetError(null);
            }
            catch (Exception ex)
            {
                SetError(Messages.Capture.FrameError(ex.Message));
            }

            try
            {
                await Task.Delay(Math.Max(50, Settings.CaptureIntervalMs), token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Один кадр: подготовка, распознавание и стабилизация. Пустой кадр или нечитаемое число
    /// считаются отсутствием числа.
    /// </summary>
    internal void ProcessFrame(Bitmap frame)
    {
        lock (_frameLock)
        {
            if (_disposed)
                return;
            var ocr = _ocr ??= new TesseractOcrService();
            using var prepared = ImagePreprocessor.Preprocess(frame);
            if (prepared is null || prepared.LooksEmpty)
            {
                _stabilizer.ProcessValue(null);
                return;
            }

            var (value, confidence, _) = ocr.RecognizeDigitsWithRetry(prepared.Image);
            _stabilizer.ProcessValue(value, confidence);
        }
    }

    /// <summary>Число подтверждено стабилизатором: сообщаем и печатаем.</summary>
    private void OnStableValue(string number)
    {
        NumberDetected?.Invoke(this, number);
        if (!_printService.Settings.AutoPrint)
        {
            PrintService.LogPrintSkipped(PrintSource, string.Empty, number, "autoprint-off", null);
            return;
        }

        _printService.PrintNumberAsync(number, PrintSource, string.Empty);
    }

    private void SetError(string? error)
    {
        if (string.Equals(_lastError, error, StringComparison.Ordinal))
            return;
        _lastError = error;
        ErrorChanged?.Invoke(this, error);
    }

    public void Dispose()
    {
        StopCapture();
        _stabilizer.StableValueReady -= OnStableValue;
        lock (_frameLock)
        {
            _disposed = true;
            _ocr?.Dispose();
            _ocr = null;
        }
    }
}
