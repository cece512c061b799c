/*
 * STAND-IN licence RPCs. This is not a licence server: it issues, confirms, unbinds and recovers
 * nothing. license_validate answers valid=false with a refusal message, unbind_license answers
 * success=false, recover_license_by_device answers found=false, whatever the request holds.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace SupabaseStandIn;

public static partial class StandInServer
{
    /// <summary>The refusal text; the program shows it in the licence state's message.</summary>
    public const string Refusal = "Stand-in licence server: no licence can be confirmed here";

    private static void AddLicenceRpcs(IDictionary<string, RpcHandler> rpc)
    {
        rpc["license_validate"] = body => Results.Json(new
        {
            valid = false,
            revoked = false,
            message = Refusal,
            code = "STAND_IN_REFUSED",
        });
        rpc["unbind_license"] = body => Results.Json(new { success = false, message = Refusal });
        rpc["recover_license_by_device"] = body => Results.Json(new { found = false, message = Refusal });
    }
}
