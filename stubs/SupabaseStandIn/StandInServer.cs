/*
 * STAND-IN, not the real backend: a small HTTPS server on the loopback interface that answers the
 * program's Supabase calls (PostgREST RPC, POST {base}/rpc/{function} or {base}/rest/v1/rpc/{function},
 * JSON bodies) so the program can run and be tested without the real service. It is a licence
 * server stand-in and so refuses every licence request (StandInServer.Licence.cs).
 *
 * How to add an endpoint: create another file in this folder with
 *     public static partial class StandInServer
 *     {
 *         static partial void AddEndpoints(WebApplication app, IDictionary<string, RpcHandler> rpc)
 *         {
 *             rpc["my_function"] = body => Results.Json(new { success = true });   // an RPC
 *             app.MapPost("/storage/v1/object/{**path}", (HttpRequest request) => ...);  // any other route
 *         }
 *     }
 * (the partial method can be implemented once; put all further endpoints into that one method).
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace SupabaseStandIn;

/// <summary>One RPC: the request body (null when empty) in, the HTTP answer out.</summary>
public delegate IResult RpcHandler(JsonElement? body);

public static partial class StandInServer
{
    /// <summary>The host name the program accepts for its backend (its own allow-list); mapped to 127.0.0.1.</summary>
    public const string HostName = "api.site.example";

    /// <summary>Where the setup script puts the self-made certificate and its key (PEM).</summary>
    public static string DefaultCertDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".pridevio-standin");

    /// <summary>
    /// Starts the server on 127.0.0.1 at <paramref name="port"/> (0 picks a free one) with the
    /// certificate for <see cref="HostName"/>; returns the running app and its base address.
    /// </summary>
    public static async Task<(WebApplication App, string BaseUrl)> StartAsync(int port, string? certDirectory = null)
    {
        certDirectory ??= DefaultCertDirectory;
        using var pem = X509Certificate2.CreateFromPemFile(Path.Combine(certDirectory, "standin.crt"), Path.Combine(certDirectory, "standin.key"));
        // Re-imported through PKCS#12 so the private key is usable by the TLS stack on every platform.
        var certificate = X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pkcs12), null);

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel =>
            kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
        var app = builder.Build();

        var rpc = new Dictionary<string, RpcHandler>(StringComparer.Ordinal);
        AddLicenceRpcs(rpc);
        AddEndpoints(app, rpc);

        app.MapPost("/rpc/{function}", (string function, HttpRequest request) => CallAsync(rpc, function, request));
        app.MapPost("/rest/v1/rpc/{function}", (string function, HttpRequest request) => CallAsync(rpc, function, request));

        await app.StartAsync();
        var address = app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
            .Features.Get<IServerAddressesFeature>()!.Addresses.First();
        var actualPort = new Uri(address).Port;
        return (app, $"https://{HostName}:{actualPort}");
    }

    /// <summary>Hook for the endpoints of other areas (see the comment at the top of this file).</summary>
    static partial void AddEndpoints(WebApplication app, IDictionary<string, RpcHandler> rpc);

    private static async Task<IResult> CallAsync(Dictionary<string, RpcHandler> rpc, string function, HttpRequest request)
    {
        JsonElement? body = null;
        using (var reader = new StreamReader(request.Body))
        {
            var text = await reader.ReadToEndAsync();
            if (!string.IsNullOrWhiteSpace(text))
            {
                try
                {
                    body = JsonDocument.Parse(text).RootElement.Clone();
                }
                catch (JsonException)
                {
                    return Error(400, "PGRST102", "Invalid JSON body");
                }
            }
        }

        return rpc.TryGetValue(function, out var handler)
            ? handler(body)
            : Error(404, "PGRST202", $"Could not find the function public.{function}");
    }

    /// <summary>A PostgREST-shaped error answer: {"code","message","details","hint"}.</summary>
    public static IResult Error(int status, string code, string message)
        => Results.Json(new { code, message, details = (string?)null, hint = (string?)null }, statusCode: status);
}
