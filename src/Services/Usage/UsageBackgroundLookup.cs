using System;
using System.Threading.Tasks;

namespace pridevio.Services.Usage;

/// <summary>
/// A key-matched short background search used for non-blocking UI. Get returns a previously
/// stored result immediately when the key matches and starts at most one refreshing task when
/// no result is stored for the key or it is older than the TTL.
/// </summary>
internal sealed class UsageBackgroundLookup
{
    private readonly object _sync = new();
    private readonly Func<string, string?> _search;
    private readonly long _ttlMs;
    private readonly Func<long> _clock;
    private string _key = string.Empty;
    private bool _found;
    private string? _value;
    private long _foundAt;
    private Task? _running;

    public UsageBackgroundLookup(
        Func<string, string?> search,
        TimeSpan ttl,
        Func<long>? clock = null)
    {
        _search = search;
        _ttlMs = (long)ttl.TotalMilliseconds;
        _clock = clock ?? (static () => Environment.TickCount64);
    }

    /// <summary>
    /// Returns the in-flight search task, or null when none is running.
    /// </summary>
    internal Task? Running
    {
        get
        {
            lock (_sync)
            {
                return _running;
            }
        }
    }

    public (bool Found, string? Value) Get(string key)
    {
        try
        {
            lock (_sync)
            {
                var cached = _found && string.Equals(_key, key, StringComparison.Ordinal);
                var fresh = cached && _clock() - _foundAt < _ttlMs;
                if (!fresh && _running is null)
                {
                    _running = Start(key);
                }

                return cached ? (true, _value) : (false, null);
            }
        }
        catch
        {
            return (false, null);
        }
    }

    private Task? Start(string key)
    {
        try
        {
            return Task.Run(() => Search(key));
        }
        catch
        {
            // Scheduling failures are swallowed; no running task is recorded.
            return null;
        }
    }

    private void Search(string key)
    {
        string? value;
        try
        {
            value = _search(key);
        }
        catch
        {
            value = null;
        }

        lock (_sync)
        {
            _found = true;
            _key = key;
            // A search for a caller's own path that found a database reports that own path.
            _value = key.Length > 0 && value != null ? key : value;
            _foundAt = _clock();
            _running = null;
        }
    }
}
