/*
 * Keeps one label document under edit as a chain of immutable snapshots. Apply and Amend replace
 * the draft, the undo and redo lists hold earlier snapshots, and a gesture snapshot lets a run of
 * Apply calls become a single undo step. Undo and Redo first close any open gesture, then swap the
 * draft with the top of one list while pushing it onto the other. Revision rises whenever the
 * shown draft changes through a recorded path, and SameSet decides whether two snapshots differ at
 * all. The static Spread, ResetIn and SameVariantEdits work on snapshots only and leave session
 * state alone.
 */
using pridevio.Models;

namespace pridevio.Windows.LabelEditor;

/// <summary>
/// One editing session for one user-defined label frame.
///
/// The session holds the last saved document (<see cref="Original"/>) and the immutable
/// <see cref="Draft"/> being edited, together with its undo and redo history. The surface
/// renders the draft and feeds pointer/keyboard gestures back into it, so none of this needs
/// a Xaml element to be constructed.
/// </summary>
public sealed class EditorSession
{
    // Undo is a snapshot stack, not a command pattern. The whole label document is a few pairs
    // of integers; copying it is free and can never describe a state that never existed.
    // Capped because a drag replaces the same key's offset many times; without the cap a long
    // drag would fill the history with entries no user can reach after moving on.
    private const int MaxHistory = 100;

    /// <summary>
    /// The oldest snapshot sits at index 0 and the newest at the end, which is the end Undo and
    /// Redo take from.
    /// </summary>
    private readonly List<LabelSet> _undo = [];
    private readonly List<LabelSet> _redo = [];
    /// <summary>
    /// Holds the draft as it was when the open gesture began, and is non-null exactly while a
    /// gesture is open.
    /// </summary>
    private LabelSet? _gestureStart;

    public EditorSession(string setKey, LabelSet original)
    {
        SetKey = setKey;
        // A null original becomes the empty set, so Draft and the comparisons never see null.
        Original = original ?? LabelSet.Empty;
        Draft = Original;
    }

    public string SetKey { get; }

    /// <summary>The last saved document.</summary>
    public LabelSet Original { get; }

    public LabelSet Draft { get; private set; }

    /// <summary>
    /// Bumped once per recorded change of the draft, so callers can tell whether what they
    /// show is still current.
    /// </summary>
    public int Revision { get; private set; }

    public bool InGesture => _gestureStart is not null;
    public bool IsDirty => !SameSet(Draft, Original);
    /// <summary>
    /// While a gesture is open its pending change is not yet on the undo list, so both undo and
    /// redo report themselves unavailable.
    /// </summary>
    public bool CanUndo => _undo.Count is > 0 && !InGesture;
    public bool CanRedo => _redo.Count is > 0 && !InGesture;

    /// <summary>
    /// Replace the draft's document wholesale, recording undo unless a gesture is already
    /// doing so. Identical snapshots are not an event: a control that reports a value it was
    /// just programmed to must not push undo history.
    /// </summary>
    public void Apply(LabelSet next)
    {
        ArgumentNullException.ThrowIfNull(next);
        if (SameSet(next, Draft))
        {
            return;
        }

        // Inside a gesture, EndGesture pushes the starting snapshot once instead, so a drag that
        // calls Apply 40 times yields one undo entry.
        if (!InGesture)
        {
            Push(_undo, Draft);
            _redo.Clear();
        }

        Draft = next;
        Revision++;
    }

    /// <summary>
    /// Replace the draft without touching undo history or the revision. The state being
    /// corrected must already be covered by an undo entry.
    /// </summary>
    public void Amend(LabelSet next)
    {
        ArgumentNullException.ThrowIfNull(next);
        Draft = next;
    }

    /// <summary>
    /// Coalesce a following run of Apply calls into one undo step, closed by
    /// <see cref="EndGesture"/> or rolled back by <see cref="CancelGesture"/>.
    /// </summary>
    public void BeginGesture()
    {
        // A second call while a gesture is open keeps the first start snapshot.
        _gestureStart ??= Draft;
    }

    public void EndGesture()
    {
        var before = _gestureStart;
        if (before is null)
        {
            return;
        }

        _gestureStart = null;
        // A gesture that ended where it began, such as a click without a drag, records nothing and
        // leaves Revision alone.
        if (SameSet(before, Draft))
        {
            return;
        }

        Push(_undo, before);
        _redo.Clear();
        Revision++;
    }

    public void CancelGesture()
    {
        var before = _gestureStart;
        if (before is null)
        {
            return;
        }

        _gestureStart = null;
        // Revision rises only if the rollback changes what is shown.
        if (!SameSet(before, Draft))
        {
            Revision++;
        }

        Draft = before;
    }

