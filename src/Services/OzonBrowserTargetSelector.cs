/*
 * Chooses one installed browser profile from the supplied candidates for Ozon checkout. The first
 * rule that matches wins, in this order: a fresh session hint, the foreground browser, the default
 * HTTPS browser, the last active browser, a ready extension, Ozon history, and finally the first
 * installed target. The result is a copy of the target with SelectionSource set to name the rule
 * that produced it. A fresh hint can also overwrite the copy's extension state, unless a recorded
 * extension loss is newer than the hint.
 */
namespace pridevio.Services;

public sealed record OzonBrowserTarget(
    OzonBrowserKind Kind,
    string DisplayName,
    string ExecutablePath,
    string UserDataPath,
    string ProfileDirectory,
    string ProfileName,
    bool IsInstalled,
    bool IsRunning,
    bool IsForeground,
    bool IsLastActive,
    bool IsDefaultHttpsBrowser,
    bool HasOzonHistory,
    DateTime? OzonHistoryLastVisitUtc,
    bool OfficialExtensionInstalled,
    bool LegacyExtensionInstalled,
    bool ExtensionOutdated,
    string ExtensionVersion,
    string StoreUrl,
    bool StoreUrlConfigured,
    OzonBrowserSelectionSource SelectionSource,
    bool ExtensionDisabled = false,
    bool ExtensionAwaitingPermissions = false,
    DateTime? ExtensionLostAtUtc = null)
{
    /// <summary>
    /// A legacy extension or pending permissions does not make a target ready; only an official,
    /// current, enabled extension does.
    /// </summary>
    public bool IsExtensionReady => OfficialExtensionInstalled && !ExtensionOutdated && !ExtensionDisabled;
}

public sealed class OzonBrowserTargetSelector
{
    /// <summary>
    /// A hint received more than 30 seconds before this call is ignored entirely.
    /// </summary>
    private static readonly TimeSpan FreshSessionTtl = TimeSpan.FromSeconds(30);

    public OzonBrowserTarget? Select(IEnumerable<OzonBrowserTarget> targets, OzonBrowserSessionHint? sessionHint)
    {
        // The list is built once, so every rule below sees the same candidates in input order, and
        // index 0 serves as the last resort.
        var installedTargets = targets.Where(target => target.IsInstalled).ToList();
        if (installedTargets.Count == 0)
        {
            return null;
        }

        // A live session hint outranks every signal taken from the operating system or from
        // browser history.
        var freshSession = SelectFreshSessionTarget(installedTargets, sessionHint);
        if (freshSession is not null)
        {
            return freshSession;
        }

        // A focused browser can create a fresh ozon.ru tab whose history
        // write happens after the current fast-check poll. Such a tab is
        // evidence enough to continue without waiting for history or cache.
        var foreground = installedTargets.Where(target => target.IsForeground)
            .OrderByDescending(target => target.IsExtensionReady)
            .ThenByDescending(target => target.OfficialExtensionInstalled)
            .ThenByDescending(target => target.HasOzonHistory)
            .FirstOrDefault();
        if (foreground is not null)
        {
            return foreground with { SelectionSource = OzonBrowserSelectionSource.Foreground };
        }

        // Sorting booleans descending puts true first. LINQ ordering is stable, so among equally
        // ranked targets the one earliest in the input wins.
        var defaultHttps = installedTargets.Where(target => target.IsDefaultHttpsBrowser)
            .OrderByDescending(target => target.IsExtensionReady)
            .ThenByDescending(target => target.OfficialExtensionInstalled)
            .FirstOrDefault();
        if (defaultHttps is not null)
        {
            return defaultHttps with { SelectionSource = OzonBrowserSelectionSource.DefaultHttps };
        }

        var lastActive = installedTargets.Where(target => target.IsLastActive)
            .OrderByDescending(target => target.IsExtensionReady)
            .ThenByDescending(target => target.OfficialExtensionInstalled)
            .FirstOrDefault();
        if (lastActive is not null)
        {
            return lastActive with { SelectionSource = OzonBrowserSelectionSource.LastActive };
        }

        var readyExtension = installedTargets.Where(target => target.IsExtensionReady)
            .OrderByDescending(target => target.IsLastActive)
            .FirstOrDefault();
        if (readyExtension is not null)
        {
            return readyExtension with { SelectionSource = OzonBrowserSelectionSource.Installed };
        }

        // Targets with history but no visit timestamp sort after all timestamped ones, because
        // null compares lowest.
        var historyTarget = installedTargets
            .Where(target => target.HasOzonHistory)
            .OrderByDescending(target => target.OzonHistoryLastVisitUtc)
            .FirstOrDefault();
        if (historyTarget is not null)
        {
            return historyTarget with { SelectionSource = OzonBrowserSelectionSource.OzonHistory };
        }

        // Nothing distinguishes the candidates at this point, so input order decides.
        return installedTargets[0] with { SelectionSource = OzonBrowserSelectionSource.Installed };
    }

