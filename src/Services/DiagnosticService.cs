using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Collections.Concurrent;
using System.Globalization;
using pridevio.Helpers;

namespace pridevio.Services
{
    /// <summary>
    /// Comprehensive diagnostic service for debugging capture and OCR issues.
    /// Enabled via marker file, logs all frames and decisions to a session folder.
    /// </summary>
    public sealed class DiagnosticService : IDisposable
    {
        private static readonly Lazy<DiagnosticService> _instance =
            new Lazy<DiagnosticService>(() => new DiagnosticService());

        public static DiagnosticService Instance => _instance.Value;

        // "Is diagnostic mode enabled?" is decided exactly once per process by
        // checking the marker file. A restart is required to enable diagnostics.
        static readonly bool s_isEnabled = ComputeIsEnabled();

        public static bool IsEnabled => s_isEnabled;

        static bool ComputeIsEnabled()
        {
            try
            {
                var markerPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PRIDEVIO", "DIAGNOSTIC_MODE");
                return File.Exists(markerPath);
            }
            catch
            {
                return false;
            }
        }

        readonly string _diagnosticFolder;
        readonly string _sessionId;
        readonly object _logLock = new object();
        StreamWriter _logWriter;
        int _frameCounter;
        bool _disposed;

        // Track consecutive empty frames for aggregation
        int _consecutiveEmptyCount;
        string _lastOcrResult = "";
        const int EmptyFrameSaveInterval = 50; // Save image every 50 frames when empty for sanity check

        // Dedupe for LogEvent — concurrent because logging may happen from
        // several threads at once.
        readonly ConcurrentDictionary<string, DateTime> _lastLoggedEvents = new ConcurrentDictionary<string, DateTime>();

        private DiagnosticService()
        {
            _sessionId = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            _diagnosticFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PRIDEVIO",
                "Diagnostics",
                _sessionId);
        }

        /// <summary>
        /// Initialize the diagnostic session. Must be called at app startup.
        /// </summary>
        public void Initialize()
        {
            if (!IsEnabled || _disposed) return;

            try
            {
                Directory.CreateDirectory(_diagnosticFolder);

                var logPath = Path.Combine(_diagnosticFolder, "diagnostic_log.txt");
                _logWriter = new StreamWriter(logPath, append: false, encoding: Encoding.UTF8)
                {
                    AutoFlush = true
                };

                WriteLogInternal("=" + new string('=', 79));
                WriteLogInternal($"DIAGNOSTIC SESSION STARTED: {_sessionId}");
                WriteLogInternal($"Folder: {DiagnosticsUploader.MaskUserPath(_diagnosticFolder)}");
                WriteLogInternal($"App Version: {typeof(DiagnosticService).Assembly.GetName().Version}");
                WriteLogInternal($"OS: {Environment.OSVersion}");
                WriteLogInternal($"Machine: {Environment.MachineName}");
                WriteLogInternal("=" + new string('=', 79));
                WriteLogInternal("");

                // Cleanup old sessions
                CleanupOldSessions();
            }
            catch (Exception)
            {
                // Fail silently - diagnostics should never break the app
            }
        }

