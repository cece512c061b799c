/*
 * Outcome of sending feedback: a success flag, plus an optional identifier and an optional error
 * message.
 */
using System.Text.Json.Serialization;

namespace pridevio.Models;

public sealed class FeedbackResult
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("ticketId")]
    public string? TicketId { get; set; }

    [JsonPropertyName("errorMessage")]
    public string? ErrorMessage { get; set; }
}
