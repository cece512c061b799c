/*
 * Immutable records hold item acceptance data: logged acceptances, read counters, reaccept and
 * surplus flags, and accepted items whose status string is sorted into terminal, pending, in-stock
 * and courier states. These checks build on each other: pending acceptance requires a non-terminal
 * status, and in-stock relies on pending acceptance.
 */
namespace pridevio.Services;

public sealed record WbLoggedAcceptance(string ItemUid,
                                        string Sticker,
                                        int Cell,
                                        long? AcceptanceUnixMs,
                                        bool Synced);

public readonly record struct WbReadStats(long Reads,
                                          long Discarded,
                                          long Deferred,
                                          long JournalWaits,
                                          long Interrupted = 0);

public sealed record WbReacceptInfo(bool NeedToShowInReaccept,
                                    bool Pending,
                                    long? PendingAcceptanceUnixMs)
{
    /// <summary>
    /// True when either flag is set, whatever the pending timestamp holds.
    /// </summary>
    public bool Any => NeedToShowInReaccept || Pending;
}

public sealed record WbSurplusInfo(bool? Pending,
                                   bool? Surplus,
                                   bool? SurplusNoCell);

public sealed record WbAcceptedItem(string ItemUid,
                                    int Cell,
                                    string Status,
                                    long? AcceptanceUnixMs,
                                    string? StatusUpdated,
                                    string? MatchedBy,
                                    bool AcceptanceSynced = true)
{
    public const string StatusReady = "GOODS_READY";
    public const string StatusWithoutStatus = "GOODS_WITHOUT_STATUS";
    public const string StatusNeedToReaccept = "GOODS_NEED_TO_REACCEPT";

    /// <summary>
    /// Matches substrings ignoring case, so both spellings of received count, and so does
    /// "ORDER_CANCELLED" through "CANCEL". A null or empty status is never terminal.
    /// </summary>
    public bool IsTerminal =>
        !string.IsNullOrEmpty(Status) &&
        (Status.Contains("RECIEVED", StringComparison.OrdinalIgnoreCase) ||
         Status.Contains("RECEIVED", StringComparison.OrdinalIgnoreCase) ||
         Status.Contains("DECLINED", StringComparison.OrdinalIgnoreCase) ||
         Status.Contains("CANCEL", StringComparison.OrdinalIgnoreCase) ||
         Status.Contains("RETURN", StringComparison.OrdinalIgnoreCase) ||
         Status.Contains("UTILIZATION", StringComparison.OrdinalIgnoreCase) ||
         Status.Contains("LOST", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A terminal status overrides everything, so an unsynced item with "DECLINED" is not pending.
    /// An empty status counts as pending.
    /// </summary>
    public bool IsPendingAcceptance =>
        !IsTerminal &&
        (!AcceptanceSynced ||
         string.IsNullOrEmpty(Status) ||
         string.Equals(Status, StatusWithoutStatus, StringComparison.OrdinalIgnoreCase) ||
         string.Equals(Status, StatusNeedToReaccept, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Cell must be positive, so "GOODS_READY" in cell 0 is not in stock.
    /// </summary>
    public bool IsInStock =>
        Cell > 0 &&
        (string.Equals(Status, StatusReady, StringComparison.OrdinalIgnoreCase) || IsPendingAcceptance);

    public bool IsCourierStatus =>
        !string.IsNullOrEmpty(Status) && Status.Contains("COURIER", StringComparison.OrdinalIgnoreCase);
}
