/*
 * Bundles the app version, machine info and an optional JSON usage object.
 */
using System.Text.Json.Nodes;

namespace pridevio.Licensing;

public sealed record LicenseActivationContext(
    string AppVersion,
    object MachineInfo
)
{
    public JsonObject? UsageV2 { get; init; }
}
