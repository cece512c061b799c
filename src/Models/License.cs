/*
 * Models license data exchanged as JSON, together with the user record attached to it and the
 * shape of an API error reply. License adds two checks that measure ExpiresAt against the local
 * clock.
 */
using System;
using System.Linq;

namespace pridevio.Models
{
    public sealed class License
    {
        [System.Text.Json.Serialization.JsonPropertyName("key")]
        public string Key { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("activatedAt")]
        public DateTime? ActivatedAt { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("expiresAt")]
        public DateTime? ExpiresAt { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("durationDays")]
        public int DurationDays { get; set; } = 0;

        [System.Text.Json.Serialization.JsonPropertyName("deviceId")]
        public string DeviceId { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("isActive")]
        public bool IsActive { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("lastOnlineCheck")]
        public DateTime? LastOnlineCheck { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("user")]
        public UserInfo User { get; set; }

        /// <summary>
        /// An inactive license always fails. Otherwise a set ExpiresAt must be later than
        /// DateTime.Now; DateTime comparison ignores Kind, so a UTC value is compared as if it were
        /// local.
        /// </summary>
        public bool IsValid()
        {
            if (!IsActive)
                return false;

            if (ExpiresAt.HasValue)
                return ExpiresAt.Value > DateTime.Now;

            // Fără ExpiresAt → licența este considerată validă
            return true;
        }

        /// <summary>
        /// Without ExpiresAt, returns DurationDays, and returns 0 when that is zero or negative.
        /// With ExpiresAt, partial days round up: 1.2 days left gives 2, 0.1 gives 1, and a past
        /// expiry is clamped to 0.
        /// </summary>
        public int GetRemainingDays()
        {
            if (!ExpiresAt.HasValue)
                return DurationDays > 0 ? DurationDays : 0;

            var days = (int)Math.Ceiling((ExpiresAt.Value - DateTime.Now).TotalDays);
            return Math.Max(0, days);
        }
    }

    public sealed class UserInfo
    {
        [System.Text.Json.Serialization.JsonPropertyName("name")]
        public string Name { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("email")]
        public string Email { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("company")]
        public string Company { get; set; }
    }

    /// <summary>
    /// Message and Code start as null! and are only filled when the JSON supplies them.
    /// </summary>
    public sealed class ApiErrorResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("message")]
        public string Message { get; set; } = null!;

        [System.Text.Json.Serialization.JsonPropertyName("code")]
        public string Code { get; set; } = null!;

        [System.Text.Json.Serialization.JsonPropertyName("deviceLocked")]
        public bool DeviceLocked { get; set; }
    }
}
