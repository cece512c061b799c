using System.Runtime.CompilerServices;
using SupabaseStandIn;

namespace pridevio.Tests.Licence;

/// <summary>
/// Starts the Supabase stand-in (stubs/SupabaseStandIn) once per test run, in-process on a free
/// loopback port, and points the program at it through SUPABASE_GATEWAY_URL before SupabaseService
/// (a process-wide singleton) is first used. Needs the setup of .ci/run (certificate, hosts entry).
/// </summary>
internal static class SupabaseStandInHost
{
    private static readonly Lazy<string> s_baseUrl = new(() =>
    {
        var (_, baseUrl) = StandInServer.StartAsync(0).GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("SUPABASE_GATEWAY_URL", baseUrl);
        Environment.SetEnvironmentVariable("SUPABASE_URL", null);
        Environment.SetEnvironmentVariable("SUPABASE_ANON_KEY", null);
        return baseUrl;
    });

    public static string EnsureStarted() => s_baseUrl.Value;

    /// <summary>The licence clock check asks NTP; in tests it asks this machine only.</summary>
    [ModuleInitializer]
    internal static void KeepNtpOnLoopback()
        => Environment.SetEnvironmentVariable("PRIDEVIO_NTP_SERVERS", "127.0.0.1");
}
