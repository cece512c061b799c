/*
 * One record of a print attempt, with init-only properties set by the constructor or the JSON
 * deserializer, plus a one-line text form for display.
 */
using System;
using System.Text.Json.Serialization;

namespace pridevio.Models;

public sealed class PrintHistoryItem
{
    /// <summary>
    /// 32 hex digits with no hyphens, freshly generated for each instance unless JSON supplies a
    /// value.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; init; } = Guid.NewGuid().ToString("N");

    [JsonPropertyName("number")]
    public string Number { get; init; } = "";

    /// <summary>
    /// Local time at creation unless JSON supplies a value.
    /// </summary>
    [JsonPropertyName("printedAt")]
    public DateTime PrintedAt { get; init; } = DateTime.Now;

    [JsonPropertyName("success")]
    public bool Success { get; init; }

    [JsonPropertyName("error")]
    public string? Error { get; init; }

    public PrintHistoryItem()
    {
    }

    public PrintHistoryItem(string number, bool success, string? error = null)
    {
        Number = number;
        Success = success;
        Error = error;
    }

    /// <summary>
    /// A failed item whose Error is null renders as "ERR: " with nothing after it.
    /// </summary>
    public override string ToString()
        => $"{PrintedAt:u} • {Number} • {(Success ? "OK" : "ERR: " + Error)}";
}
