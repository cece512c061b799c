/*
 * Appends timestamped lines to a log file from one background thread per logger. Log stamps a line
 * and queues it, WriteLoop drains the queue in batches and rotates the file before an append once
 * it has reached maxBytes, and Flush waits on the pending count that Log and the writer share.
 * ForFile hands out one logger per full path.
 */
using System.Collections.Concurrent;
using System.Text;

namespace pridevio.Helpers;

/// <summary>
/// Файловый лог с фоновой записью: строки ставятся в очередь, поток записи дописывает их
/// в файл с меткой времени. При превышении maxBytes файл сдвигается в .1 … .keepHistory.
/// Один экземпляр на путь. <see cref="Enabled"/> — общий переключатель отладочного лога:
/// включён, пока есть маркер режима диагностики.
/// </summary>
public sealed class AsyncFileLogger
{
    private static readonly ConcurrentDictionary<string, AsyncFileLogger> s_loggers =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly string _path;
    private readonly long _maxBytes;
    private readonly int _keepHistory;
    /// <summary>
    /// Bounded to 10,000 lines; when it is full, TryAdd in Log fails at once and the line is
    /// dropped instead of blocking the caller.
    /// </summary>
    private readonly BlockingCollection<string> _queue = new(new ConcurrentQueue<string>(), 10_000);
    private readonly object _writeLock = new();
    private int _pending;

    public static bool Enabled => pridevio.Services.DiagnosticService.IsEnabled;

    private AsyncFileLogger(string path, long maxBytes, int keepHistory)
    {
        _path = path;
        _maxBytes = maxBytes;
        _keepHistory = keepHistory;
        var writer = new Thread(WriteLoop) { IsBackground = true, Name = "AsyncFileLogger" };
        writer.Start();
    }

    /// <summary>
    /// The key is the full path compared case-insensitively, so two spellings of one file share a
    /// logger, and the maxBytes and keepHistory of the first call for that path stay in force.
    /// </summary>
    public static AsyncFileLogger ForFile(string path, long maxBytes, int keepHistory) =>
        s_loggers.GetOrAdd(Path.GetFullPath(path), p => new AsyncFileLogger(p, maxBytes, keepHistory));

    public void Log(string line)
    {
        var stamped = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}";
        // Counted before the add, so Flush cannot read zero while a line is still on its way into
        // the queue; a rejected line gives its count back.
        Interlocked.Increment(ref _pending);
        if (!_queue.TryAdd(stamped))
            Interlocked.Decrement(ref _pending);
    }

    /// <summary>Ждёт, пока очередь будет записана, но не дольше timeoutMs.</summary>
    public void Flush(int timeoutMs)
    {
        var deadline = Environment.TickCount64 + timeoutMs;
        while (Volatile.Read(ref _pending) > 0 && Environment.TickCount64 < deadline)
            Thread.Sleep(10);
    }

    private void WriteLoop()
    {
        foreach (var first in _queue.GetConsumingEnumerable())
        {
            var batch = new StringBuilder(first).Append(Environment.NewLine);
            var count = 1;
            // Up to 256 lines already waiting go out in one append.
            while (count < 256 && _queue.TryTake(out var next))
            {
                batch.Append(next).Append(Environment.NewLine);
                count++;
            }

            try
            {
                lock (_writeLock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                    RotateIfNeeded();
                    File.AppendAllText(_path, batch.ToString(), Encoding.UTF8);
                }
            }
            catch
            {
                // Лог не должен ронять приложение.
            }
            finally
            {
                // Also runs when the write failed, so lost lines leave the count and Flush does
                // not wait for them.
                Interlocked.Add(ref _pending, -count);
            }
        }
    }

    private void RotateIfNeeded()
    {
        var info = new FileInfo(_path);
        if (!info.Exists || info.Length < _maxBytes) return;
        // Moves from oldest to newest so nothing is overwritten before it has moved: with
        // keepHistory 3, .2 becomes .3, .1 becomes .2, and then the live file becomes .1, so the
        // next append starts a new file.
        for (var i = _keepHistory; i >= 1; i--)
        {
            var from = i == 1 ? _path : $"{_path}.{i - 1}";
            var to = $"{_path}.{i}";
            if (!File.Exists(from)) continue;
            if (File.Exists(to)) File.Delete(to);
            File.Move(from, to);
        }
        // With no history kept, the loop does nothing and the full file is deleted instead.
        if (_keepHistory <= 0) File.Delete(_path);
    }
}
