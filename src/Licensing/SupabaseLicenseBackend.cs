/*
 * Activates, verifies, unbinds and recovers licenses through server RPC calls, turning each reply
 * or SupabaseRpcException into a LicenseBackendResult. Activation and verification share
 * ExecuteAsync. It builds a computer-info object tagged with an action. Verification then hands
 * that object to UsageV2Fallback, which may first send a copy carrying the usage v2 block and then
 * fall back to the plain body. Both sends go through SendValidateAsync and share the process-wide
 * UsageV2Gate. SendValidateAsync maps a parsed reply into a License and a localized message, while
 * FromSupabaseError maps RPC errors by HTTP status and server text. Unbinding writes a debug file
 * only when diagnostics are on, and recovery reads a loosely shaped JSON reply by hand.
 */
#nullable enable

using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using pridevio.Helpers;
using pridevio.Models;
using pridevio.Services;

namespace pridevio.Licensing;

/// <summary>
/// Holds no per-call state of its own; the only mutable state it touches is the static file-log
/// counter and, during verification, the process-wide UsageV2Gate.
/// </summary>
public sealed class SupabaseLicenseBackend : ILicenseBackend
{
    /// <summary>
    /// Web defaults mean camelCase names and case-insensitive property matching; these options
    /// drive the self-test parse and the serialization of arbitrary machine-info objects.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);
    private readonly SupabaseService _supabase;

    /// <summary>
    /// Shape of a license_validate reply; any field may be missing, and then it keeps its default:
    /// false, an empty message or null.
    /// </summary>
    private sealed class LicenseResponse
    {
        [JsonPropertyName("valid")]
        public bool Valid { get; set; }

        [JsonPropertyName("message")]
        public string Message { get; set; } = string.Empty;

        [JsonPropertyName("expiresAt")]
        public string? ExpiresAt { get; set; }

        /// <summary>
        /// With AllowReadingFromString, both 14 and "14" fill DaysLeft; a null or missing value
        /// stays null, and callers then derive the days from ExpiresAt.
        /// </summary>
        [JsonPropertyName("daysLeft")]
        [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
        public int? DaysLeft { get; set; }

        [JsonPropertyName("revoked")]
        public bool Revoked { get; set; }

        [JsonPropertyName("code")]
        public string? Code { get; set; }

        [JsonPropertyName("activatedAt")]
        public string? ActivatedAt { get; set; }

        [JsonPropertyName("user")]
        public UserInfo? User { get; set; }

        // Read as raw JSON: a value of the wrong type counts as missing without failing the answer.
        [JsonPropertyName("isTrial")]
        public JsonElement? IsTrial { get; set; }

        [JsonPropertyName("priceMonthly")]
        public JsonElement? PriceMonthly { get; set; }

        [JsonPropertyName("priceYearly")]
        public JsonElement? PriceYearly { get; set; }
    }

    /// <summary>
    /// Разбор тела ответа license_validate так же, как в запросе: признак пробного ключа и цены.
    /// </summary>
    internal static (bool parsed, bool valid, bool? isTrial, int? monthly, int? yearly) ReadValidateBodyForSelfTest(string body)
    {
        // A body that is JSON null deserializes to null, and malformed JSON throws JsonException;
        // both give parsed=false with every other element empty, so a caller can tell an
        // unreadable body from one that says valid=false.
        try
        {
            var response = JsonSerializer.Deserialize<LicenseResponse>(body, SerializerOptions);
            return response is null
                ? (false, false, null, null, null)
                : (true, response.Valid, TrialPrices.ReadFlag(response.IsTrial), TrialPrices.Read(response.PriceMonthly), TrialPrices.Read(response.PriceYearly));
        }
        catch (JsonException)
        {
            return (false, false, null, null, null);
        }
    }

    /// <summary>
    /// Uses the shared SupabaseService.Instance; the internal overload below accepts any other
    /// SupabaseService.
    /// </summary>
    public SupabaseLicenseBackend()
        : this(SupabaseService.Instance)
    {
    }

    internal SupabaseLicenseBackend(SupabaseService supabase)
    {
        _supabase = supabase;
    }

    /// <summary>
    /// Activation and verification differ only in isActivation, which sets the action field and
    /// decides whether the usage v2 fallback path runs.
    /// </summary>
    public async Task<LicenseBackendResult> ActivateAsync(
        string licenseKey,
        string deviceId,
        LicenseActivationContext context,
        CancellationToken ct = default)
    {
        return await ExecuteAsync(licenseKey, deviceId, context, isActivation: true, ct).ConfigureAwait(false);
    }

