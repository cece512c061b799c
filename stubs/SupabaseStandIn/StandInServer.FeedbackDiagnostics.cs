/*
 * STAND-IN feedback and diagnostics endpoints (not the real backend):
 *  - RPC feedback_send keeps each report (its whole JSON body) under a new ticket id and answers
 *    {"success":true,"ticketId":"…"}; a body without p_description is refused with 400.
 *  - Storage upload POST /storage/v1/object/diag-logs/{path} keeps each object's bytes under its
 *    path; a path it already holds is refused with 409 "Duplicate" (uploads never overwrite), and
 *    any other bucket is unknown (404).
 * Everything is kept in memory for the life of the server.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace SupabaseStandIn;

public static partial class StandInServer
{
    /// <summary>The only Storage bucket the program uploads to.</summary>
    public const string DiagnosticsBucket = "diag-logs";

    /// <summary>Feedback reports received, by ticket id.</summary>
    public static ConcurrentDictionary<string, JsonElement> FeedbackReports { get; } = new(StringComparer.Ordinal);

    /// <summary>Storage objects received, by "bucket/path".</summary>
    public static ConcurrentDictionary<string, byte[]> StoredObjects { get; } = new(StringComparer.Ordinal);

    static partial void AddEndpoints(WebApplication app, IDictionary<string, RpcHandler> rpc)
    {
        rpc["feedback_send"] = body =>
        {
            if (body is not { ValueKind: JsonValueKind.Object } report ||
                !report.TryGetProperty("p_description", out var description) ||
                description.ValueKind != JsonValueKind.String)
                return Error(400, "22023", "p_description is required");

            var ticketId = "FB-" + RandomNumberGenerator.GetHexString(8);
            FeedbackReports[ticketId] = report;
            return Results.Json(new { success = true, ticketId });
        };

        app.MapPost("/storage/v1/object/{bucket}/{**path}", async (string bucket, string path, HttpRequest request) =>
        {
            if (bucket != DiagnosticsBucket)
                return Results.Json(new { statusCode = "404", error = "Bucket not found", message = "Bucket not found" }, statusCode: 404);

            using var content = new MemoryStream();
            await request.Body.CopyToAsync(content);
            var key = bucket + "/" + path;
            if (!StoredObjects.TryAdd(key, content.ToArray()))
                return Results.Json(new { statusCode = "409", error = "Duplicate", message = "The resource already exists" }, statusCode: 409);
            return Results.Json(new { Key = key, Id = Guid.NewGuid() });
        });
    }
}
