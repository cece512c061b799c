/*
 * Defines an immutable record holding usage JSON, its hash, byte count and errors.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;

#nullable enable

namespace pridevio.Services.Usage;

public sealed record UsageSnapshot(JsonObject? Usage, string Hash, int Bytes, IReadOnlyList<string> Errors);
