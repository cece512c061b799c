/*
 * Decides, from millisecond timestamps supplied by the caller, when to poll the licensing server
 * while a licence-loss dialog is open. Open starts a wait and NoteSnapshot feeds each server
 * result back in. TryBeginPoll and EndPoll bracket each request so that only one is ever in
 * flight. Status and ShouldClose show the outcome, and the static predicates decide whether work
 * may start. Separately, NoteLoss records what was running, and TakeResumePlan hands that back
 * once and clears it.
 */
using pridevio.Helpers;
using pridevio.Licensing;
using pridevio.Models;

namespace pridevio.Services;

/// <summary>
/// Returned by TakeResumePlan; each flag says whether that activity should be restarted.
/// </summary>
internal readonly record struct LicenseResumePlan(bool StartMonitoring, bool CaptureNotice);

/// <summary>
/// Pure state machine behind the "renew, then come back" flow: the dialog stays up
/// after the buy page opens, and the client watches for renewal by polling the server.
/// </summary>
internal sealed class LicenseLossWait
{
    /// <summary>
    /// IsPollDue tests only for TriggerFocus, so any other trigger string is treated like the
    /// timer.
    /// </summary>
    public const string TriggerTimer = "timer";
    public const string TriggerFocus = "focus";

    private long _openedMs;
    private long? _payClickedMs;
    private long _lastPollMs;
    /// <summary>
    /// long.MinValue means never verified, so the first TryBeginGateVerify always passes without
    /// computing nowMs minus MinValue.
    /// </summary>
    private long _lastGateVerifyMs = long.MinValue;
    private long _lastUserSeenMs;
    private long _lastFailMs;
    private bool _failed;
    private bool _pollInFlight;
    // What was running when the license was lost, so it can resume when this wait ends
    // with a confirmed renewal.
    private bool _resumeMonitoring;
    private bool _resumeCapture;

    public bool IsOpen { get; private set; }
    public string? DialogKey { get; private set; }
    public LicenseStateKind DialogKind { get; private set; }

    public bool Renewable => IsOpen && DialogKind == LicenseStateKind.Expired;

    public bool PollInFlight => _pollInFlight;

    /// <summary>
    /// Starts a fresh wait with every timer and failure flag reset, but the resume flags are kept.
    /// Because _lastPollMs is set to nowMs, the first timer poll waits a full interval.
    /// </summary>
    public void Open(LicenseStateKind kind, string? key, long nowMs, LicenseSnapshot? openedBy = null)
    {
        IsOpen = true;
        DialogKind = kind;
        DialogKey = key;
        _openedMs = nowMs;
        _payClickedMs = null;
        _lastPollMs = nowMs;
        _lastUserSeenMs = nowMs;
        _failed = false;
        _lastFailMs = 0;
        _pollInFlight = false;
        // IsOpen is already true here, so NoteSnapshot does not ignore the opening snapshot, and a
        // failed check starts the backoff straight away.
        if (openedBy is not null)
        {
            NoteSnapshot(openedBy, nowMs);
        }
    }

    /// <summary>
    /// Leaves the resume flags and the gate-verify timestamp unchanged.
    /// </summary>
    public void Close()
    {
        IsOpen = false;
        DialogKey = null;
        _payClickedMs = null;
        _failed = false;
        _pollInFlight = false;
    }

    public void NotePayClicked(long nowMs)
    {
        NoteUserSeen(nowMs);
        // A click counts only on an open Expired dialog; otherwise it is just user activity.
        if (Renewable)
        {
            _payClickedMs = nowMs;
        }
    }

    public void NoteUserSeen(long nowMs)
    {
        _lastUserSeenMs = nowMs;
    }

    /// <summary>
    /// Uses the fast interval inside the window after a pay click. Otherwise it uses the idle
    /// interval once the user has been unseen for at least LossWaitIdleAfter, or the slow interval
    /// if not. For example, a click at t, polled at t plus the window minus 1, is still fast.
    /// </summary>
    public TimeSpan PollInterval(long nowMs)
    {
        if (Renewable && _payClickedMs is { } clicked
            && nowMs - clicked < Ms(Constants.License.LossWaitFastWindow))
        {
            return Constants.License.LossWaitFastInterval;
        }

        return nowMs - _lastUserSeenMs >= Ms(Constants.License.LossWaitIdleAfter)
            ? Constants.License.LossWaitIdleInterval
            : Constants.License.LossWaitSlowInterval;
    }

    public bool IsPollDue(string trigger, long nowMs)
    {
        // An unfinished request blocks every trigger.
        if (!IsOpen || _pollInFlight)
        {
            return false;
        }

        // After a failed check no trigger may poll until the backoff, counted from the last
        // failure, has passed.
        if (_failed
            && nowMs - _lastFailMs < Ms(Constants.License.LossWaitFailBackoff))
        {
            return false;
        }

        var elapsed = nowMs - _lastPollMs;
        // Focus only needs the minimum gap since the last poll, not the full interval.
        if (trigger == TriggerFocus)
        {
            return elapsed >= Ms(Constants.License.LossWaitFocusMinGap);
        }

        // The slack lets a timer tick that arrives up to the slack amount early still count as
        // due.
        return elapsed + Ms(Constants.License.LossWaitTimerSlack)
               >= Ms(PollInterval(nowMs));
    }

