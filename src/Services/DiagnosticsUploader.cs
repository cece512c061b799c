/*
 * Packs the application's own log and diagnostic files into zip archives and posts them to a
 * storage endpoint, but only while two marker files exist in the data folder. A run lists
 * whitelisted files and compares each file's length and last-write time with a JSON state file, so
 * only changed files are picked. It caps the run by a byte budget, then compresses the chosen
 * files into one or more temporary parts, each with a manifest; it takes file tails and removes
 * user paths from diagnostic text. The parts are uploaded one by one, and each accepted part
 * updates and saves the state at once, so a failed or cancelled run later resends only what was
 * not accepted. One semaphore lets only one of the scheduled loop, the exit upload and on-demand
 * runs work at a time; the static instance is started by StartIfEnabled and stopped by
 * ShutdownOnExit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using pridevio.Helpers;
using pridevio.Models;

namespace pridevio.Services;

public sealed class DiagnosticsUploader : IDisposable
{
    /// <summary>
    /// Settings for one uploader. Defaults come from app settings and constants, and a caller can
    /// replace the data folder, endpoint, device id source, log sink and HTTP handler.
    /// </summary>
    internal sealed class Options
    {
        public string DataFolder { get; set; } = AppSettings.AppDataFolder;
        public string BaseUrl { get; set; } = SupabaseSecrets.GetProjectUrl();
        public string ApiKey { get; set; } = SupabaseSecrets.GetAnonKey();
        /// <summary>
        /// Temporary zip parts are built here. Start deletes every *.zip already in this folder, so
        /// no other code should keep zips in it.
        /// </summary>
        public string TempFolder { get; set; } = Path.Combine(Path.GetTempPath(), "PVZ123DiagUpload");
        public string MachineName { get; set; } = Environment.MachineName;
        /// <summary>
        /// When null, GetDeviceHash asks the system device id service instead.
        /// </summary>
        public Func<string>? DeviceIdProvider { get; set; }
        public Func<IEnumerable<string>>? ContextProvider { get; set; }
        /// <summary>
        /// When set, WriteLog sends each message here instead of appending to the data folder's
        /// wb_monitor.log.
        /// </summary>
        public Action<string>? Log { get; set; }
        public HttpMessageHandler? Handler { get; set; }
        /// <summary>
        /// When true, the constructor refuses any base URL that is not an absolute HTTPS address on
        /// an allowed host.
        /// </summary>
        public bool RequireTrustedHttps { get; set; } = true;
        /// <summary>
        /// 45L &lt;&lt; 20 is 45 × 1,048,576 = 47,185,920 bytes, the target upper size of one zip
        /// part; MaxFileBytes is derived from it.
        /// </summary>
        public long MaxPartBytes { get; set; } = 45L << 20;
        /// <summary>
        /// Raw-byte budget for one run (150 MiB), counted per file with the MaxFileBytes cap; the
        /// newest changed file is always taken, even if it alone exceeds the budget.
        /// </summary>
        public long MaxBytesPerRun { get; set; } = 150L << 20;
        public TimeSpan FirstDelay { get; set; } = Constants.DiagnosticsUpload.FirstUploadDelay;
        public TimeSpan Interval { get; set; } = Constants.DiagnosticsUpload.UploadInterval;
        public TimeSpan RequestTimeout { get; set; } = Constants.DiagnosticsUpload.RequestTimeout;
    }

    /// <summary>
    /// Outcome of one run. Success together with Skipped means a marker file was missing. Error
    /// holds a short reason after a failure or cancellation. ObjectPaths gets one entry per part
    /// the server accepted.
    /// </summary>
    internal sealed class RunResult
    {
        public bool Success { get; set; }
        public bool Skipped { get; set; }
        public int FilesSent { get; set; }
        public long BytesSent { get; set; }
        public int FilesDeferred { get; set; }
        public string? Error { get; set; }
        public List<string> ObjectPaths { get; } = new();
        public List<string> EntryNames { get; } = new();
        public override string ToString() => $"success={Success} skipped={Skipped} files={FilesSent} bytes={BytesSent} parts={ObjectPaths.Count} deferred={FilesDeferred} error={Error}";
    }

    /// <summary>
    /// Snapshot of one file taken while listing. Length and LastWriteUtcTicks become the saved mark
    /// and also limit how much is read, so bytes appended afterwards wait for the next run.
    /// </summary>
    private sealed class Candidate
    {
        public required string FullPath { get; init; }
        public required string RelativePath { get; init; }
        public required long Length { get; init; }
        public required long LastWriteUtcTicks { get; init; }
    }

    /// <summary>
    /// One temporary zip being built. Files are marked as sent only once this part is accepted;
    /// Size is filled only after the archive has been closed.
    /// </summary>
    private sealed class PartFile
    {
        public required string Path { get; init; }
        public List<Candidate> Files { get; } = new();
        public List<string> ManifestLines { get; } = new();
        public long Size { get; set; }
    }

    /// <summary>
    /// A failure whose message is ready for the run log; RunCoreAsync stores it without the
    /// exception type name.
    /// </summary>
    private class UploadException : Exception
    {
        public UploadException(string message) : base(message) { }
    }

    /// <summary>
    /// Thrown when the server reports that the object name is taken; RunCoreAsync then retries the
    /// part under a new random name.
    /// </summary>
    private sealed class DuplicateObjectException : UploadException
    {
        public DuplicateObjectException() : base("объект с таким именем уже есть") { }
    }

    /// <summary>
    /// The length and last-write ticks a file had when it was last sent, as stored in the state
    /// file.
    /// </summary>
    private sealed class FileMark
    {
        [JsonPropertyName("length")]
        public long Length { get; set; }
        [JsonPropertyName("lastWriteUtcTicks")]
        public long LastWriteUtcTicks { get; set; }
    }

    /// <summary>
    /// Content of diag_upload_state.json: the time of the last accepted part and one mark per
    /// relative path, with keys compared case-insensitively.
    /// </summary>
    private sealed class UploadState
    {
        [JsonPropertyName("lastSuccessUtc")]
        public DateTime? LastSuccessUtc { get; set; }
        [JsonPropertyName("files")]
        public Dictionary<string, FileMark> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Compared with the start of the lowercased file name in IsAllowedFile. A name beginning with
    /// any of these is refused, except names starting with license_errors.
    /// </summary>
    private static readonly string[] s_deniedNamePrefixes =
    {
        "license", "device_id", "hardware_id", "security_events", "license_analytics"
    };

    /// <summary>
    /// Only these extensions, taken from the lowercased name, can be packed; .json is further
    /// limited to two exact paths.
    /// </summary>
    private static readonly string[] s_allowedExtensions = { ".log", ".txt", ".csv", ".json" };

    /// <summary>
    /// The single background instance created by StartIfEnabled; read and replaced only under
    /// s_currentLock.
    /// </summary>
    private static DiagnosticsUploader? s_current;
    private static readonly object s_currentLock = new();

    private readonly Options _options;
    private readonly HttpClient _http;
    private Task? _loopTask;
    /// <summary>
    /// 0 until Dispose first runs, then 1. It is swapped atomically, so the Dispose work happens
    /// only once.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// Cached device hash. It is filled only after a non-empty device id has been hashed.
    /// </summary>
    private string? _deviceHash;
    /// <summary>
    /// Lets only one run work at a time across the loop, UploadOnExit and RunOnceAsync.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Stops the scheduled loop; UploadOnExit and Dispose both cancel it.
    /// </summary>
    private readonly CancellationTokenSource _loopCts = new();

    // ---------------------------------------------------------------- жизненный цикл

    /// Фоновый запуск в клиенте. Выключен, пока в папке данных нет файлов DIAGNOSTIC_MODE и
    /// DIAG_UPLOAD — без них поведение программы не меняется.
    public static void StartIfEnabled()
    {
        // Every exception is swallowed here, including the constructor rejecting the URL, so a
        // diagnostics problem cannot stop program startup.
        try
        {
            if (!IsEnabledFor(AppSettings.AppDataFolder)) return;
            lock (s_currentLock)
            {
                // This check under the lock keeps a repeated call from starting a second loop.
                if (s_current is not null) return;
                // CollectAppContext supplies the extra manifest lines that describe the running
                // program.
                var uploader = new DiagnosticsUploader(new Options { ContextProvider = CollectAppContext });
                uploader.Start();
                s_current = uploader;
            }
        }
        catch (Exception) { }
    }

    public static void ShutdownOnExit()
    {
        // The instance is taken and cleared under the lock, but the slow exit upload runs after
        // the lock is released.
        DiagnosticsUploader? uploader;
        lock (s_currentLock)
        {
            uploader = s_current;
            s_current = null;
        }
        if (uploader is null) return;
        // Makes one more upload within the exit budget; Dispose then runs whether the upload
        // succeeded, failed or timed out.
        try { uploader.UploadOnExit(Constants.DiagnosticsUpload.ExitUploadBudget); }
        catch { /* ни одна ошибка не должна мешать выходу из программы */ }
        finally { uploader.Dispose(); }
    }

    /// <summary>
    /// Both marker files must exist, and an IO error counts as disabled. RunCoreAsync checks this
    /// again on every run, so deleting a marker stops uploads without a restart.
    /// </summary>
    internal static bool IsEnabledFor(string dataFolder)
    {
        try
        {
            return File.Exists(Path.Combine(dataFolder, "DIAGNOSTIC_MODE")) &&
                   File.Exists(Path.Combine(dataFolder, "DIAG_UPLOAD"));
        }
        catch { return false; }
    }

    internal DiagnosticsUploader(Options options)
    {
        _options = options;
        if (options.RequireTrustedHttps)
        {
            // For example, an https URL passes only if its host is in the allowed list; an http
            // URL or a relative string throws here, before any handler is created.
            if (!Uri.TryCreate(options.BaseUrl, UriKind.Absolute, out var baseUri) ||
                baseUri.Scheme != Uri.UriSchemeHttps ||
                !SupabaseSecurity.IsHostAllowed(baseUri.Host, SupabaseSecurity.LoadAllowedHosts()))
            {
                throw new InvalidOperationException("Diagnostics upload URL is not a trusted HTTPS host.");
            }
        }
        // A supplied Handler replaces the pinned-certificate handler. The HttpClient owns
        // whichever handler is used and disposes it.
        var handler = options.Handler ?? CreateTrustedHandler();
        _http = new HttpClient(handler, disposeHandler: true)
        {
            // Таймаут каждого запроса задаётся своим CancellationTokenSource;
            // общий HttpClient.Timeout тут не нужен.
            Timeout = Timeout.InfiniteTimeSpan
        };
    }

    internal void Start()
    {
        // Removes zips left by an earlier process before the first run; the loop then runs on the
        // thread pool.
        CleanupTempFolder();
        _loopTask = Task.Run(() => LoopAsync(_loopCts.Token));
    }

    /// Последняя попытка отправки при закрытии программы в пределах отведённого времени.
    /// Отправляется только то, что уже записано в файлы.
    internal void UploadOnExit(TimeSpan budget)
    {
        var stopwatch = Stopwatch.StartNew();
        // Cancelling the loop first makes a running scheduled upload stop and release the gate,
        // and it keeps the loop from starting another run.
        try { _loopCts.Cancel(); } catch { }
        // Waits for the gate for up to the whole budget; if another run still holds it after that,
        // nothing more is sent.
        if (!_gate.Wait(budget)) return; // идёт другая отправка
        try
        {
            // Waiting time counts against the budget and 300 ms are held back. For example, a 5 s
            // budget after 1.2 s of waiting leaves 3.5 s; a result at or below zero skips the
            // upload.
            var remaining = budget - stopwatch.Elapsed - TimeSpan.FromMilliseconds(300);
            if (remaining <= TimeSpan.Zero) return;
            using var cts = new CancellationTokenSource(remaining);
            // The token cancels the run when the remaining time runs out, and the wait lasts 250
            // ms longer than that. Faults and timeouts of the wait are swallowed by the catch
            // below.
            Task.Run(() => RunCoreAsync("выход", cts.Token)).Wait(remaining + TimeSpan.FromMilliseconds(250));
        }
        catch { }
        finally { _gate.Release(); }
    }

    // ---------------------------------------------------------------- цикл и запуск

    internal async Task<RunResult> RunOnceAsync(string reason, CancellationToken ct)
    {
        // On-demand run. Unlike the loop, it waits for the gate until ct is cancelled instead of
        // skipping the turn.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try { return await RunCoreAsync(reason, ct).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        try
        {
            // The first delay and every interval observe ct, so cancelling ends the loop through
            // the OperationCanceledException caught below.
            await Task.Delay(_options.FirstDelay, ct).ConfigureAwait(false);
            while (!ct.IsCancellationRequested)
            {
                // Если прямо сейчас идёт отправка — этот цикл пропускается целиком,
                // не накапливая очередь из повторов.
                if (await _gate.WaitAsync(0, ct).ConfigureAwait(false))
                {
                    try { await RunCoreAsync("расписание", ct).ConfigureAwait(false); }
                    catch { /* RunCoreAsync сам фиксирует причину в своём логе */ }
                    finally { _gate.Release(); }
                }
                // The interval is measured from the end of a run, or from a skipped turn.
                await Task.Delay(_options.Interval, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception) { }
    }

    /// <summary>
    /// The caller must hold the gate. Failures and cancellation are reported through
    /// RunResult.Error and the log instead of being thrown, and temporary parts are deleted on
    /// every outcome.
    /// </summary>
    private async Task<RunResult> RunCoreAsync(string reason, CancellationToken ct)
    {
        var result = new RunResult();
        if (!IsEnabledFor(_options.DataFolder))
        {
            // A disabled uploader counts as a successful run with nothing to do.
            result.Skipped = true;
            result.Success = true;
            return result;
        }

        var parts = new List<PartFile>();
        try
        {
            // The local start time names the uploaded objects and appears in each manifest.
            var startedLocal = DateTime.Now;
            var state = LoadState();
            var changed = CollectChangedFiles(state);
            if (changed.Count == 0)
            {
                // The state is saved even with nothing to send, because CollectChangedFiles may
                // have marked renamed files or dropped marks of files that no longer exist.
                SaveState(state);
                result.Success = true;
                WriteLog($"Диагностика ({reason}): изменений нет, отправлять нечего");
                return result;
            }

            // Newest files come first, so they are the ones kept when the budget runs out.
            var ordered = changed.OrderByDescending(c => c.LastWriteUtcTicks).ToList();
            var selected = new List<Candidate>();
            long planned = 0;
            foreach (var candidate in ordered)
            {
                // Each file costs at most MaxFileBytes, the size of the tail that will be read.
                // With the default 47,185,920-byte part limit, one eighth (5,898,240) is above 1
                // MiB, so the reserve is 1,048,576 and the cap is 46,137,344 bytes (44 MiB); a 32
                // KiB part limit would give 28,672, which is raised to the 65,536 minimum.
                var cost = Math.Min(candidate.Length, MaxFileBytes);
                // Uses continue, not break, so smaller files further down can still fit. For
                // example, with 150 MiB and four 44 MiB files, the fourth would make 176 and is
                // skipped, but a later 10 MiB file makes 142 and is taken.
                if (selected.Count > 0 && planned + cost > _options.MaxBytesPerRun) continue;
                selected.Add(candidate);
                planned += cost;
            }
            // Deferred files keep their old marks, so they are still counted as changed next run.
            result.FilesDeferred = ordered.Count - selected.Count;

            parts = BuildParts(selected, startedLocal, reason, result.FilesDeferred, ct);
            // Every object of this run goes under one folder per machine and device.
            var deviceFolder = BuildDeviceFolder();
            var stamp = startedLocal.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            var runId = NewRandomId();

            for (var i = 0; i < parts.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var part = parts[i];
                var suffix = parts.Count > 1 ? $"-part{i + 1}" : string.Empty;
                // Object names have the form v1/<folder>/<local start stamp>-<six hex
                // chars>[-partN].zip; the part suffix is added only when the run has more than one
                // part.
                var objectPath = $"v1/{deviceFolder}/{stamp}-{runId}{suffix}.zip";
                var attempt = 1;
                while (true)
                {
                    try
                    {
                        await UploadPartAsync(part.Path, objectPath, ct).ConfigureAwait(false);
                        break;
                    }
                    catch (DuplicateObjectException) when (attempt < 3)
                    {
                        // Случайного суффикса не хватило — новое имя и полный повтор этой части.
                        objectPath = $"v1/{deviceFolder}/{stamp}-{NewRandomId()}{suffix}.zip";
                    }
                    // Only a duplicate name leads here. Trace: attempt 1 fails as a duplicate, the
                    // part gets a new name and attempt becomes 2; a second duplicate gives attempt
                    // 3; a third duplicate no longer matches the filter and leaves the run as an
                    // UploadException. Any other error leaves at once.
                    attempt++;
                }

                // Часть приняли — только теперь её файлы считаются отправленными.
                foreach (var file in part.Files)
                {
                    // The mark uses the values captured when the file was listed, which match the
                    // bytes that were packed for it.
                    state.Files[file.RelativePath] = new FileMark { Length = file.Length, LastWriteUtcTicks = file.LastWriteUtcTicks };
                    result.FilesSent++;
                    result.EntryNames.Add(file.RelativePath);
                }
                state.LastSuccessUtc = DateTime.UtcNow;
                // Saving after every accepted part means that a later failure or cancellation does
                // not resend parts the server already took.
                SaveState(state);
                result.BytesSent += part.Size;
                result.ObjectPaths.Add(objectPath);
            }

            result.Success = true;
            // ObjectPaths[0] exists here, because BuildParts throws when no part could be built.
            WriteLog($"Диагностика ({reason}): журналы отправлены — файлов {result.FilesSent}, {result.BytesSent / 1024} КБ, частей {parts.Count}" +
                     (result.FilesDeferred > 0 ? $", отложено {result.FilesDeferred}" : string.Empty) +
                     $" → {"diag-logs"}/{result.ObjectPaths[0]}");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of this run's own token lands here; a request timeout arrives as
            // an UploadException handled by the next catch.
            result.Error = "отменено";
            WriteLog($"Диагностика ({reason}): отправка прервана" +
                     (result.ObjectPaths.Count > 0 ? $" после {result.ObjectPaths.Count} из {parts.Count} частей" : string.Empty));
        }
        catch (Exception ex)
        {
            // UploadException messages are kept as they are; other exceptions get their type name
            // in front, and the log shows at most 200 characters of the result.
            result.Error = ex is UploadException ? ex.Message : $"{ex.GetType().Name}: {ex.Message}";
            WriteLog($"Диагностика ({reason}): отправка не удалась ({Truncate(result.Error, 200)}), повтор в следующем цикле");
        }
        finally
        {
            // Temporary zips are deleted after every outcome, including parts that were already
            // uploaded.
            foreach (var part in parts) TryDelete(part.Path);
        }
        return result;
    }

    // ---------------------------------------------------------------- выбор файлов

    private long MaxFileBytes => Math.Max(
        65536L,
        _options.MaxPartBytes - Math.Min(1048576L, _options.MaxPartBytes / 8));

    /// <summary>
    /// Lists whitelisted files and returns those whose length or last-write time differs from their
    /// saved mark. As side effects it marks rotated copies of files already sent and removes marks
    /// for paths that no longer exist.
    /// </summary>
    private List<Candidate> CollectChangedFiles(UploadState state)
    {
        var all = new List<Candidate>();
        var root = _options.DataFolder;
        // Fixed patterns relative to the data folder; only Diagnostics *.txt is searched in
        // subfolders.
        AddMatches(all, root, string.Empty, "wb_monitor*.log", recursive: false);
        AddMatches(all, root, string.Empty, "ozon_debug*.log", recursive: false);
        AddMatches(all, root, string.Empty, "print_performance*.log", recursive: false);
        AddMatches(all, root, string.Empty, "settings.json", recursive: false);
        AddMatches(all, root, "Logs", "*.log", recursive: false);
        AddMatches(all, root, "Diagnostics", "*.txt", recursive: true);
        AddMatches(all, root, "Diagnostics", "usage-last.json", recursive: false);
        AddMatches(all, root, Path.Combine("WbDbRecorder", "logs"), "*.csv", recursive: false);

        // Ротация переименовывает файл (…20260710.log → …20260710.0.log): между двумя
        // циклами у одного и того же содержимого меняются и путь, и дата записи. Обе
        // метки сверяются с записанными и раньше — иначе каждая ротация отправила бы
        // журнал повторно ровно теми же байтами.
        var recorded = new HashSet<(long Length, long Ticks)>(
            state.Files.Values.Select(m => (m.Length, m.LastWriteUtcTicks)));

        // Several patterns can match the same file, so only the first occurrence of a path is
        // kept; this set also lists the paths that still exist.
        var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var changed = new List<Candidate>();
        foreach (var candidate in all)
        {
            if (!existing.Add(candidate.RelativePath)) continue;
            // The same path with the same length and ticks is unchanged and is skipped.
            if (state.Files.TryGetValue(candidate.RelativePath, out var mark) &&
                mark.Length == candidate.Length && mark.LastWriteUtcTicks == candidate.LastWriteUtcTicks)
                continue;
            // A new path whose length and ticks equal any saved mark is treated as a renamed copy.
            // It gets marked without being sent.
            if (candidate.Length > 0 && recorded.Contains((candidate.Length, candidate.LastWriteUtcTicks)))
            {
                state.Files[candidate.RelativePath] = new FileMark { Length = candidate.Length, LastWriteUtcTicks = candidate.LastWriteUtcTicks };
                continue;
            }
            // Empty files are neither sent nor marked, and zero length is never matched against
            // saved marks.
            if (candidate.Length == 0) continue; // нечего отправлять и нечем обозначать
            changed.Add(candidate);
        }
        // Marks of paths missing from this listing are removed, so the state shrinks as rotated
        // logs are deleted.
        foreach (var key in state.Files.Keys.Where(k => !existing.Contains(k)).ToList())
            state.Files.Remove(key); // ротация увела имя — в папке его больше нет
        return changed;
    }

    /// <summary>
    /// Adds files matching pattern under root/relativeDir to list. Failures for the folder or for a
    /// single file are swallowed, so one unreadable item only shortens the list.
    /// </summary>
    private static void AddMatches(List<Candidate> list, string root, string relativeDir, string pattern, bool recursive)
    {
        try
        {
            var dir = string.IsNullOrEmpty(relativeDir) ? root : Path.Combine(root, relativeDir);
            if (!Directory.Exists(dir)) return;
            // Hidden, system and reparse-point entries are skipped, so links inside the data
            // folder are not followed.
            var options = new EnumerationOptions
            {
                RecurseSubdirectories = recursive,
                IgnoreInaccessible = true,
                MatchType = MatchType.Simple,
                AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint
            };
            foreach (var full in Directory.EnumerateFiles(dir, pattern, options))
            {
                try
                {
                    // The whitelist is checked against the path relative to the data folder; the
                    // stored relative path uses forward slashes.
                    var relative = Path.GetRelativePath(root, full);
                    if (!IsAllowedFile(relative)) continue;
                    var fi = new FileInfo(full);
                    list.Add(new Candidate
                    {
                        FullPath = full,
                        RelativePath = relative.Replace('\\', '/'),
                        Length = fi.Length,
                        LastWriteUtcTicks = fi.LastWriteTimeUtc.Ticks
                    });
                }
                catch { /* файл исчез посреди перечисления — пропускаем */ }
            }
        }
        catch { /* корневая папка недоступна — отправляем, что удалось прочитать */ }
    }

    /// Белый список: только такие имена и каталоги могут попасть в диагностический пакет,
    /// независимо от состава папки данных.
    internal static bool IsAllowedFile(string relativePath)
    {
        // Separators are unified to backslashes so the fixed .json paths below compare equal on
        // either form.
        var path = relativePath.Replace('/', '\\');
        // Rejects any path starting with two dots or rooted, so nothing outside the data folder
        // passes.
        if (path.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(path)) return false;
        var name = Path.GetFileName(path).ToLowerInvariant();
        var extension = Path.GetExtension(name);
        if (!s_allowedExtensions.Contains(extension, StringComparer.Ordinal)) return false;
        if (extension == ".json" &&
            !string.Equals(path, "settings.json", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(path, @"Diagnostics\usage-last.json", StringComparison.OrdinalIgnoreCase))
            return false;
        // Any name containing .dat, such as x.dat.log, is refused even with an allowed extension.
        if (name.Contains(".dat", StringComparison.Ordinal)) return false;
        // license_errors*.log — исключение из запрета по префиксу license.
        var licenseErrorsOverride = name.StartsWith("license_errors", StringComparison.Ordinal);
        foreach (var prefix in s_deniedNamePrefixes)
        {
            // Example: license_errors_2.log passes, license_state.log and device_id_copy.txt are
            // refused.
            if (name.StartsWith(prefix, StringComparison.Ordinal) && !licenseErrorsOverride) return false;
        }
        return true;
    }

    // ---------------------------------------------------------------- упаковка

    private List<PartFile> BuildParts(List<Candidate> files, DateTime startedLocal, string reason, int deferred, CancellationToken ct)
    {
        // Builds zip parts from the selected files. Files that cannot be opened are listed in the
        // manifest and left unmarked, so they are retried next run. On any exception, every
        // partial zip is closed and deleted before rethrowing.
        Directory.CreateDirectory(_options.TempFolder);
        var parts = new List<PartFile>();
        var streams = new List<FileStream>();
        var archives = new List<ZipArchive>();
        var skipped = new List<string>();
        long rawTotal = 0;
        long compressedTotal = 0;
        // Сжатие — процессорная работа; на это время приоритет потока понижается.
        var originalPriority = Thread.CurrentThread.Priority;
        try
        {
            // Changing priority may fail on some threads; the packing goes on regardless.
            try { Thread.CurrentThread.Priority = ThreadPriority.BelowNormal; } catch { }
            foreach (var file in files)
            {
                ct.ThrowIfCancellationRequested();
                FileStream source;
                try
                {
                    // Read and delete sharing lets the program keep writing to or rotating the log
                    // while it is being read.
                    source = new FileStream(file.FullPath, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete, 81920, FileOptions.SequentialScan);
                }
                catch (Exception ex) { skipped.Add(file.RelativePath + " — " + ex.GetType().Name); continue; }

                using (source)
                {
                    // Reads no further than the length captured when listing, so content appended
                    // since then waits for the next run; a file that shrank gives the shorter
                    // length.
                    var validLength = Math.Min(file.Length, source.Length);
                    // Example: a 50 MiB log with the 44 MiB cap seeks to 6 MiB and packs the last
                    // 44 MiB.
                    var take = Math.Min(validLength, MaxFileBytes);
                    // Берётся конец журнала: в нём последние действия программы.
                    // Локальный журнал при этом не трогается.
                    if (take < validLength) source.Seek(validLength - take, SeekOrigin.Begin);

                    // Оценка размера записи в текущем пакете по накопленному коэффициенту сжатия
                    // с запасом 1.5x.
                    var ratio = rawTotal > 0 ? Math.Max(0.05, (double)compressedTotal / rawTotal) : 0.5;
                    // Expected compressed size. The first file assumes ratio 0.5: 10,000,000 bytes
                    // gives 7,500,000 + 4,096 = 7,504,096. After that, the measured ratio is used,
                    // with a floor of 0.05, and the estimate is never larger than the raw bytes.
                    var projected = Math.Min(take, (long)(take * ratio * 1.5) + 4096);

                    // A new part starts when none exists yet, or when the current part already has
                    // files and the estimate would pass MaxPartBytes. A single oversized file
                    // still goes into a part of its own.
                    if (parts.Count == 0 || (parts[^1].Files.Count > 0 && streams[^1].Position + projected > _options.MaxPartBytes))
                    {
                        var part = new PartFile { Path = Path.Combine(_options.TempFolder, $"{Guid.NewGuid():N}.zip") };
                        // Each part gets a unique random name; CreateNew fails instead of
                        // overwriting an existing file.
                        var stream = new FileStream(part.Path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
                        streams.Add(stream);
                        // The zip leaves the file stream open, so its position and length can
                        // still be read after the archive is disposed.
                        archives.Add(new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true));
                        parts.Add(part);
                    }

                    var archiveStream = streams[^1];
                    var before = archiveStream.Position;
                    // The entry name is the relative path with forward slashes, and the next line
                    // keeps the file's own write time.
                    var entry = archives[^1].CreateEntry(file.RelativePath, CompressionLevel.Optimal);
                    entry.LastWriteTime = new DateTimeOffset(new DateTime(file.LastWriteUtcTicks, DateTimeKind.Utc));
                    long copied;
                    using (var target = entry.Open())
                    {
                        // Only Diagnostics text files have user paths removed; all other files are
                        // copied as they are.
                        copied = IsScrubbedText(file.RelativePath)
                            ? CopyScrubbed(source, target, take, ct)
                            : CopyLimited(source, target, take, ct);
                    }

                    // Growth of the stream position after the entry closes is taken as the
                    // compressed size of this file.
                    archiveStream.Flush();
                    rawTotal += copied;
                    compressedTotal += Math.Max(0, archiveStream.Position - before);
                    parts[^1].Files.Add(file);
                    // The manifest marks a file as a tail when fewer bytes were packed than the
                    // file held at listing time.
                    parts[^1].ManifestLines.Add(copied < file.Length
                        ? $"  {file.RelativePath}  {copied} байт (хвост; размер файла {file.Length} байт)"
                        : $"  {file.RelativePath}  {copied} байт");
                }
            }

            // Reached when every selected file failed to open.
            if (parts.Count == 0) throw new UploadException("ни один файл не удалось прочитать");

            // Context lines are collected once and repeated in every part's manifest.
            var context = GetContextLines();
            for (var i = 0; i < parts.Count; i++)
            {
                var part = parts[i];
                var manifest = BuildManifest(part, i + 1, parts.Count, startedLocal, reason, deferred, skipped, context);
                // manifest.txt is the last entry of each part, written after all the files.
                using (var manifestStream = archives[i].CreateEntry("manifest.txt", CompressionLevel.Optimal).Open())
                using (var writer = new StreamWriter(manifestStream, new UTF8Encoding(false)))
                {
                    writer.Write(manifest);
                }
                // Disposing the archive writes the zip's central directory, so Size is read only
                // afterwards.
                archives[i].Dispose();
                streams[i].Flush();
                part.Size = streams[i].Length;
                streams[i].Dispose();
            }
            // Clearing the lists keeps the catch below from disposing the same objects a second
            // time.
            archives.Clear();
            streams.Clear();
            return parts;
        }
        catch
        {
            foreach (var archive in archives) { try { archive.Dispose(); } catch { } }
            foreach (var stream in streams) { try { stream.Dispose(); } catch { } }
            foreach (var part in parts) TryDelete(part.Path);
            throw;
        }
        finally
        {
            // The thread's original priority is restored whatever the outcome.
            try { Thread.CurrentThread.Priority = originalPriority; } catch { }
        }
    }

    /// Копирует не больше `limit` байт из текущей позиции источника.
    private static long CopyLimited(Stream source, Stream target, long limit, CancellationToken ct)
    {
        // Stops early at end of stream and returns the number of bytes actually copied.
        var buffer = new byte[81920];
        var copied = 0L;
        while (copied < limit)
        {
            ct.ThrowIfCancellationRequested();
            // The cast is safe because the count never exceeds the 81,920-byte buffer.
            var read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, limit - copied));
            if (read <= 0) break;
            target.Write(buffer, 0, read);
            copied += read;
        }
        return copied;
    }

    /// Только собственные Diagnostics\*.txt проходят через удаление домашних путей.
    private static bool IsScrubbedText(string relativePath) =>
        relativePath.StartsWith("Diagnostics", StringComparison.OrdinalIgnoreCase) &&
        relativePath.EndsWith(".txt", StringComparison.OrdinalIgnoreCase);

    /// Очищает текст в памяти в пределах лимита чтения. Файл на диск НЕ записывается.
    private static long CopyScrubbed(Stream source, Stream target, long limit, CancellationToken ct)
    {
        // Holds up to limit bytes in memory (at most MaxFileBytes), decodes them as UTF-8, scrubs,
        // then writes the result.
        using var memory = new MemoryStream();
        var count = CopyLimited(source, memory, limit, ct);
        var text = Encoding.UTF8.GetString(memory.GetBuffer(), 0, (int)memory.Length);
        var scrubbed = Encoding.UTF8.GetBytes(DiagLog.ScrubUserPaths(text));
        target.Write(scrubbed, 0, scrubbed.Length);
        // Returns the number of raw bytes read, not the scrubbed length, so the manifest and
        // compression ratio count source bytes.
        return count;
    }

    /// <summary>
    /// Text of manifest.txt for one part. The skipped and deferred lines describe the whole run and
    /// appear in every part.
    /// </summary>
    private string BuildManifest(PartFile part, int index, int count, DateTime startedLocal,
        string reason, int deferred, List<string> skipped, List<string> context)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Numberries — журналы тестовой сборки");
        sb.AppendLine($"Версия: {UpdateInfo.FullVersionString}");
        sb.AppendLine($"ПК: {_options.MachineName}");
        // Only the 8-character hash appears here, never the device id itself.
        sb.AppendLine($"Устройство (SHA256 от device id, 8 символов): {GetDeviceHash()}");
        foreach (var line in context) sb.AppendLine(line);
        // The local time is shown with its offset, followed by the same moment in UTC.
        sb.AppendLine($"Время: {new DateTimeOffset(startedLocal):yyyy-MM-dd HH:mm:ss zzz} (UTC {startedLocal.ToUniversalTime():yyyy-MM-dd HH:mm:ss})");
        sb.AppendLine($"Причина: {reason}");
        sb.AppendLine($"Часть: {index} из {count}");
        sb.AppendLine($"Файлы в этой части ({part.Files.Count}):");
        foreach (var line in part.ManifestLines) sb.AppendLine(line);
        if (skipped.Count > 0)
        {
            sb.AppendLine("Не прочитаны (будут отправлены позже):");
            foreach (var line in skipped) sb.AppendLine("  " + line);
        }
        if (deferred > 0) sb.AppendLine($"Отложено до следующей отправки (лимит за цикл): {deferred}");
        return sb.ToString();
    }

    /// <summary>
    /// Six lowercase hex characters from a cryptographic generator, used to tell apart runs that
    /// start in the same second.
    /// </summary>
    private static string NewRandomId() => RandomNumberGenerator.GetHexString(6, lowercase: true);

    // ---------------------------------------------------------------- отправка

    /// POST одного пакета одним запросом: архив собран заранее на диске, по сети уходит
    /// та же байтовая последовательность, что и на диске. Успех — любой код 2xx.
    private async Task UploadPartAsync(string zipPath, string objectPath, CancellationToken ct)
    {
        // The storage path is base URL, /storage/v1/object/, the bucket name and then the object
        // path; a trailing slash on the base URL is removed first.
        var url = $"{_options.BaseUrl.TrimEnd('/')}/storage/v1/object/{"diag-logs"}/{objectPath}";
        // Linked token: a timeout cancels only this request, while cancelling ct still cancels the
        // whole run.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(_options.RequestTimeout);
        await using var file = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 81920, useAsync: true);
        using var content = new StreamContent(file, 81920);
        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
        content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        // The length is set explicitly, so the file is sent with a fixed length.
        content.Headers.ContentLength = file.Length;
        // The same key goes both in the apikey header and as a Bearer token.
        request.Headers.TryAddWithoutValidation("apikey", _options.ApiKey);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _options.ApiKey);
        // Upsert off means an existing name is refused instead of overwritten; that refusal is
        // what becomes DuplicateObjectException.
        request.Headers.TryAddWithoutValidation("x-upsert", "false");
        HttpResponseMessage response;
        // A cancellation while ct is still live can only be the request timeout; network errors
        // are turned into UploadException with the handler's message.
        try { response = await _http.SendAsync(request, HttpCompletionOption.ResponseContentRead, timeout.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { throw new UploadException("таймаут запроса"); }
        catch (HttpRequestException ex) { throw new UploadException("сеть: " + ex.Message); }
        using (response)
        {
            if (response.IsSuccessStatusCode) return;
            var body = string.Empty;
            // The error body is read only for the log and duplicate detection; failing to read it
            // leaves it empty.
            try { body = await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false); } catch { }
            // Duplicate names are recognised by 409, or by 400 with a body mentioning a duplicate
            // or an existing object.
            if (response.StatusCode == HttpStatusCode.Conflict ||
                (response.StatusCode == HttpStatusCode.BadRequest &&
                 (body.Contains("Duplicate", StringComparison.OrdinalIgnoreCase) ||
                  body.Contains("already exists", StringComparison.OrdinalIgnoreCase))))
                throw new DuplicateObjectException();
            // Other statuses, including redirects that are not followed, fail with the code and at
            // most 160 characters of the body on one line.
            throw new UploadException($"HTTP {(int)response.StatusCode}: {Truncate(body.ReplaceLineEndings(" "), 160)}");
        }
    }

    /// TLS: список разрешённых хостов, закреплённые отпечатки и цепочка без ошибок —
    /// отдельный обработчик только для диагностического клиента.
    private static HttpMessageHandler CreateTrustedHandler()
    {
        // A certificate is accepted only with no policy errors, a request URI, an allowed host and
        // an allowed pinned certificate. Revocation is checked, and redirects are not followed, so
        // a 3xx reply counts as a failed upload.
        var allowedHosts = SupabaseSecurity.LoadAllowedHosts();
        var pinned = SupabaseSecurity.LoadPinnedFingerprints();
        return new HttpClientHandler
        {
            CheckCertificateRevocationList = true,
            AllowAutoRedirect = false,
            ServerCertificateCustomValidationCallback = (request, certificate, _, errors) =>
                errors == System.Net.Security.SslPolicyErrors.None &&
                request.RequestUri is not null &&
                certificate is not null &&
                SupabaseSecurity.IsHostAllowed(request.RequestUri.Host, allowedHosts) &&
                SupabaseSecurity.IsCertificateAllowed(certificate, pinned)
        };
    }

    // ---------------------------------------------------------------- папка устройства и контекст

    internal string BuildDeviceFolder() => SanitizeMachineName(_options.MachineName) + "-" + GetDeviceHash();

    /// <summary>
    /// Keeps ASCII letters, digits and hyphens, up to 32 characters; an empty result becomes "pc".
    /// Example: "WORK-STATION_07.local" gives "WORK-STATION07local".
    /// </summary>
    internal static string SanitizeMachineName(string? name)
    {
        var sb = new StringBuilder();
        foreach (var ch in name ?? string.Empty)
        {
            if ((ch is >= 'A' and <= 'Z') || (ch is >= 'a' and <= 'z') || (ch is >= '0' and <= '9') || ch == '-')
                sb.Append(ch);
            if (sb.Length >= 32) break;
        }
        return sb.Length == 0 ? "pc" : sb.ToString();
    }

    /// <summary>
    /// Hashes the device id with SHA-256 and keeps the first 4 bytes as 8 lowercase hex characters.
    /// The result is cached only after a real id was hashed.
    /// </summary>
    private string GetDeviceHash()
    {
        if (_deviceHash is not null) return _deviceHash;
        string? id;
        try { id = _options.DeviceIdProvider is not null ? _options.DeviceIdProvider() : SystemInfoService.Instance.GetOrCreateDeviceId(); }
        catch { id = string.Empty; }
        // A missing id or a failing provider gives an eight-zero placeholder that is not cached,
        // so the next call tries the provider again.
        if (string.IsNullOrEmpty(id)) return "00000000";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(id));
        return _deviceHash = Convert.ToHexString(hash.AsSpan(0, 4)).ToLowerInvariant();
    }

    /// <summary>
    /// An exception from the provider becomes a single line naming its type, so the manifest is
    /// still written.
    /// </summary>
    private List<string> GetContextLines()
    {
        var lines = new List<string>();
        if (_options.ContextProvider is null) return lines;
        try { lines.AddRange(_options.ContextProvider()); }
        catch (Exception ex) { lines.Add("Сведения о программе недоступны: " + ex.GetType().Name); }
        return lines;
    }

    /// Краткие сведения о состоянии программы для manifest.txt пакета.
    internal static IEnumerable<string> CollectAppContext()
    {
        // Each lookup has its own try, so a missing app, service or setting degrades only its own
        // line.
        var lines = new List<string>();
        App? app = null; try { app = App.CurrentApp; } catch { }
        // Only the last four characters of the license key can reach the manifest.
        string? key = null; try { key = app?.LicenseService?.Snapshot?.License?.Key; } catch { }
        lines.Add("Лицензия (последние 4 символа ключа): " + LicenseTail(key));

        AppSettings? settings = null; try { settings = app?.SettingsService?.Settings; } catch { }
        lines.Add("Профиль: " + (settings is null ? "?" : settings.SelectedProfile.ToString()));

        lines.Add("WB Point: " + GetWbPointVersion());

        string? db = null;
        try { db = app?.WbMonitorService?.ResolvedDbPath; } catch { }
        // When the running service has no resolved database path, the path is resolved from the
        // settings instead.
        if (string.IsNullOrEmpty(db)) { try { db = WbDatabaseResolver.Resolve(settings?.WbMonitorSettings?.DbPath); } catch { } }
        lines.Add("База WB Point: " + (string.IsNullOrEmpty(db) ? "не найдена" : MaskUserPath(db!)));
        return lines;
    }

    /// <summary>
    /// Example: "ABCD-EFGH-1234" gives "…1234". A key shorter than 8 characters after trimming
    /// gives "?", and a blank key gives the text for none.
    /// </summary>
    internal static string LicenseTail(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return "нет";
        var k = key!.Trim();
        return k.Length >= 8 ? "…" + k[^4..] : "?";
    }

    /// Версия WB Point: сначала Program Files (x86), затем Program Files; предпочтительна
    /// версия продукта, при расхождении добавляется версия файла.
    internal static string GetWbPointVersion()
    {
        try
        {
            // The first folder holding the executable wins; the second is checked only if the
            // first has none.
            foreach (var folder in new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles })
            {
                var root = Environment.GetFolderPath(folder);
                if (string.IsNullOrEmpty(root)) continue;
                var exe = Path.Combine(root, "WB_PVZ", "WB_PVZ.exe");
                if (!File.Exists(exe)) continue;
                var v = FileVersionInfo.GetVersionInfo(exe);
                var product = v.ProductVersion?.Trim() ?? string.Empty;
                var file = v.FileVersion?.Trim() ?? string.Empty;
                return (product.Length > 0 && file.Length > 0 && !string.Equals(product, file, StringComparison.Ordinal)
                           ? product + " (файл " + file + ")"
                           : product.Length > 0 ? product : file.Length > 0 ? file : "?")
                       + "; " + MaskUserPath(exe);
            }
        }
        catch { }
        return "не найден";
    }

    /// Короткая версия WB Point для журнала — одно поле без пути.
    internal static string GetWbPointVersionForLog()
    {
        try
        {
            foreach (var folder in new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles })
            {
                var root = Environment.GetFolderPath(folder);
                if (string.IsNullOrEmpty(root)) continue;
                var exe = Path.Combine(root, "WB_PVZ", "WB_PVZ.exe");
                if (!File.Exists(exe)) continue;
                var v = FileVersionInfo.GetVersionInfo(exe);
                var product = v.ProductVersion?.Trim() ?? string.Empty;
                // The file version is used only when the product version is empty.
                if (product.Length == 0) product = v.FileVersion?.Trim() ?? string.Empty;
                return product.Length > 0 ? product : "?";
            }
        }
        catch { }
        // "-" means no executable was found, while "?" means it was found without version fields.
        return "-";
    }

    internal static string DescribeDeviceFolderForLog()
    {
        // The device id service is called only if device_id.dat already exists, so this log
        // description does not create an id. The hash is derived as in GetDeviceHash.
        string id; try { id = File.Exists(Path.Combine(AppSettings.AppDataFolder, "device_id.dat")) ? SystemInfoService.Instance.GetOrCreateDeviceId() : string.Empty; }
        catch { id = string.Empty; }
        var h = string.IsNullOrEmpty(id)
            ? "00000000"
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id)), 0, 4).ToLowerInvariant();
        // Uses Environment.MachineName directly, so it matches BuildDeviceFolder only when the
        // options keep the default machine name.
        return SanitizeMachineName(Environment.MachineName) + "-" + h;
    }

    /// Заменяет домашние папки пользователя переменными окружения; иначе скрывает
    /// имя пользователя в пути вида C:\Users\имя.
    internal static string MaskUserPath(string path)
    {
        // The more specific folders are tried first, so a path under local app data becomes
        // %LOCALAPPDATA%\… rather than %USERPROFILE%\AppData\Local\….
        foreach (var (token, folder) in new[]
        {
            ("%LOCALAPPDATA%", Environment.SpecialFolder.LocalApplicationData),
            ("%APPDATA%", Environment.SpecialFolder.ApplicationData),
            ("%USERPROFILE%", Environment.SpecialFolder.UserProfile)
        })
        {
            var root = Environment.GetFolderPath(folder);
            if (string.IsNullOrEmpty(root)) continue;
            // The trailing backslash is trimmed so that both the folder itself and paths under it
            // match, but a longer sibling name does not.
            root = root.TrimEnd('\\');
            if (path.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(path, root, StringComparison.OrdinalIgnoreCase))
                return token + path[root.Length..];
        }
        // For other paths, the segment after a drive's Users folder is hidden: D:\Users\someone\x
        // becomes D:\Users\*\x.
        return Regex.Replace(path, @"^([A-Za-z]:\\Users\\)[^\\]+", "$1*", RegexOptions.IgnoreCase);
    }

    // ---------------------------------------------------------------- состояние и быт

    private string StatePath => Path.Combine(_options.DataFolder, "diag_upload_state.json");

    /// <summary>
    /// A missing, unreadable or invalid state file gives an empty state, which makes every existing
    /// file count as changed.
    /// </summary>
    private UploadState LoadState()
    {
        try
        {
            if (File.Exists(StatePath))
            {
                var loaded = JsonSerializer.Deserialize<UploadState>(File.ReadAllText(StatePath));
                if (loaded is not null)
                {
                    // The dictionary is rebuilt with a case-insensitive comparer, because
                    // deserialization does not keep one; a null map becomes empty.
                    loaded.Files = new Dictionary<string, FileMark>(loaded.Files ?? new(), StringComparer.OrdinalIgnoreCase);
                    return loaded;
                }
            }
        }
        catch { }
        return new UploadState();
    }

    private void SaveState(UploadState state)
    {
        try
        {
            // Writing to a temporary file and then moving it over the old one means the previous
            // state stays intact if the write fails. Failures are ignored, which may resend files
            // next run.
            var tmp = StatePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, StatePath, overwrite: true);
        }
        catch { }
    }

    private void WriteLog(string message)
    {
        try
        {
            if (_options.Log is not null) { _options.Log(message); return; }
            // The default log is wb_monitor.log in the data folder, which is itself a collected
            // file, so these messages travel in the next package.
            AsyncFileLogger.ForFile(Path.Combine(_options.DataFolder, "wb_monitor.log"), 5 * 1024 * 1024L, 3)
                .Log("DIAG.UPLOAD | msg=" + DiagLog.Value(message));
        }
        catch { }
    }

    private void CleanupTempFolder()
    {
        try
        {
            if (!Directory.Exists(_options.TempFolder)) return;
            // Only *.zip files are removed; other content of the temporary folder is left alone.
            foreach (var file in Directory.GetFiles(_options.TempFolder, "*.zip")) TryDelete(file);
        }
        catch { }
    }

    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }

    /// <summary>
    /// Example: Truncate("abcdef", 4) gives "abcd…"; null or empty text gives an empty string.
    /// </summary>
    private static string Truncate(string? text, int max)
        => string.IsNullOrEmpty(text) ? string.Empty : text.Length <= max ? text : text[..max] + "…";

    // ---------------------------------------------------------------- освобождение

    public void Dispose()
    {
        // Only the first call does the work; the loop is cancelled before its token source and the
        // HTTP client are disposed.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        try { _loopCts.Cancel(); } catch { }
        // _loopTask не ожидается: Dispose не блокирует вызывающий поток.
        _loopCts.Dispose();
        _http.Dispose();
    }
}
