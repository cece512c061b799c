/*
 * Immutable positional records for shelf task data: incoming hand-out and move items, display
 * rows, and a panel view that nests two row sections with link and tab flags.
 */
using System;
using System.Collections.Generic;

namespace pridevio.Services;

public sealed record ShelfTaskItem(string Key, string Title, string Code, string Attributes, string Cell, string Due, int? DueMinutes, bool HasCis);
public sealed record ShelfMoveItem(string Key, string Title, string Code, string Attributes, string Cell, bool HasCis, bool Pack);
public sealed record ShelfTaskRow(string Cell, string Title, string Code, string Attributes, int? RemainingMinutes, string DueText, bool Marked, bool Urgent, bool Pack = false);
public sealed record ShelfSectionView(bool Visible, IReadOnlyList<ShelfTaskRow> Rows, int More, int Count)
{
    /// <summary>
    /// A single shared empty section whose Rows is the cached empty array, so record equality
    /// treats any section built the same way as equal to Hidden.
    /// </summary>
    public static readonly ShelfSectionView Hidden = new(false, Array.Empty<ShelfTaskRow>(), 0, 0);
}
public sealed record ShelfTasksView(bool Visible, ShelfSectionView Dispatch, ShelfSectionView Moves, bool LinkLost, bool TabClosed)
{
    /// <summary>
    /// Both sections reuse ShelfSectionView.Hidden, so the fully hidden panel allocates nothing
    /// new.
    /// </summary>
    public static readonly ShelfTasksView Hidden = new(false, ShelfSectionView.Hidden, ShelfSectionView.Hidden, false, false);
}