    /// <summary>
    /// True when the caller should issue a licensing request now. A focus event counts as
    /// user activity and is debounced separately from the polling interval.
    /// </summary>
    public bool TryBeginPoll(string trigger, long nowMs)
    {
        // Focus updates the user-seen time before the check, so it also drops the idle interval
        // for this and later polls.
        if (trigger == TriggerFocus)
        {
            NoteUserSeen(nowMs);
        }

        if (!IsPollDue(trigger, nowMs))
        {
            return false;
        }

        // The poll time is stamped at the start, and EndPoll must follow, or every later poll
        // stays blocked.
        _pollInFlight = true;
        _lastPollMs = nowMs;
        return true;
    }

    public void EndPoll()
    {
        _pollInFlight = false;
    }

    public void NoteSnapshot(LicenseSnapshot snapshot, long nowMs)
    {
        if (!IsOpen)
        {
            return;
        }

        // A failed check starts the backoff and leaves the state unchanged otherwise; any other
        // check value besides "online" leaves the failure flag as it is.
        if (snapshot.Check == "online-failed")
        {
            _failed = true;
            _lastFailMs = nowMs;
            return;
        }

        if (snapshot.Check == "online")
        {
            _failed = false;
        }
    }

    public LicenseWaitStatus Status
    {
        get
        {
            if (!IsOpen)
            {
                return LicenseWaitStatus.None;
            }

            // Offline takes precedence over WaitingPayment, which needs a recorded pay click.
            if (_failed)
            {
                return LicenseWaitStatus.Offline;
            }

            return Renewable && _payClickedMs is not null
                ? LicenseWaitStatus.WaitingPayment
                : LicenseWaitStatus.None;
        }
    }

    /// <summary>
    /// Closes only on a confirmed online check for the same key the dialog opened with.
    /// </summary>
    public static bool ShouldClose(LicenseSnapshot snapshot, string? dialogKey)
    {
        return IsConfirmedOnline(snapshot)
               && SameKey(snapshot.License?.Key, dialogKey);
    }

    public static bool IsConfirmedOnline(LicenseSnapshot? snapshot)
    {
        return snapshot is not null
               && snapshot.State.Kind == LicenseStateKind.ActiveOnline
               && snapshot.Check == "online";
    }

    public static bool SameKey(string? a, string? b)
    {
        var left = a?.Trim() ?? string.Empty;
        var right = b?.Trim() ?? string.Empty;
        // A null or blank key never matches, even against another blank key.
        return left.Length > 0
               && string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether the app may start doing work: it must be licensed and the license gate
    /// must not be active.
    /// </summary>
    public static bool CanStartWork(bool isLicensed, bool licenseGateActive)
    {
        return isLicensed && !licenseGateActive;
    }

    /// <summary>
    /// Combined predicate for the paths that may START work without the user asking.
    /// Besides the license gate this has to consider startup upgrades: once a newer release
    /// is downloaded (<paramref name="updateRequired"/>) or the running build is below the
    /// minimum version (<paramref name="belowMinimumVersion"/>), nothing may start.
    /// </summary>
    public static bool AutoStartBlocked(
        bool isLicensed,
        bool licenseGateActive,
        bool updateRequired,
        bool belowMinimumVersion)
    {
        // The non-short-circuit | evaluates all three operands, but the result is the same as ||.
        return !CanStartWork(isLicensed, licenseGateActive)
               | updateRequired
               | belowMinimumVersion;
    }

    /// <summary>
    /// Remember what was running when the license was lost. Only losses that keep the key
    /// (expiry or revocation) qualify for resuming monitoring; capture is remembered for any loss.
    /// </summary>
    public void NoteLoss(LicenseStateKind kind, bool wasMonitoring, bool wasCapturing)
    {
        // Only kinds that keep the key remember monitoring. Flags are ORed, so they build up over
        // repeated losses until taken or reset.
        switch (kind)
        {
            case LicenseStateKind.Expired:
            case LicenseStateKind.Revoked:
                _resumeMonitoring |= wasMonitoring;
                break;
        }

        _resumeCapture |= wasCapturing;
    }

    /// <summary>
    /// Take what should resume once this wait ends with a confirmed renewal, and clear it.
    /// Monitoring resumes only for a monitoring profile and when <paramref name="confirmedOnline"/>
    /// is set. Manual capture resumes only for the manual profile and needs no online check.
    /// </summary>
    public LicenseResumePlan TakeResumePlan(ProfileType profile, bool confirmedOnline)
    {
        var monitoringEligible = profile is ProfileType.Wildberries
            or ProfileType.Ozon
            or ProfileType.YandexMarket
            or ProfileType.Avito;
        var plan = new LicenseResumePlan(
            _resumeMonitoring && monitoringEligible && confirmedOnline,
            _resumeCapture && profile == ProfileType.Manual);
        // Clearing here means one recorded loss yields at most one resume.
        ResetResume();
        return plan;
    }

    /// <summary>Forget what was running when the license was lost.</summary>
    public void ResetResume()
    {
        _resumeMonitoring = false;
        _resumeCapture = false;
    }

    /// <summary>
    /// The gate's own "is this key valid?" check, rate-limited independently of
    /// <see cref="TryBeginPoll"/>.
    /// </summary>
    public bool TryBeginGateVerify(long nowMs)
    {
        // Once set, a further check is refused until the interval has passed since the last
        // accepted one.
        if (_lastGateVerifyMs != long.MinValue
            && nowMs - _lastGateVerifyMs < Ms(Constants.License.GateNotShownVerifyInterval))
        {
            return false;
        }

        _lastGateVerifyMs = nowMs;
        return true;
    }

    public long OpenForMs(long nowMs)
    {
        // Returns 0 when closed, not the age of the last wait.
        return IsOpen ? nowMs - _openedMs : 0;
    }

    private static long Ms(TimeSpan span)
    {
        // The cast truncates any fractional milliseconds.
        return (long)span.TotalMilliseconds;
    }
}
