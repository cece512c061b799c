/*
 * Counts bridge-paid labels up to 30, caps the rating prompt at three shows, and reports the first
 * condition that stops it from showing now. Every method reads or changes one RatePromptSettings
 * object passed in, and callers persist it themselves, using SaveAfterLabel to decide when. The
 * usual order is NoteLabel for each label, Blocker before showing, NoteShown when shown, then
 * Expire, and Finish when the cashier answers. Once Done is set, every mutator returns false and
 * Blocker reports "done".
 */
using pridevio.Helpers;
using pridevio.Models;

namespace pridevio.Services;

/// <param name="ExtensionProfile">This is the extension's profile.</param>
/// <param name="Store">Which store the extension comes from; <c>None</c> rules the prompt out.</param>
/// <param name="Licensed">This machine holds a license key.</param>
/// <param name="LicenseWindow">The license window is open right now.</param>
/// <param name="UpdateRequired">An update is pending.</param>
/// <param name="Paused">The cashier paused the monitor.</param>
/// <param name="OtherBarOpen">Another status bar is open.</param>
/// <param name="DialogOpen">A dialog is open.</param>
/// <param name="WindowOnScreen">A window of this process is on screen.</param>
internal readonly record struct RatePromptContext(
    bool ExtensionProfile,
    ExtensionStore Store,
    bool Licensed,
    bool LicenseWindow,
    bool UpdateRequired,
    bool Paused,
    bool OtherBarOpen,
    bool DialogOpen,
    bool WindowOnScreen);

/// <summary>
/// Decides when to ask a cashier to rate the extension. Only the bridge path counts.
/// The bounds and the blockers below are the rules; the machine-wide mark lives in
/// <see cref="RatePromptMark"/>.
/// </summary>
internal static class RatePrompt
{
    public const string ActionShown = "shown";
    public const string ActionOpen = "open";
    public const string ActionDismiss = "dismiss";
    public const string ActionExpired = "expired";
    /// <summary>
    /// Blocker returns this same constant for a hidden window, so callers can compare against it
    /// rather than a literal.
    /// </summary>
    public const string BlockerHidden = "hidden";

    /// <summary>A printed label counts only when it was paid through the bridge.</summary>
    public static bool CountsLabel(string source) => OzonMonitorService.IsBridgePrintSource(source);

    /// <summary>
    /// Counts one label. True when it was counted; false once the prompt is finished
    /// or the threshold is already reached.
    /// </summary>
    public static bool NoteLabel(RatePromptSettings state)
    {
        // The count stops at 30. With 29 counted, one call makes it 30 and returns true, and later
        // calls return false and leave it at 30. SaveAfterLabel is then true at 5, 10, 15 and so
        // on, and from 30 on.
        if (state.Done || state.Labels >= 30) return false;

        state.Labels++;
        return true;
    }

    /// <summary>True while a label may still be counted.</summary>
    public static bool IsCounting(RatePromptSettings state) =>
        !state.Done && state.Labels < 30;

    /// <summary>
    /// True once the threshold is reached and on every fifth label, so the count
    /// is saved without writing on every label.
    /// </summary>
    public static bool SaveAfterLabel(RatePromptSettings state) =>
        state.Labels >= 30 ||
        state.Labels % 5 == 0;

    /// <summary>
    /// Finishes the prompt once it was shown the maximum number of times. True when
    /// that is new.
    /// </summary>
    public static bool Expire(RatePromptSettings state)
    {
        // With Shown at 2 this returns false. After the third NoteShown it sets Done, which also
        // stops NoteShown and NoteLabel.
        if (state.Done || state.Shown < 3) return false;

        state.Done = true;
        return true;
    }

    /// <summary>Counts one show.</summary>
    public static bool NoteShown(RatePromptSettings state)
    {
        // There is no cap here; it relies on Expire setting Done after the third show.
        if (state.Done) return false;

        state.Shown++;
        return true;
    }

    /// <summary>
    /// Marks the prompt finished for this machine — a review was opened or the cashier
    /// declined. True when that is new, so only the first call is recorded.
    /// </summary>
    public static bool Finish(RatePromptSettings state)
    {
        // Shares the Done flag with Expire, so whichever runs first wins and the other returns
        // false.
        if (state.Done) return false;

        state.Done = true;
        return true;
    }

    /// <summary>
    /// The first condition that rules the prompt out right now, or null when it may be
    /// shown.
    /// </summary>
    public static string? Blocker(RatePromptSettings state, in RatePromptContext context)
    {
        // Only the first match is reported, and state rules come before context, so a finished or
        // short count is reported even when the window is hidden.
        if (state.Done) return "done";
        if (state.Labels < 30) return "labels";

        if (!context.ExtensionProfile) return "profile";
        if (context.Store == ExtensionStore.None) return "extension";
        // An open license window blocks just like a missing license, and both report "license".
        if (!context.Licensed || context.LicenseWindow) return "license";
        if (context.UpdateRequired) return "update";
        if (context.Paused) return "pause";
        if (context.OtherBarOpen) return "bar";
        if (context.DialogOpen) return "dialog";
        if (!context.WindowOnScreen) return BlockerHidden;

        return null;
    }
}