    /// <summary>
    /// Returns null to let Select fall through to its other rules. When a target is found, the
    /// version, outdated, disabled and awaiting-permissions fields come either all from the hint or
    /// all from the target.
    /// </summary>
    private static OzonBrowserTarget? SelectFreshSessionTarget(
        IReadOnlyList<OzonBrowserTarget> installedTargets,
        OzonBrowserSessionHint? sessionHint)
    {
        // Example: a hint received 31 seconds ago is stale and yields null. A hint dated in the
        // future gives a negative age and still counts as fresh.
        if (sessionHint is null ||
            sessionHint.Kind == OzonBrowserKind.Unknown ||
            DateTime.UtcNow - sessionHint.ReceivedAtUtc > FreshSessionTtl)
        {
            return null;
        }

        // Among profiles of the hinted browser kind, the ready one comes first, and a profile with
        // a recorded loss beats an otherwise equal one.
        var target = installedTargets
            .Where(candidate => candidate.Kind == sessionHint.Kind)
            .OrderByDescending(candidate => candidate.IsExtensionReady)
            .ThenByDescending(candidate => candidate.OfficialExtensionInstalled)
            .ThenByDescending(candidate => candidate.ExtensionLostAtUtc.HasValue)
            .FirstOrDefault();
        if (target is null)
        {
            return null;
        }

        // A browser worker can recover only one of the two checkout
        // capabilities before the service adopts that session. A weaker
        // continuation, heartbeat, or replay never clears a newer loss.
        var canAdoptVersion = !string.IsNullOrWhiteSpace(sessionHint.ExtensionVersion);
        // Without an explicit last signal time, the moment the hint arrived is used as its signal
        // time.
        var sessionSignalUtc = sessionHint.LastSignalUtc ?? sessionHint.ReceivedAtUtc;
        // Example: loss recorded at 10:00:05 and signal at 10:00:03 means the hint is older, so
        // its version is not adopted. An equal timestamp is rejected too.
        if (canAdoptVersion &&
            target.ExtensionLostAtUtc is { } lostAtUtc &&
            sessionSignalUtc <= lostAtUtc)
        {
            canAdoptVersion = false;
        }

        // Keep the proven checkout capability when the fresh session signal
        // lacks it, instead of briefly showing a previously ready checkout
        // as missing.
        return target with
        {
            OfficialExtensionInstalled = canAdoptVersion ? true : target.OfficialExtensionInstalled,
            ExtensionVersion = canAdoptVersion ? sessionHint.ExtensionVersion : target.ExtensionVersion,
            ExtensionOutdated = canAdoptVersion ? sessionHint.ExtensionOutdated : target.ExtensionOutdated,
            ExtensionDisabled = !canAdoptVersion && target.ExtensionDisabled,
            ExtensionAwaitingPermissions = !canAdoptVersion && target.ExtensionAwaitingPermissions,
            SelectionSource = OzonBrowserSelectionSource.FreshSession
        };
    }
}
