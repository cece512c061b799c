using System;
using System.Threading;
using pridevio.Helpers;
using static pridevio.Helpers.Constants;

namespace pridevio.Services
{
    /// <summary>
    /// Periodic "state of the world" heartbeat. Only started when diagnostics are
    /// enabled. When active it logs one PULSE line every pulse interval carrying the
    /// counters (what the engine has done) plus a supplied state snapshot (what the
    /// engine sees right now).
    /// </summary>
    public static class DiagnosticsPulse
    {
        // Process start time (monotonic) for the uptime field.
        static readonly long s_startedTicks = Environment.TickCount64;
        static System.Threading.Timer s_timer;
        static Func<string> s_describe;
        static int s_running; // ticks never overlap even when a callback is slow

        public static void Start(Func<string> describe)
        {
            if (!DiagLog.Enabled || s_timer != null)
                return;

            s_describe = describe;
            s_timer = new System.Threading.Timer(_ => Tick(), null, Logging.PulseInterval, Logging.PulseInterval);
        }

        public static void Stop()
        {
            try { s_timer?.Dispose(); } catch { }
            s_timer = null;
        }

        /// <summary>Minutes since the pulse class was first used.</summary>
        public static long UptimeMinutes => (Environment.TickCount64 - s_startedTicks) / 60000;

        static void Tick()
        {
            if (Interlocked.CompareExchange(ref s_running, 1, 0) != 0)
                return;
            try
            {
                var (scans, cells, labels, printErr, skips, maxLag) = DiagCounters.TakeSnapshot();

                string snapshot;
                try { snapshot = s_describe?.Invoke() ?? string.Empty; }
                catch (Exception ex)
                {
                    snapshot = new DiagFields().Add("state_err", ex.GetType().Name).ToString();
                }

                DiagLog.Event("PULSE", new DiagFields()
                    .Add("uptime_min", UptimeMinutes)
                    .Add("scans", scans)
                    .Add("bridge_cells", cells)
                    .Add("labels", labels)
                    .Add("print_err", printErr)
                    .Add("skips", skips)
                    .Add("maxlag_ms", maxLag)
                    .AddPairs(snapshot));
            }
            catch { /* diagnostics never break the engine */ }
            finally { Interlocked.Exchange(ref s_running, 0); }
        }
    }
}