    public async Task<LicenseBackendResult> VerifyAsync(
        string licenseKey,
        string deviceId,
        LicenseActivationContext context,
        CancellationToken ct = default)
    {
        return await ExecuteAsync(licenseKey, deviceId, context, isActivation: false, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes only when diagnostics are enabled; the caller creates the folder regardless, so the
    /// append never meets a missing directory.
    /// </summary>
    private static void AppendUnbindLog(string path, string text)
    {
        if (DiagnosticService.IsEnabled)
        {
            File.AppendAllText(path, text);
        }
    }

    /// <summary>
    /// Returns true on success, and also when the reply is null, lacks a success field or cannot be
    /// read, or when the RPC fails with 404 or a message containing "function". Returns false only
    /// when success is false and no message is given. Throws InvalidOperationException with the
    /// server's text when success is false with a message. Other SupabaseRpcExceptions are
    /// rethrown, and non-RPC exceptions propagate untouched.
    /// </summary>
    public async Task<bool> ResetAsync(string licenseKey, string deviceId, CancellationToken ct = default)
    {
        try
        {
            var payload = new
            {
                p_key = licenseKey,
                p_device_id = deviceId
            };

            string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PRIDEVIO", "unbind_debug.log");
            // Created before the call so that both this path and the exception handler below
            // append to an existing folder.
            Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);

            // Key and device id are masked before they reach the log.
            AppendUnbindLog(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [UNBIND] Calling unbind_license with key: {Helpers.SecurityLogger.MaskLicenseKey(licenseKey)}, device: {Helpers.SecurityLogger.MaskDeviceId(deviceId)}\n");

            object? jsonResponse = await _supabase.CallRpcAsync<object>("unbind_license", payload, ct).ConfigureAwait(false);

            // Only the length of the serialized reply is logged, not its content.
            string rawResponse = (jsonResponse != null) ? JsonSerializer.Serialize(jsonResponse) : "null";
            AppendUnbindLog(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [UNBIND] Response received (length={rawResponse.Length})\n");

            // unbind_license returns a JSON object with {success, message}
            if (jsonResponse != null)
            {
                bool rejectedByServer = false;
                try
                {
                    // The reply arrives typed as object, so it is serialized back to text and
                    // reparsed to read fields by name.
                    using var doc = JsonDocument.Parse(JsonSerializer.Serialize(jsonResponse));
                    var root = doc.RootElement;
                    if (root.TryGetProperty("success", out var successProp))
                    {
                        // GetBoolean throws when success is not a JSON boolean; the catch below
                        // then counts the reply as a success.
                        bool success = successProp.GetBoolean();
                        if (root.TryGetProperty("message", out var msgProp))
                        {
                            var message = msgProp.GetString();
                            AppendUnbindLog(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [UNBIND] Parsed: success={success}, message={message}\n");
                        }
                        if (!success)
                        {
                            if (root.TryGetProperty("message", out var errProp))
                            {
                                // Setting the flag first lets this deliberate throw pass the catch
                                // filter and reach the caller, while real reading errors stay
                                // caught.
                                rejectedByServer = true;
                                throw new InvalidOperationException(errProp.GetString() ?? "Failed to unbind license");
                            }
                            return false;
                        }
                        return true;
                    }
                }
                catch (Exception ex) when (!rejectedByServer)
                {
                    // Any error while reading the reply ends as true, the same as a null reply.
                    AppendUnbindLog(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [UNBIND] Failed to parse response: {ex.Message}\n");
                    return true;
                }
            }

            AppendUnbindLog(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [UNBIND] Response was null or couldn't be parsed\n");
            return true;
        }
        catch (SupabaseRpcException ex)
        {
            string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PRIDEVIO", "unbind_debug.log");
            AppendUnbindLog(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [UNBIND] SupabaseRpcException: {ex.StatusCode}, Message: {ex.Message}, SupabaseCode: {ex.SupabaseCode}\n");
            // Server may not have unbind function yet, treat as success
            if (ex.StatusCode == HttpStatusCode.NotFound || (ex.Message?.Contains("function") ?? false))
            {
                return true;
            }
            // Every other status and message is left to the caller.
            throw;
        }
    }

    /// <summary>
    /// Builds the tagged computer info once, then either sends it a single time (activation) or
    /// passes it through the usage v2 fallback (verification).
    /// </summary>
    private async Task<LicenseBackendResult> ExecuteAsync(
        string licenseKey,
        string deviceId,
        LicenseActivationContext context,
        bool isActivation,
        CancellationToken ct)
    {
        JsonNode computerInfoPayload = BuildComputerInfoPayload(context.MachineInfo, isActivation);

        // BuildComputerInfoPayload always returns a JsonObject, so every verification takes this
        // branch.
        if (!isActivation
            && computerInfoPayload is JsonObject verifyObject)
        {
            // The fallback calls SendValidateAsync up to three times: the v2 body with
            // context.UsageV2 in place of "usage", the plain body, and the plain body again after
            // a 429. It sends the plain body only once when there is no usage block or the gate is
            // not Armed. LogUsageFallback receives its summary line, and Task.Delay supplies the
            // pauses.
            return await UsageV2Fallback.ExecuteAsync(
                verifyObject,
                context.UsageV2,
                (body, token) => SendValidateAsync(licenseKey, deviceId, context.AppVersion, body, token),
                UsageV2Gate.Shared,
                LogUsageFallback,
                Task.Delay,
                ct).ConfigureAwait(false);
        }

        UsageV2Attempt attempt = await SendValidateAsync(
            licenseKey,
            deviceId,
            context.AppVersion,
            computerInfoPayload,
            ct).ConfigureAwait(false);
        // Activation has no fallback, so the HTTP status is dropped and only the result is
        // returned.
        return attempt.Result;
    }

    /// <summary>
    /// Одна попытка <c>license_validate</c> с данной полезной нагрузкой;
    /// результат вместе с HTTP-статусом.
    /// </summary>
    private async Task<UsageV2Attempt> SendValidateAsync(
        string licenseKey,
        string deviceId,
        string appVersion,
        JsonNode computerInfoPayload,
        CancellationToken ct)
    {
        var payload = new
        {
            p_key = licenseKey,
            p_device_id = deviceId,
            p_app_version = appVersion,
            p_computer_info = computerInfoPayload
        };

        LicenseResponse? response;
        try
        {
            // Only SupabaseRpcException becomes a result here; HttpRequestException and
            // cancellation propagate, so UsageV2Fallback can tell a network failure or timeout
            // from a server answer.
            response = await _supabase.CallRpcAsync<LicenseResponse>("license_validate", payload, ct).ConfigureAwait(false);
        }
        catch (SupabaseRpcException rpcEx)
        {
            // The exception's status travels with the result so the fallback can recognise 408,
            // 429 and 5xx.
            return new UsageV2Attempt(FromSupabaseError(rpcEx), (int)rpcEx.StatusCode);
        }

        if (response is null)
        {
            // A null reply is tagged 200, but its FailureCode no_response makes
            // UsageV2Fallback.IsNoAnswer treat it as no answer.
            return new UsageV2Attempt(new LicenseBackendResult
            {
                Success = false,
                IsValid = false,
                Revoked = false,
                Message = Messages.ServerIncorrectResponse,
                FailureCode = "no_response"
            }, 200);
        }
        var expiresAt = ParseDate(response.ExpiresAt);
        var activatedAt = ParseDate(response.ActivatedAt);
        // The server's daysLeft wins. Otherwise the value is derived from ExpiresAt, and with
        // neither the license gets DurationDays 0.
        var daysLeft = response.DaysLeft ?? CalculateRemainingDays(expiresAt);

        // ActivatedAt falls back to the moment of the check when the server sends no usable date.
        var license = new License
        {
            Key = licenseKey,
            DeviceId = deviceId,
            ActivatedAt = activatedAt ?? DateTime.UtcNow,
            ExpiresAt = expiresAt,
            DurationDays = daysLeft ?? 0,
            IsActive = response.Valid && !response.Revoked,
            LastOnlineCheck = DateTime.UtcNow,
            User = response.User,
            IsTrial = TrialPrices.ReadFlag(response.IsTrial),
            PriceMonthlyRub = TrialPrices.Read(response.PriceMonthly),
            PriceYearlyRub = TrialPrices.Read(response.PriceYearly)
        };

        // Success=true means only that the server answered. IsValid and Revoked carry the verdict,
        // and FailureCode passes on the server's code, such as DEVICE_UNBOUND or LICENSE_EXPIRED,
        // which UsageV2Fallback.IsLicenseVerdict checks.
        return new UsageV2Attempt(new LicenseBackendResult
        {
            Success = true,
            IsValid = response.Valid,
            Revoked = response.Revoked,
            Message = ResolveResponseMessage(response, license),
            FailureCode = response.Code,
            License = license
        }, 200);
    }

    /// <summary>
    /// Process-wide count of important fallback lines; only the first two reach license_errors.log.
    /// </summary>
    private static int s_usageFallbackFileLines;

    private static void LogUsageFallback(string line, bool important)
    {
        try
        {
            if (DiagLog.Enabled)
            {
                DiagLog.Event("USAGE.FALLBACK", line);
            }

            // The counter is incremented only for important lines, so they get values 1 and 2 and
            // are written, and from the third on they return early; unimportant lines never touch
            // it. The important flag comes from the gate's first fallback or its move to Closed.
            if (!important || System.Threading.Interlocked.Increment(
                    ref s_usageFallbackFileLines) > 2)
            {
                return;
            }

            string logDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PRIDEVIO",
                "Logs");
            Directory.CreateDirectory(logDir);
            File.AppendAllText(
                Path.Combine(logDir, "license_errors.log"),
                $"[{DateTime.Now}] Usage.Fallback: {line}{Environment.NewLine}{Environment.NewLine}");
        }
        catch
        {
            // диагностика не должна ломать проверку
        }
    }

    /// <summary>
    /// Copies the caller's machine info into a JSON object and sets "action" to activate or verify.
    /// Any input that cannot become an object, including null, yields an empty object, so the
    /// result is always a JsonObject.
    /// </summary>
    private static JsonNode BuildComputerInfoPayload(object? machineInfo, bool isActivation)
    {
        JsonNode? payload = null;

        try
        {
            if (machineInfo is JsonNode node)
            {
                // Cloned so that setting action below never alters the caller's node; document and
                // element inputs are reparsed into new nodes anyway.
                payload = node.DeepClone();
            }
            else if (machineInfo is JsonDocument document)
            {
                payload = JsonNode.Parse(document.RootElement.GetRawText());
            }
            else if (machineInfo is JsonElement element)
            {
                payload = JsonNode.Parse(element.GetRawText());
            }
            else if (machineInfo is not null)
            {
                // Any other object is serialized with the web options into a node.
                payload = JsonSerializer.SerializeToNode(machineInfo, machineInfo.GetType(), SerializerOptions);
            }
        }
        catch
        {
            // A failed conversion is not fatal: the object is rebuilt empty below.
            payload = null;
        }

        // Arrays, scalars and null are replaced by an empty object; for example, null machine info
        // on activation yields {"action":"activate"}.
        if (payload is not JsonObject obj)
        {
            obj = new JsonObject();
            payload = obj;
        }

        // Overwrites any action field the machine info already had.
        obj["action"] = isActivation ? "activate" : "verify";

        return payload;
    }

    private static int? CalculateRemainingDays(DateTime? expiresAt)
    {
        if (expiresAt is null)
        {
            return null;
        }

        // Rounds partial days up and clamps to zero: 36 hours left is 1.5 days, which gives 2, and
        // a past date gives 0.
        var remaining = (int)Math.Ceiling((expiresAt.Value - DateTime.UtcNow).TotalDays);
        return remaining < 0 ? 0 : remaining;
    }

    /// <summary>
    /// A number that fits Int32 is returned, and a string is parsed with invariant culture, so "30"
    /// gives 30. Fractions such as 30.5 or "30.5", out-of-range values and every other kind give
    /// null.
    /// </summary>
    private static int? ReadOptionalInt(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Number:
                return element.TryGetInt32(out var number) ? number : null;
            case JsonValueKind.String:
                return int.TryParse(element.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var text)
                    ? text
                    : null;
            case JsonValueKind.Undefined:
            case JsonValueKind.Null:
                return null;
            default:
                return null;
        }
    }

    private static DateTime? ParseDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // The first attempt uses invariant culture and converts any offset in the text to UTC.
        if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var result))
        {
            return result;
        }

        // The second attempt uses the current culture without adjustment, so a result here may be
        // in local time.
        if (DateTime.TryParse(value, out result))
        {
            return result;
        }

        return null;
    }

    /// <summary>
    /// Maps the server's English text to a localized message. Exact texts win over the valid flag,
    /// so "License expired" yields LicenseExpired even when valid is true. The "unbound from the
    /// license" substring check runs before "OK". Any other text gives LicenseValid when valid is
    /// true and LicenseInvalidWithDetails when it is false.
    /// </summary>
    private static string ResolveResponseMessage(LicenseResponse response, License license)
    {
        // Days are derived the same way as in SendValidateAsync so the message and DurationDays
        // agree.
        var daysLeft = response.DaysLeft ?? CalculateRemainingDays(license.ExpiresAt);
        
        if (string.IsNullOrWhiteSpace(response.Message))
        {
            return response.Valid
                ? Messages.LicenseValid(daysLeft)
                : Messages.LicenseInvalid;
        }

        // Map server error messages to localized messages
        return response.Message switch
        {
            "License not found" => Messages.LicenseNotFound,
            "License revoked" => Messages.LicenseRevoked(null),
            "License expired" => Messages.LicenseExpired,
            "License bound to another device" => Messages.LicenseDeviceMismatch,
            var msg when msg.Contains("unbound from the license") => Messages.LicenseService.DeviceUnbound,
            "OK" => Messages.LicenseValid(daysLeft),
            _ when response.Valid => Messages.LicenseValid(daysLeft),
            _ => Messages.LicenseInvalidWithDetails(response.Message)
        };
    }

    private static LicenseBackendResult FromSupabaseError(SupabaseRpcException ex)
    {
        var message = ResolveSupabaseMessage(ex);
        int code = (int)ex.StatusCode;
        // Transient statuses keep the generic status tag even when the server sent its own code.
        // For example, 503 with a server code gives StatusCodeTag, 400 with a code gives that
        // code, and 400 without one gives StatusCodeTag.
        var failureCode = code == 408 || code == 429 || code >= 500 || string.IsNullOrWhiteSpace(ex.SupabaseCode)
            ? ex.StatusCodeTag
            : ex.SupabaseCode;
        
        return new LicenseBackendResult
        {
            Success = false,
            IsValid = false,
            Revoked = false,
            Message = message,
            FailureCode = failureCode
        };
    }

    /// <summary>
    /// Checks the trimmed server text first: exact English phrases, then substrings in English or
    /// Russian. Only when nothing matches does the HTTP status decide. The when clause covers both
    /// 400 and 409, so either one with an empty message drops to the default arm and gives
    /// LicenseVerifyError. Other statuses of 500 and above map to ServerIncorrectResponse.
    /// </summary>
    private static string ResolveSupabaseMessage(SupabaseRpcException ex)
    {
        // Map server error messages first
        var serverMessage = ex.Message?.Trim();
        if (!string.IsNullOrWhiteSpace(serverMessage))
        {
            // "License not found"
            if (serverMessage == "License not found")
            {
                return Messages.LicenseNotFound;
            }
            
            // "License revoked"
            if (serverMessage == "License revoked")
            {
                return Messages.LicenseRevoked(null);
            }

            // "License expired"
            if (serverMessage == "License expired")
            {
                return Messages.LicenseExpired;
            }

            // "License bound to another device"
            if (serverMessage == "License bound to another device")
            {
                return Messages.LicenseDeviceMismatch;
            }
            
            // "Invalid license key format"
            if (serverMessage.Contains("Invalid license key") || serverMessage.Contains("Недействительный ключ"))
            {
                return Messages.SupabaseLicenseBackend.InvalidKey;
            }
            
            // "License already bound to another device"  
            if (serverMessage.Contains("License already bound") || serverMessage.Contains("уже привязан"))
            {
                return Messages.SupabaseLicenseBackend.AlreadyBound;
            }
            
            // "Max activations reached"
            if (serverMessage.Contains("Max activations reached") || serverMessage.Contains("Достигнуто максимальное"))
            {
                return Messages.SupabaseLicenseBackend.MaxActivations;
            }
        }

        // Fallback to status code mapping
        return ex.StatusCode switch
        {
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => Messages.LicenseInvalid,
            HttpStatusCode.BadRequest or HttpStatusCode.Conflict when !string.IsNullOrWhiteSpace(serverMessage) 
                => Messages.LicenseInvalidWithDetails(serverMessage!),
            HttpStatusCode.RequestTimeout => Messages.LicenseRequestTimeout,
            HttpStatusCode.NotFound => Messages.ServerIncorrectResponse,
            HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout
                => Messages.NetworkError,
            _ => (int)ex.StatusCode >= 500 ? Messages.ServerIncorrectResponse 
                : !string.IsNullOrWhiteSpace(serverMessage) ? Messages.LicenseInvalidWithDetails(serverMessage!)
                : Messages.LicenseVerifyError
        };
    }

    /// <summary>
    /// Asks the server which license this device holds, sending no key and tagging the computer
    /// info with action "verify". A found license comes back active and valid, without trial or
    /// price fields.
    /// </summary>
    public async Task<LicenseBackendResult> RecoverByDeviceIdAsync(
        string deviceId,
        LicenseActivationContext context,
        CancellationToken ct = default)
    {
        var payload = new
        {
            p_device_id = deviceId,
            p_app_version = context.AppVersion,
            p_computer_info = BuildComputerInfoPayload(context.MachineInfo, false)
        };

        try
        {
            var response = await _supabase.CallRpcAsync<System.Text.Json.JsonDocument>(
                "recover_license_by_device",
                payload,
                ct).ConfigureAwait(false);

            if (response is not null)
            {
                var root = response.RootElement;
                
                // GetBoolean throws when found is not a boolean; the general catch then reports
                // "Recovery failed".
                if (root.TryGetProperty("found", out var foundProp) && foundProp.GetBoolean())
                {
                    if (!root.TryGetProperty("license", out var licenseProp))
                    {
                        return new LicenseBackendResult
                        {
                            Success = false,
                            Message = "Invalid response format"
                        };
                    }

                    // A missing key becomes an empty string on the license below.
                    var key = licenseProp.TryGetProperty("key", out var keyProp) ? keyProp.GetString() : null;
                    var expiresAt = licenseProp.TryGetProperty("expiresAt", out var expiresProp) && expiresProp.ValueKind != JsonValueKind.Null
                        ? ParseDate(expiresProp.GetString())
                        : null;
                    // Only an absent or null activatedAt falls back to now; present text that
                    // ParseDate cannot read leaves the value null.
                    var activatedAt = licenseProp.TryGetProperty("activatedAt", out var activatedProp) && activatedProp.ValueKind != JsonValueKind.Null
                        ? ParseDate(activatedProp.GetString())
                        : DateTime.UtcNow;
                    // daysLeft may arrive as a number or a numeric string; anything else reads as
                    // null.
                    var daysLeft = licenseProp.TryGetProperty("daysLeft", out var daysProp) 
                        ? ReadOptionalInt(daysProp) 
                        : null;

                    UserInfo? user = null;
                    if (licenseProp.TryGetProperty("user", out var userProp) && userProp.ValueKind == JsonValueKind.Object)
                    {
                        user = new UserInfo
                        {
                            Email = userProp.TryGetProperty("email", out var email) ? email.GetString() : null,
                            Name = userProp.TryGetProperty("name", out var name) ? name.GetString() : null,
                            Company = userProp.TryGetProperty("company", out var company) ? company.GetString() : null
                        };
                    }

                    var license = new License
                    {
                        Key = key ?? string.Empty,
                        DeviceId = deviceId,
                        ActivatedAt = activatedAt,
                        ExpiresAt = expiresAt,
                        DurationDays = daysLeft ?? CalculateRemainingDays(expiresAt) ?? 0,
                        IsActive = true,
                        LastOnlineCheck = DateTime.UtcNow,
                        User = user
                    };

                    return new LicenseBackendResult
                    {
                        Success = true,
                        IsValid = true,
                        License = license,
                        Message = "License recovered successfully"
                    };
                }
                else
                {
                    // License not found or revoked
                    return new LicenseBackendResult
                    {
                        Success = false,
                        Message = root.TryGetProperty("message", out var msgProp) 
                            ? (msgProp.GetString() ?? "No license found") 
                            : "No license found for this device"
                    };
                }
            }

            return new LicenseBackendResult
            {
                Success = false,
                Message = "No response from server"
            };
        }
        catch (SupabaseRpcException ex)
        {
            // RPC errors are mapped the same way as in validation, with a localized message and a
            // failure code.
            return FromSupabaseError(ex);
        }
        catch (Exception ex)
        {
            // Any other exception, including a reply of the wrong shape, becomes a failed result
            // instead of propagating.
            return new LicenseBackendResult
            {
                Success = false,
                Message = $"Recovery failed: {ex.Message}"
            };
        }
    }
}