        /// <summary>
        /// Log full screen capture before any processing.
        /// </summary>
        public void LogCapture(Bitmap captured, string context = "")
        {
            if (!IsEnabled || _disposed || captured == null) return;

            try
            {
                var frameId = Interlocked.Increment(ref _frameCounter);
                var timestamp = DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);

                // Save captured image
                var imagePath = Path.Combine(_diagnosticFolder, $"frame_{frameId:D5}_captured.png");
                lock (_logLock)
                {
                    captured.Save(imagePath, ImageFormat.Png);
                }

                WriteLog($"[CAPTURE] Frame #{frameId} | {captured.Width}x{captured.Height}px | {context}");
            }
            catch (Exception ex)
            {
                WriteLog($"[CAPTURE ERROR] {ex.Message}");
            }
        }

        /// <summary>
        /// Log OCR/Tesseract processing for a captured frame.
        /// Aggregates consecutive empty frames and logs detections/rejections in full.
        /// </summary>
        public void LogOcrProcessing(
            int frameId,
            Bitmap original,
            Bitmap preprocessed,
            string tesseractRawText,
            string extractedNumber,
            float confidence = 0f)
        {
            if (!IsEnabled || _disposed) return;

            try
            {
                var timestamp = DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
                var isEmpty = string.IsNullOrWhiteSpace(extractedNumber);
                var resultStr = isEmpty ? "(empty)" : extractedNumber;

                // Check if this is an empty frame that should be aggregated
                if (isEmpty && _lastOcrResult == "(empty)")
                {
                    _consecutiveEmptyCount++;

                    // Log summary every N frames instead of every frame
                    if (_consecutiveEmptyCount % EmptyFrameSaveInterval != 0)
                    {
                        return; // Skip logging this frame
                    }

                    WriteLog($"[OCR] ... {_consecutiveEmptyCount} consecutive empty frames (last: #{frameId})");

                    // Save images periodically for sanity check
                    SaveFrameImages(frameId, original, preprocessed);
                    return;
                }

                // If we had consecutive empties and now got a result, log the transition
                if (_consecutiveEmptyCount > 0 && !isEmpty)
                {
                    WriteLog($"[OCR] === End of {_consecutiveEmptyCount} empty frames ===");
                }

                // Reset counter and track state
                if (isEmpty && _lastOcrResult != "(empty)")
                {
                    _consecutiveEmptyCount = 1;
                }
                else if (!isEmpty)
                {
                    _consecutiveEmptyCount = 0;
                }

                _lastOcrResult = resultStr;

                var sb = new StringBuilder();
                sb.AppendLine($"[OCR] Frame #{frameId} | {timestamp}");

                if (original != null)
                {
                    sb.Append($"  Size: {original.Width}x{original.Height}");
                    if (preprocessed != null && (preprocessed.Width != original.Width || preprocessed.Height != original.Height))
                        sb.Append($" → {preprocessed.Width}x{preprocessed.Height}");
                    sb.AppendLine();
                }

                sb.AppendLine($"  Raw: \"{EscapeForLog(tesseractRawText)}\"");

                if (confidence > 0f)
                {
                    sb.AppendLine($"  Confidence: {confidence:F2}");
                }

                sb.AppendLine($"  Result: {resultStr}");

                WriteLog(sb.ToString());

                // Save images for detected/rejected numbers
                SaveFrameImages(frameId, original, preprocessed);
            }
            catch (Exception ex)
            {
                WriteLog($"[OCR LOG ERROR] {ex.Message}");
            }
        }

        /// <summary>
        /// Save frame images to disk for sanity checking.
        /// </summary>
        private void SaveFrameImages(int frameId, Bitmap original, Bitmap preprocessed)
        {
            try
            {
                if (original != null)
                {
                    var origPath = Path.Combine(_diagnosticFolder, $"frame_{frameId:D5}_original.png");
                    lock (_logLock)
                    {
                        original.Save(origPath, ImageFormat.Png);
                    }
                }

                if (preprocessed != null)
                {
                    var procPath = Path.Combine(_diagnosticFolder, $"frame_{frameId:D5}_preprocessed.png");
                    lock (_logLock)
                    {
                        preprocessed.Save(procPath, ImageFormat.Png);
                    }
                }
            }
            catch
            {
                // Fail silently
            }
        }

        /// <summary>
        /// Log stabilizer decision-making process.
        /// </summary>
        public void LogStabilizerDecision(
            string currentValue,
            int hitCount,
            int requiredHits,
            string lastPrinted,
            bool accepted,
            string reason)
        {
            if (!IsEnabled || _disposed) return;

            // Throttle stabilizer logs - avoid spamming identical messages
            var eventKey = $"stabilizer_{currentValue}_{accepted}";
            if (ShouldSkipDuplicateLog(eventKey, TimeSpan.FromMilliseconds(500)))
                return;

            var sb = new StringBuilder();
            sb.AppendLine($"[STABILIZER] Value: \"{currentValue}\"");
            sb.AppendLine($"  Hits: {hitCount}/{requiredHits}");
            sb.AppendLine($"  Last printed: \"{lastPrinted ?? "(none)"}\"");
            sb.AppendLine($"  Decision: {(accepted ? "ACCEPTED" : "REJECTED")}");
            sb.AppendLine($"  Reason: {reason}");

            WriteLog(sb.ToString());
        }

        /// <summary>
        /// Log print operation result.
        /// </summary>
        public void LogPrint(string number, bool success, string errorMessage = null)
        {
            if (!IsEnabled || _disposed) return;

            var sb = new StringBuilder();
            sb.AppendLine($"[PRINT] Number: \"{number}\"");
            sb.AppendLine($"  Status: {(success ? "SUCCESS" : "FAILED")}");

            if (!success && !string.IsNullOrEmpty(errorMessage))
            {
                sb.AppendLine($"  Error: {errorMessage}");
            }

            WriteLog(sb.ToString());
        }

        /// <summary>
        /// Log any generic diagnostic event.
        /// </summary>
        public void LogEvent(string category, string message, bool allowDuplicate = false)
        {
            if (!IsEnabled || _disposed) return;

            if (!allowDuplicate)
            {
                var eventKey = $"{category}_{message}";
                if (ShouldSkipDuplicateLog(eventKey, TimeSpan.FromSeconds(1)))
                    return;
            }

            WriteLog($"[{category}] {message}");
        }

        /// <summary>
        /// Get the current diagnostic folder path.
        /// </summary>
        public string GetDiagnosticFolderPath() => _diagnosticFolder;

        /// <summary>
        /// Get current frame counter value.
        /// </summary>
        public int GetCurrentFrameId() => _frameCounter;

        /// <summary>
        /// Increment and return the next frame ID.
        /// </summary>
        public int NextFrameId() => Interlocked.Increment(ref _frameCounter);

        private void WriteLog(string message)
        {
            if (_disposed) return;

            var timestamp = DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
            var logLine = $"{timestamp} {message}";
            WriteLogInternal(logLine);
        }

        private void WriteLogInternal(string message)
        {
            try
            {
                lock (_logLock)
                {
                    _logWriter?.WriteLine(message);
                    Console.WriteLine(message); // Also output to console for debugging
                }
            }
            catch
            {
                // Ignore logging errors
            }
        }

        // True if this event key was already logged within the last
        // minInterval.
        bool ShouldSkipDuplicateLog(string eventKey, TimeSpan minInterval)
        {
            var now = DateTime.UtcNow;
            if (_lastLoggedEvents.TryGetValue(eventKey, out var lastLog) &&
                now - lastLog < minInterval)
                return true;

            _lastLoggedEvents[eventKey] = now;
            return false;
        }

        private static string EscapeForLog(string text)
        {
            if (string.IsNullOrEmpty(text)) return "(empty)";
            return text
                .Replace("\r", "\\r")
                .Replace("\n", "\\n")
                .Replace("\t", "\\t");
        }

        private void CleanupOldSessions()
        {
            try
            {
                var diagParentPath = Path.GetDirectoryName(_diagnosticFolder);
                if (diagParentPath == null || !Directory.Exists(diagParentPath))
                    return;

                var sessions = Directory.GetDirectories(diagParentPath)
                    .Select(d => new DirectoryInfo(d))
                    .OrderByDescending(d => d.CreationTime)
                    .Skip(5)
                    .ToList();

                foreach (var oldSession in sessions)
                {
                    try
                    {
                        oldSession.Delete(recursive: true);
                    }
                    catch
                    {
                        // Ignore cleanup failures for old sessions
                    }
                }
            }
            catch
            {
                // Ignore cleanup errors
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            try
            {
                WriteLogInternal("");
                WriteLogInternal("=" + new string('=', 79));
                WriteLogInternal($"DIAGNOSTIC SESSION ENDED: {_sessionId}");
                WriteLogInternal($"Total frames processed: {_frameCounter}");
                WriteLogInternal("=" + new string('=', 79));

                lock (_logLock)
                {
                    _logWriter?.Flush();
                    _logWriter?.Dispose();
                    _logWriter = null;
                }
            }
            catch
            {
                // Ignore disposal errors
            }
        }
    }
}