    public bool Undo()
    {
        // An open gesture is first committed as its own undo entry, so this undo then reverts that
        // whole gesture.
        EndGesture();
        if (_undo.Count is 0)
        {
            return false;
        }

        // The draft goes onto redo before the top undo snapshot replaces it, and Redo mirrors this
        // with the two lists swapped.
        Push(_redo, Draft);
        Draft = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        Revision++;
        return true;
    }

    public bool Redo()
    {
        EndGesture();
        if (_redo.Count is 0)
        {
            return false;
        }

        Push(_undo, Draft);
        Draft = _redo[^1];
        _redo.RemoveAt(_redo.Count - 1);
        Revision++;
        return true;
    }

    /// <summary>
    /// Every printed variant stores edits under its own key. An edit made while one variant
    /// is on screen spreads to the other variants that allow the element: each axis (horizontal
    /// offset, vertical offset, size) that changed in <paramref name="variant"/> is copied,
    /// the others keep their own values. Returns the draft with the spread applied.
    /// </summary>
    public static LabelSet Spread(
        LabelSet before,
        LabelSet after,
        LabelVariantKey variant,
        LabelElement element,
        IEnumerable<LabelVariantKey> others)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        ArgumentNullException.ThrowIfNull(element);
        ArgumentNullException.ThrowIfNull(others);

        // A variant with no stored edit counts as the element's identity edit, so a first edit is
        // compared against that.
        var oldEdit = before.FindEdit(variant, element) ?? element.Identity;
        var newEdit = after.FindEdit(variant, element) ?? element.Identity;
        // Example: old (0, 0, size 10) and new (5, 0, size 10) set only movedX, so a variant
        // holding (2, 3, size 12) becomes Normalize(5, 3, 12).
        var movedX = newEdit.DxTenthMm != oldEdit.DxTenthMm;
        var movedY = newEdit.DyTenthMm != oldEdit.DyTenthMm;
        var resized = newEdit.Size != oldEdit.Size;

        var set = after;
        foreach (var other in others)
        {
            // The edited variant already carries its value in after, and variants that do not
            // allow the element are left untouched.
            if (other == variant || !other.Allows(element))
            {
                continue;
            }

            // Axes that did not change keep the other variant's value from before the edit.
            var current = before.FindEdit(other, element) ?? element.Identity;
            var synced = element.Normalize(
                movedX ? newEdit.DxTenthMm : current.DxTenthMm,
                movedY ? newEdit.DyTenthMm : current.DyTenthMm,
                resized ? newEdit.Size : current.Size);
            set = set.WithEdit(other, element, synced);
        }

        return set;
    }

    /// <summary>
    /// Clear one block's offset and scale in every given variant at once.
    /// </summary>
    public static LabelSet ResetIn(LabelSet draft, LabelElement element, IEnumerable<LabelVariantKey> variants)
    {
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(element);
        ArgumentNullException.ThrowIfNull(variants);

        var set = draft;
        foreach (var variant in variants)
        {
            // A null edit is written for each variant in turn, with each result feeding the next.
            set = set.WithEdit(variant, element, null);
        }

        return set;
    }

    public static bool SameVariantEdits(LabelSet a, LabelSet b, LabelVariantKey variant)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        // Only elements in LabelElement.Known are compared, and only for the one variant given.
        foreach (var element in LabelElement.Known)
        {
            if (a.FindEdit(variant, element) != b.FindEdit(variant, element))
            {
                return false;
            }
        }

        return true;
    }

    public static bool SameSet(LabelSet a, LabelSet b)
    {
        if (ReferenceEquals(a, b))
        {
            return true;
        }

        // Printer names compare ordinally, so a difference in letter case alone counts as a
        // change.
        if (a.Frame != b.Frame || !string.Equals(a.PrinterName, b.PrinterName, StringComparison.Ordinal) ||
            a.Edits.Count != b.Edits.Count)
        {
            return false;
        }

        // With equal counts, finding every key of a in b with an equal edit means the two maps
        // hold the same entries.
        foreach (var (key, edit) in a.Edits)
        {
            if (!b.Edits.TryGetValue(key, out var other) || other != edit)
            {
                return false;
            }
        }

        return true;
    }

    private static void Push(List<LabelSet> list, LabelSet set)
    {
        list.Add(set);
        // Example: the 101st push removes index 0, the oldest snapshot, which keeps the newest
        // 100.
        if (list.Count > MaxHistory)
        {
            list.RemoveAt(0);
        }
    }
}
