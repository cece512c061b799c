/*
 * Holds a server reply to a feedback submission, bound to the JSON fields success, ticketId and
 * errorMessage.
 */
namespace pridevio.Models
{
    public sealed class FeedbackResult
    {
        [System.Text.Json.Serialization.JsonPropertyName("success")]
        public bool Success { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("ticketId")]
        public string TicketId { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("errorMessage")]
        public string ErrorMessage { get; set; }
    }
}
