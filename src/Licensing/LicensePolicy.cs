/*
 * Groups three timing settings into a read-only policy. A snapshot pairs a license with its state
 * and carries reason and check labels.
 */
using pridevio.Models;

namespace pridevio.Licensing;

public sealed class LicensePolicy
{
    public LicensePolicy(TimeSpan heartbeatInterval, TimeSpan offlineGrace, TimeSpan maxOfflineWithoutCheck)
    {
        HeartbeatInterval = heartbeatInterval;
        OfflineGrace = offlineGrace;
        MaxOfflineWithoutCheck = maxOfflineWithoutCheck;
    }

    public TimeSpan HeartbeatInterval { get; }
    public TimeSpan OfflineGrace { get; }
    public TimeSpan MaxOfflineWithoutCheck { get; }
}

public sealed class LicenseSnapshot
{
    public LicenseSnapshot(License license, LicenseState state)
    {
        License = license;
        State = state;
    }

    public License License { get; }
    public LicenseState State { get; }

    /// <summary>
    /// Reason and Check fall back to a dash unless an object initializer sets them.
    /// </summary>
    public string Reason { get; init; } = "-";
    public string Check { get; init; } = "-";
}
