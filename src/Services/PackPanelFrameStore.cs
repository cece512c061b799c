/*
 * Holds immutable snapshots of a packaging panel's state: its size/code choices, the page
 * rectangle of its buttons and the browser window geometry, all bundled into one view record.
 */
using System;
using System.Collections.Generic;

namespace pridevio.Services;

public sealed record PackPanelCode(string Size, string Code);
public readonly record struct PageRect(double X, double Y, double Width, double Height);
public readonly record struct BrowserGeometry(
    double ScreenX,
    double ScreenY,
    double OuterWidth,
    double OuterHeight,
    double InnerWidth,
    double InnerHeight,
    double DevicePixelRatio);
public sealed record PackPanelView(
    bool Visible,
    string Kind,
    IReadOnlyList<PackPanelCode> Codes,
    string? Selected,
    PageRect? Buttons,
    BrowserGeometry? Browser,
    long Serial)
{
    /// <summary>
    /// Shared hidden state keeps Kind and Codes empty rather than null, leaves the optional parts
    /// null, and sets Serial to zero.
    /// </summary>
    public static readonly PackPanelView Hidden = new(false, string.Empty, Array.Empty<PackPanelCode>(), null, null, null, 0);
}
