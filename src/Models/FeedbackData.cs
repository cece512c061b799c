/*
 * Feedback form payload: an optional reply email, a category that defaults to "other", free-text
 * description and a log-inclusion switch that starts on.
 */
using System.Text.Json.Serialization;

namespace pridevio.Models;

public sealed class FeedbackData
{
    [JsonPropertyName("userEmail")]
    public string? UserEmail { get; set; }

    [JsonPropertyName("category")]
    public string Category { get; set; } = "other";

    [JsonPropertyName("description")]
    public string Description { get; set; } = "";

    [JsonPropertyName("includeLogs")]
    public bool IncludeLogs { get; set; } = true;
}
