/*
 * Sends Supabase remote-procedure calls over HTTPS and turns the JSON replies into typed results.
 * It is a single shared instance, built lazily. The constructor reads the environment and checks
 * each base URL against an allowed-host list. A direct endpoint is added only when both a URL and
 * a key are set. CallRpcAsync tries the direct endpoint first, then the gateway, and sends each
 * request through a certificate callback that checks the host, the chain and the pinned
 * fingerprints. Replies are read leniently, so a JSON array can stand in for a single object, and
 * every log line is masked before it is written.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using pridevio.Helpers;

namespace pridevio.Services;

public sealed class SupabaseService
{
    /// <summary>
    /// Lazy runs the private constructor once, even when threads race. If the constructor throws,
    /// for example on a host that is not allowed, Lazy caches that exception and every later read
    /// of Instance throws it again.
    /// </summary>
    private static readonly Lazy<SupabaseService> _instance = new(() => new SupabaseService());
    /// <summary>
    /// Web defaults use camelCase property names and case-insensitive matching, for request bodies,
    /// results and error bodies alike.
    /// </summary>
    private readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);
    private readonly IReadOnlyList<string> _allowedHosts;
    private readonly HashSet<string> _pinnedFingerprints;
    private readonly HttpClient _http;

    private readonly string _gatewayRpcBase;
    /// <summary>
    /// Both stay null unless SUPABASE_URL and SUPABASE_ANON_KEY are both set, and
    /// EnumerateEndpoints and BuildRequest rely on that.
    /// </summary>
    private readonly string? _directRpcBase;
    private readonly string? _anonKey;

    public static SupabaseService Instance => _instance.Value;

    private SupabaseService()
    {
        // Runs before any environment variable below is read.
        EnvLoader.EnsureSupabaseEnvironment();

        // These must be loaded before EnsureHostAllowed and before the first request, because both
        // that method and ValidateCertificate read them.
        _allowedHosts = SupabaseSecurity.LoadAllowedHosts();
        _pinnedFingerprints = SupabaseSecurity.LoadPinnedFingerprints();

        var handler = new HttpClientHandler
        {
            CheckCertificateRevocationList = true,
        };

        // Every connection this client opens goes through ValidateCertificate, in addition to the
        // revocation-list check set above.
        handler.ServerCertificateCustomValidationCallback = ValidateCertificate;

        _http = new HttpClient(handler);

        // Строим базу шлюза и, при наличии доступа, Docker-направление (прямой PostgREST)
        _gatewayRpcBase = BuildGatewayBase(Environment.GetEnvironmentVariable("SUPABASE_GATEWAY_URL"));
        // An empty or missing SUPABASE_GATEWAY_URL still yields a base, the built-in default. A
        // non-HTTPS or unlisted host fails construction here.
        EnsureHostAllowed(_gatewayRpcBase);

        var directUrl = Environment.GetEnvironmentVariable("SUPABASE_URL");
        var directAnonKey = Environment.GetEnvironmentVariable("SUPABASE_ANON_KEY");

        // Прямое направление объявляем только при ПОЛНОЙ конфигурации (и URL, и ключ).
        // Ключ требуется для Docker-направления (apikey/Authorization на 127.0.0.1:54321);
        // без ключа оно отвечало бы 401 и каждый вызов падал по пути фолбэка — поэтому
        // по-прежнему честно ждём шлюз (#520).
        if (!string.IsNullOrWhiteSpace(directUrl) && !string.IsNullOrWhiteSpace(directAnonKey))
        {
            var directBase = BuildDirectBase(directUrl!);
            EnsureHostAllowed(directBase);
            _directRpcBase = directBase;
            _anonKey = directAnonKey;
        }
    }

    /// <summary>
    /// Goes through the endpoints in order. A success returns at once. Only on the direct endpoint
    /// does an error that ShouldRetry accepts move on to the gateway. Any other error on the direct
    /// endpoint, such as 400 or 401, and any error on the gateway goes straight to the caller. An
    /// empty body returns default(T).
    /// </summary>
    public async Task<T?> CallRpcAsync<T>(string functionName, object payload, CancellationToken ct = default)
    {
        SupabaseRpcException? lastRpcError = null;
        HttpRequestException? lastHttpError = null;

        foreach (var endpoint in EnumerateEndpoints(functionName))
        {
            try
            {
                using var request = BuildRequest(endpoint, payload);

                // Логирование RPC запроса
                LogToFile($"[REQUEST] {functionName}");

                // ConfigureAwait(false): классы лицензии (LicenseManager/LicenseGateway)
                // ждут результат через Task.Result без контекста UI (блокирующие пути).
                // Захват UI-контекста здесь с последующим блокирующим ожиданием вызывает
                // дедлок: continuation пытается вернуться в UI, который уже ждёт .Result
                // (диагностика «Рекомендовать лицензию»/#520: onlineValidateCoreAsync
                // никогда не заканчивал await SendAsync здесь).
                using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    // The body is read even on failure, because the error message, code, details
                    // and hint come from it.
                    var errorPayload = response.Content is null
                        ? string.Empty
                        : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    LogToFile($"[ERROR RESPONSE] {functionName} ({(int)response.StatusCode})");

                    var parsedError = ParseError(errorPayload);
                    // For example, a 404 whose body has no message becomes "Supabase RPC 'f'
                    // returned 404 Not Found.".
                    var message = string.IsNullOrWhiteSpace(parsedError?.Message)
                        ? $"Supabase RPC '{functionName}' returned {(int)response.StatusCode} {response.ReasonPhrase}."
                        : parsedError!.Message;

                    throw new SupabaseRpcException(functionName, response.StatusCode, message, parsedError?.Code, parsedError?.Details, parsedError?.Hint);
                }

                // A chunked reply has a null ContentLength, so it moves on and is read rather than
                // being treated as empty.
                if (response.Content is null || response.Content.Headers.ContentLength == 0)
                {
                    LogToFile($"[EMPTY RESPONSE] {functionName}");
                    return default;
                }

                var responsePayload = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(responsePayload))
                {
                    LogToFile($"[NULL RESPONSE] {functionName}");
                    return default;
                }

                LogToFile($"[RESPONSE] {functionName} (length={responsePayload.Length})");
                return DeserializePayload<T>(responsePayload);
            }
            catch (HttpRequestException httpEx) when (endpoint.RequiresAuth && ShouldRetry(httpEx.StatusCode))
            {
                LogToFile($"[HTTP ERROR - RETRY] {functionName}: {httpEx.Message}");
                lastHttpError = httpEx;
            }
            catch (SupabaseRpcException rpcEx) when (endpoint.RequiresAuth && ShouldRetry(rpcEx.StatusCode))
            {
                LogToFile($"[RPC ERROR - RETRY] {functionName}: {rpcEx.Message}");
                lastRpcError = rpcEx;
            }
        }

        if (lastRpcError is not null)
            throw lastRpcError;
        if (lastHttpError is not null)
            throw lastHttpError;

        return default;
    }

    private HttpRequestMessage BuildRequest(RpcEndpoint endpoint, object payload)
    {
        // The payload is serialized with the same camelCase options used for replies.
        var request = new HttpRequestMessage(HttpMethod.Post, endpoint.Url)
        {
            Content = JsonContent.Create(payload, options: _json)
        };
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        // Only the direct endpoint gets the key, as both the apikey header and a Bearer token.
        // Gateway requests carry no key.
        if (endpoint.RequiresAuth && _anonKey is not null)
        {
            request.Headers.TryAddWithoutValidation("apikey", _anonKey);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _anonKey);
        }

        return request;
    }

    /// <summary>
    /// Lazy iterator: the direct endpoint comes first when it is configured, and the gateway always
    /// comes last, so a call makes at most two attempts.
    /// </summary>
    private IEnumerable<RpcEndpoint> EnumerateEndpoints(string functionName)
    {
        if (_directRpcBase is not null)
        {
            yield return new RpcEndpoint(_directRpcBase + "/" + functionName, RequiresAuth: true);
        }

        yield return new RpcEndpoint(_gatewayRpcBase + "/" + functionName, RequiresAuth: false);
    }

    private readonly record struct RpcEndpoint(string Url, bool RequiresAuth);

    /// <summary>
    /// Accepts either an object or an array for T. If T is a single object type and the reply is
    /// "[{...}]", the first read fails, the catch reads a List&lt;T&gt; and returns its first
    /// element. "[]" gives default. Text that is not JSON also gives default instead of throwing.
    /// </summary>
    private T? DeserializePayload<T>(string json)
    {
        try
        {
            var value = JsonSerializer.Deserialize<T>(json, _json);
            if (value is null && LooksLikeArray(json))
            {
                var list = JsonSerializer.Deserialize<List<T>>(json, _json);
                return list is { Count: > 0 } ? list[0] : default;
            }

            return value;
        }
        catch
        {
            if (LooksLikeArray(json))
            {
                try
                {
                    var list = JsonSerializer.Deserialize<List<T>>(json, _json);
                    return list is { Count: > 0 } ? list[0] : default;
                }
                catch
                {
                    // ignored — безопасный фоллбэк по возвращаемому типу
                }
            }

            return default;
        }
    }

    /// <summary>
    /// Holds the message, code, details and hint fields of an error body. Message defaults to
    /// empty, so CallRpcAsync falls back to its own status text.
    /// </summary>
    private sealed class SupabaseError
    {
        [JsonPropertyName("message")]
        public string Message { get; set; } = string.Empty;

        [JsonPropertyName("code")]
        public string? Code { get; set; }

        [JsonPropertyName("details")]
        public string? Details { get; set; }

        [JsonPropertyName("hint")]
        public string? Hint { get; set; }
    }

    /// <summary>
    /// Mirrors DeserializePayload. An error body that is an object, or an array whose first item is
    /// used, becomes a SupabaseError. An empty or unreadable body gives null.
    /// </summary>
    private SupabaseError? ParseError(string payload)
    {
        if (string.IsNullOrWhiteSpace(payload))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<SupabaseError>(payload, _json);
        }
        catch
        {
            if (LooksLikeArray(payload))
            {
                try
                {
                    var list = JsonSerializer.Deserialize<List<SupabaseError>>(payload, _json);
                    return list is { Count: > 0 } ? list[0] : null;
                }
                catch
                {
                    // ignored — неизвестный формат ошибки, вернём null
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Retryable means no status, 404 (for example, a function missing on the direct endpoint), or
    /// any status of 500 or above. 401 and other 4xx codes are not retried.
    /// </summary>
    private static bool ShouldRetry(HttpStatusCode? statusCode)
    {
        if (statusCode is null)
        {
            return true;
        }

        return statusCode is HttpStatusCode.NotFound
            or HttpStatusCode.BadGateway
            or HttpStatusCode.ServiceUnavailable
            or HttpStatusCode.GatewayTimeout
            || (int)statusCode >= 500;
    }

    /// <summary>
    /// Checks run in order, and each one can reject on its own. The host must be on the allowed
    /// list, this time for every request and not just at startup. Name-mismatch or
    /// missing-certificate errors reject. Otherwise the chain decides, and the certificate must
    /// match a pinned fingerprint.
    /// </summary>
    private bool ValidateCertificate(
        HttpRequestMessage request,
        X509Certificate2? certificate,
        X509Chain? chain,
        SslPolicyErrors sslErrors)
    {
        if (request.RequestUri is null || certificate is null)
        {
            return false;
        }

        if (!SupabaseSecurity.IsHostAllowed(request.RequestUri.Host, _allowedHosts))
        {
            return false;
        }

        if ((sslErrors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0
            || (sslErrors & SslPolicyErrors.RemoteCertificateNotAvailable) != 0)
        {
            return false;
        }

        // When a chain is given, rebuilding it replaces the platform's chain-error flag. Online
        // revocation is checked for every certificate except the root, and NoFlag allows no
        // tolerated errors.
        if (chain is not null)
        {
            chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
            chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;

            if (!chain.Build(certificate))
            {
                return false;
            }
        }
        else if (sslErrors != SslPolicyErrors.None)
        {
            return false;
        }

        return SupabaseSecurity.IsCertificateAllowed(certificate, _pinnedFingerprints);
    }

    private void EnsureHostAllowed(string baseUrl)
    {
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri))
        {
            throw new InvalidOperationException($"Supabase base URL '{baseUrl}' is invalid.");
        }

        if (uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException($"Supabase URL must use HTTPS. Got: '{uri.Scheme}'.");
        }

        if (!SupabaseSecurity.IsHostAllowed(uri.Host, _allowedHosts))
        {
            throw new InvalidOperationException($"Supabase host '{uri.Host}' is not permitted by configuration.");
        }
    }

    /// <summary>
    /// Leading whitespace is skipped, so "  [1]" counts as an array.
    /// </summary>
    private static bool LooksLikeArray(string payload)
    {
        return payload.TrimStart().StartsWith("[", StringComparison.Ordinal);
    }

    private static string BuildGatewayBase(string? value)
    {
        var baseValue = string.IsNullOrWhiteSpace(value)
            ? "https://api.site.example"
            : value;

        baseValue = baseValue.TrimEnd('/');
        if (!baseValue.EndsWith("/rpc", StringComparison.OrdinalIgnoreCase))
        {
            baseValue += "/rpc";
        }

        return baseValue;
    }

    private static string BuildDirectBase(string value)
    {
        var baseValue = value.TrimEnd('/');
        if (baseValue.EndsWith("/rpc", StringComparison.OrdinalIgnoreCase))
        {
            return baseValue;
        }

        if (baseValue.EndsWith("/rest/v1", StringComparison.OrdinalIgnoreCase))
        {
            return baseValue + "/rpc";
        }

        if (baseValue.IndexOf("/rest/v1/", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return baseValue;
        }

        return baseValue + "/rest/v1/rpc";
    }

    private static void LogToFile(string message)
    {
        try
        {
            // Маскируем чувствительные данные в логах
            message = MaskSensitiveData(message);

            var filePath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PRIDEVIO", "Logs", "supabase_rpc.log");
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(filePath)!);

            // Each call asks AsyncFileLogger.ForFile for the logger of this path, passing 5 * 1024
            // * 1024 and 3 every time.
            var logger = AsyncFileLogger.ForFile(filePath, 5 * 1024 * 1024, 3);
            logger.Log(message);
        }
        catch
        {
            // Логирование не должно ломать RPC операции
        }
    }

    /// <summary>
    /// Маскирует чувствительные данные (лицензионный ключ, Device ID) в логах
    /// </summary>
    private static string MaskSensitiveData(string message)
    {
        try
        {
            // Маскируем лицензионный ключ -> XXXX-****-****-****
            message = System.Text.RegularExpressions.Regex.Replace(
                message,
                @"""licensekey"":\s*""([A-Z0-9]{4})[A-Z0-9-]+""",
                @"""licensekey"":""$1-****-****-****""",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // Маскируем Device ID -> ABCDEF-****
            message = System.Text.RegularExpressions.Regex.Replace(
                message,
                @"""deviceid"":\s*""([A-Za-z0-9]{6})[A-Za-z0-9-]+""",
                @"""deviceid"":""$1-****""",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            return message;
        }
        catch
        {
            return message; // Если ошибка regex - вернём исходный
        }
    }
}
