/*
 * Reads a short number from a bitmap with one Tesseract engine, which is created per instance and
 * set up at construction to accept only digits and a dash. Each recognition call encodes the
 * bitmap to PNG in memory and runs the engine. It then strips every other character and accepts
 * the text only if it matches the value pattern; any failure gives null rather than an exception.
 * The polarity fallback runs a second pass on an inverted copy, while the retry path records each
 * reading with its mean confidence and picks one by vote. All calls share the engine and return
 * empty results once the instance is disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;

namespace pridevio.Services;

/// <summary>
/// Локальное распознавание чисел на изображении через Tesseract OCR.
/// Данные обученной модели берутся из папки tessdata.
/// </summary>
[SupportedOSPlatform("windows10.0.19041.0")]
public sealed partial class TesseractOcrService : IDisposable
{
    /// <summary>
    /// Shared by every recognition call; the variables set in ConfigureForDigits stay on it, so
    /// they apply to every later page.
    /// </summary>
    private readonly TesseractOCR.Engine _engine;
    private readonly string _tessDataPath;
    private bool _disposed;
    /// <summary>
    /// Advanced only by RecognizeDigits; the call that brings it to 500 resets it to zero and
    /// clears the adaptive classifier.
    /// </summary>
    private int _framesSinceClear;

    public string ModelName { get; }

    /// <summary>
    /// Checks only for eng.traineddata in the default folder, so it can differ from what a
    /// constructor given another folder or model name would find.
    /// </summary>
    public static bool IsAvailable =>
        File.Exists(Path.Combine(GetDefaultTessDataPath(), "eng.traineddata"));

    public TesseractOcrService(string? tessDataPath = null, string modelName = "eng")
    {
        _tessDataPath = tessDataPath ?? GetDefaultTessDataPath();
        ModelName = modelName;

        // Both checks run before the engine is built, so a missing folder or model fails with a
        // file-system exception; for example, modelName "eng" requires eng.traineddata inside the
        // chosen folder.
        if (!Directory.Exists(_tessDataPath))
        {
            throw new DirectoryNotFoundException($"tessdata folder not found: {_tessDataPath}");
        }

        string modelPath = Path.Combine(_tessDataPath, modelName + ".traineddata");
        if (!File.Exists(modelPath))
        {
            throw new FileNotFoundException($"Trained data file not found: {modelPath}");
        }

        // The engine has to exist before ConfigureForDigits runs, because that method only sets
        // variables on it.
        _engine = new TesseractOCR.Engine(_tessDataPath, modelName, TesseractOCR.Enums.EngineMode.TesseractOnly);
        ConfigureForDigits();
    }

    /// <summary>
    /// Настройка Tesseract на чтение чисел: одна строка цифр, возможно с минусом.
    /// </summary>
    private void ConfigureForDigits()
    {
        // PSM 6: один однородный блок текста.
        // Разрешены только цифры и минус.
        _engine.DefaultPageSegMode = TesseractOCR.Enums.PageSegMode.SingleBlock;
        // The whitelist limits what Tesseract emits, but the text is still filtered by
        // DigitsAndDashRegex and checked by IsValidValue afterwards.
        _engine.SetVariable("tessedit_char_whitelist", "0123456789-");
        // Словари для чисел не нужны.
        _engine.SetVariable("load_system_dawg", "0");
        _engine.SetVariable("load_freq_dawg", "0");
        // Инверсия выключена: инвертированное изображение подаёт RecognizeDigitsWithPolarityFallback.
        _engine.SetVariable("tessedit_do_invert", "0");

        _engine.SetVariable("classify_bln_numeric_mode", "1");

        // Адаптивный классификатор выключен, чтобы результат не зависел от предыдущих кадров.
        _engine.SetVariable("classify_enable_adaptive_matcher", "0");
        _engine.SetVariable("classify_enable_learning", "0");
    }

    /// <summary>
    /// Распознать цифры: если исходное изображение не распознано, попытаться распознать инвертированное.
    /// </summary>
    public string? RecognizeDigitsWithPolarityFallback(Bitmap bitmap, bool tryInverted)
    {
        string? text = RecognizeDigits(bitmap);
        // A null first result means either nothing was read or the text failed validation; only
        // then, and only when asked, is an inverted copy tried, so a valid first reading always
        // wins.
        if (text is not null || !tryInverted)
        {
            return text;
        }

        using Bitmap inverted = ImagePreprocessor.Invert(bitmap);
        return RecognizeDigits(inverted);
    }

    /// <summary>
    /// Распознать изображение с числом. Возвращает строку из цифр и минуса
    /// или null, если значение не распознано или не проходит проверку.
    /// </summary>
    public string? RecognizeDigits(Bitmap bitmap)
    {
        // After Dispose the engine is released, so the call returns null instead of using it.
        if (_disposed)
        {
            return null;
        }
        try
        {
            // A failure while clearing the classifier is swallowed, so it never costs the current
            // frame its reading.
            if (++_framesSinceClear >= 500)
            {
                _framesSinceClear = 0;
                try
                {
                    // Периодическая очистка адаптивного классификатора.
                    _engine.ClearAdaptiveClassifier();
                }
                catch
                {
                    // ignore
                }
            }
            // The engine loads encoded image bytes here, so the bitmap is first saved as PNG into
            // memory.
            using var memoryStream = new MemoryStream();
            bitmap.Save(memoryStream, ImageFormat.Png);
            using var pix = TesseractOCR.Pix.Image.LoadFromMemory(memoryStream.ToArray());
            using var page = _engine.Process(pix);
            string text = (page.Text ?? "").Trim();

            // Trim removes only the ends, and the regex then drops everything else that is not a
            // digit or dash; for example, " 12 3\n" becomes "123".
            string cleaned = DigitsAndDashRegex().Replace(text, "");
            if (string.IsNullOrEmpty(cleaned))
            {
                return null;
            }

            // For example, "123-4" passes, while "0123", "12345", "12-" or "-5" fail and give
            // null.
            return IsValidValue(cleaned) ? cleaned : null;
        }
        catch
        {
            // Any engine or image error is reported as null, the same as an unreadable value.
            return null;
        }
    }

    /// <summary>
    /// Распознать цифры и вернуть уверенность OCR (для smart retry).
    /// </summary>
    public (string? Value, float Confidence, string RawText) RecognizeDigitsWithInfo(Bitmap bitmap)
    {
        if (_disposed)
        {
            return (null, 0f, "");
        }

        try
        {
            using var memoryStream = new MemoryStream();
            bitmap.Save(memoryStream, ImageFormat.Png);
            using var pix = TesseractOCR.Pix.Image.LoadFromMemory(memoryStream.ToArray());
            using var page = _engine.Process(pix);

            string text = (page.Text ?? "").Trim();
            // The confidence is returned even when the value is rejected, so the caller can weigh
            // or log the raw reading.
            float confidence = page.MeanConfidence;
            string cleaned = DigitsAndDashRegex().Replace(text, "");
            // Unlike RecognizeDigits, this path does not advance _framesSinceClear and has no
            // early return on empty text; an empty cleaned string simply fails IsValidValue.
            string? value = IsValidValue(cleaned) ? cleaned : null;

            return (value, confidence, text);
        }
        catch (Exception ex)
        {
            // The exception message goes into RawText, so the caller can log why nothing was read.
            return (null, 0f, $"Error: {ex.Message}");
        }
    }

    /// <summary>
    /// Распознать цифры с попытками, выбирая результат с наибольшей уверенностью.
    /// </summary>
    public (string? Value, float Confidence, string RawText) RecognizeDigitsWithRetry(Bitmap bitmap)
    {
        if (_disposed)
        {
            return (null, 0f, "");
        }

        var results = new List<(string? Value, float Confidence, string RawText)>();
        const float minConfidenceThreshold = 0f;
        const int maxAttempts = 1;

        try
        {
            // Изображение передаётся в памяти как PNG, без записи на диск.
            using var memoryStream = new MemoryStream();
            bitmap.Save(memoryStream, ImageFormat.Png);
            // Encoded once outside the loop so that every attempt loads the same bytes.
            byte[] pngBytes = memoryStream.ToArray();

            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                using var pix = TesseractOCR.Pix.Image.LoadFromMemory(pngBytes);
                using var page = _engine.Process(pix);

                string text = (page.Text ?? "").Trim();
                float confidence = page.MeanConfidence;
                string cleaned = DigitsAndDashRegex().Replace(text, "");
                string? value = IsValidValue(cleaned) ? cleaned : null;

                results.Add((value, confidence, text));

                // With a threshold of 0 and a single attempt, any valid value with non-negative
                // confidence returns here; SelectBestResult is reached only when that reading
                // fails this test.
                if (value is not null && confidence >= minConfidenceThreshold)
                {
                    if (DiagnosticService.IsEnabled)
                        DiagnosticService.Instance.LogEvent("OCR_OK",
                            $"Attempt {attempt + 1}: {value} (conf={confidence:F2}) >= {minConfidenceThreshold:F2}");
                    return (value, confidence, text);
                }

                if (DiagnosticService.IsEnabled)
                    DiagnosticService.Instance.LogEvent("OCR_RETRY",
                        $"Attempt {attempt + 1}: {value ?? "null"} (conf={confidence:F2}) < {minConfidenceThreshold:F2}, retrying...");
            }

            // All attempts failed to meet threshold — return the best result
            return SelectBestResult(results);
        }
        catch (Exception ex)
        {
            return (null, 0f, $"Error: {ex.Message}");
        }
    }

    /// <summary>
    /// Выбрать лучший результат из нескольких попыток.
    /// Приоритет: 1) значение, встретившееся чаще всего среди валидных; 2) при равенстве — наибольшая уверенность.
    /// Если валидных нет — результат с наибольшей уверенностью.
    /// </summary>
    private static (string? Value, float Confidence, string RawText) SelectBestResult(
        List<(string? Value, float Confidence, string RawText)> results)
    {
        // The loop always adds at least one entry while maxAttempts is positive, so this guard
        // covers only an empty list.
        if (results.Count == 0)
        {
            return (null, 0f, "");
        }

        var validResults = results.Where(r => r.Value is not null).ToList();
        if (validResults.Count == 0)
        {
            // With no valid reading, the most confident raw reading is returned with its Value
            // still null, so the caller still gets RawText and Confidence.
            return results.OrderByDescending(r => r.Confidence).First();
        }

        // Example: readings 12 (0.8), 12 (0.6) and 17 (0.9) give 12 two votes against one, so 12
        // wins with confidence 0.8 and the raw text of its 0.8 reading; when counts tie, the
        // higher best confidence decides.
        var voting = validResults
            .GroupBy(r => r.Value!)
            .Select(g => new
            {
                Value = g.Key,
                Count = g.Count(),
                BestConfidence = g.Max(r => r.Confidence),
                BestRawText = g.OrderByDescending(r => r.Confidence).First().RawText
            })
            .OrderByDescending(g => g.Count)
            .ThenByDescending(g => g.BestConfidence)
            .First();

        if (DiagnosticService.IsEnabled)
        {
            string votes = string.Join(", ", validResults
                .GroupBy(r => r.Value!)
                .Select(g => $"{g.Key}={g.Count()}"));
            DiagnosticService.Instance.LogEvent("OCR_VOTE",
                $"Results: {votes} → winner: {voting.Value}");
        }

        return (voting.Value, voting.BestConfidence, voting.BestRawText);
    }

    /// <summary>
    /// Путь к папке tessdata: рядом с приложением, в родительской папке, в Program Files
    /// или в %LOCALAPPDATA%\Tesseract-OCR\tessdata.
    /// </summary>
    private static string GetDefaultTessDataPath()
    {
        // The candidates are checked in order and the first folder that exists is used.
        string baseDirectory = AppContext.BaseDirectory;

        string bundled = Path.Combine(baseDirectory, "tessdata");
        if (Directory.Exists(bundled))
        {
            return bundled;
        }

        string parentRoot = Path.Combine(Directory.GetParent(Path.TrimEndingDirectorySeparator(baseDirectory))?.FullName ?? baseDirectory, "tessdata");
        if (Directory.Exists(parentRoot))
        {
            return parentRoot;
        }

        string[] candidates =
        {
            @"C:\Program Files\Tesseract-OCR\tessdata",
            @"C:\Program Files (x86)\Tesseract-OCR\tessdata",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Tesseract-OCR", "tessdata"),
        };

        foreach (string candidate in candidates)
        {
            if (Directory.Exists(candidate))
            {
                return candidate;
            }
        }

        // When no candidate exists, the bundled path is still returned, so the constructor's
        // directory check raises the error and IsAvailable reports false.
        return bundled;
    }

    /// <summary>Все символы, кроме цифр и минуса.</summary>
    [GeneratedRegex(@"[^\d\-]")]
    private static partial Regex DigitsAndDashRegex();

    /// <summary>Значение 1..9999, с необязательным «-1..99» после минуса; без ведущего нуля.</summary>
    [GeneratedRegex(@"^([1-9]\d{0,3})(-([1-9]\d{0,1}))?$")]
    private static partial Regex ValidValueRegex();

    private static bool IsValidValue(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        return ValidValueRegex().IsMatch(value);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before the engine is released, so a second Dispose returns early and
        // later recognition calls return empty results.
        _disposed = true;
        _engine.Dispose();
    }
}
