/*
 * Decides which backend hosts and TLS certificates are accepted. The host list is fixed in code,
 * while pinned SHA-256 fingerprints come from the SUPABASE_CERT_FINGERPRINTS environment variable.
 * Callers load both and pass them to IsHostAllowed and IsCertificateAllowed.
 */
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace pridevio.Helpers;

internal static class SupabaseSecurity
{
    private static readonly string[] DefaultAllowedHosts =
    {
        "api.site.example",
        "v1.site.example",
        "YOUR_PROJECT_REF.supabase.co",
    };

    public static IReadOnlyList<string> LoadAllowedHosts() => DefaultAllowedHosts;

    public static HashSet<string> LoadPinnedFingerprints()
    {
        var fingerprints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var raw = Environment.GetEnvironmentVariable("SUPABASE_CERT_FINGERPRINTS");
        if (string.IsNullOrWhiteSpace(raw)) return fingerprints;

        // Entries may be separated by semicolons, commas or spaces; colons and dashes are dropped
        // and letters upper-cased, so "ab:cd" and "AB-CD" both store ABCD.
        foreach (var value in raw.Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var fingerprint = NormalizeFingerprint(value);
            if (fingerprint.Length > 0) fingerprints.Add(fingerprint);
        }

        return fingerprints;
    }

    public static bool IsHostAllowed(string host, IReadOnlyCollection<string> allowedHosts)
    {
        if (string.IsNullOrWhiteSpace(host) || allowedHosts.Count == 0) return false;

        foreach (var allowed in allowedHosts)
        {
            if (string.Equals(allowed, host, StringComparison.OrdinalIgnoreCase))
                return true;

            // A "*.x.com" entry matches any host ending in ".x.com", such as a.b.x.com, but not
            // x.com itself unless that is listed separately.
            if (allowed.StartsWith("*.", StringComparison.Ordinal) &&
                host.EndsWith(allowed[1..], StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    public static bool IsCertificateAllowed(X509Certificate2? certificate, HashSet<string> pinnedFingerprints)
    {
        if (certificate is null) return false;
        // With no pins configured, any non-null certificate passes; otherwise its SHA-256 hash, as
        // normalized hex, must be in the set.
        if (pinnedFingerprints.Count == 0) return true;

        var fingerprint = NormalizeFingerprint(Convert.ToHexString(certificate.GetCertHash(System.Security.Cryptography.HashAlgorithmName.SHA256)));
        return fingerprint.Length > 0 && pinnedFingerprints.Contains(fingerprint);
    }

    private static string NormalizeHost(string host) => host.Trim().ToLowerInvariant();

    private static string NormalizeFingerprint(string fingerprint)
        => new string(fingerprint.Where(ch => !char.IsWhiteSpace(ch) && ch != ':' && ch != '-').ToArray()).ToUpperInvariant();
}
