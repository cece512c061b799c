namespace pridevio.Services;

/// <summary>
/// One label as the user sees it, next to the service code.
/// </summary>
/// <param name="Caption">What the number is called.</param>
/// <param name="Note">A short note to the label, or <c>null</c> if there is none.</param>
/// <param name="QrText">The value to draw as a QR code, or <c>null</c> when there is nothing to scan.</param>
/// <param name="Source">Where the label came from, or <c>null</c>.</param>
/// <param name="Reference">The upstream's own reference for this row.</param>
public sealed record ServiceLabel(
    string Caption,
    string? Note,
    string? QrText,
    string? Source,
    string? Reference);

/// <param name="Success">True when the call came back with a label.</param>
/// <param name="Error">Text to show, or <c>null</c> when there is nothing wrong.</param>
public readonly record struct ServiceLabelResult(bool Success, string? Error);
