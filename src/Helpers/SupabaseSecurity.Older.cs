/*
 * Decides which hosts and server certificates a client accepts. Hosts are checked against a fixed
 * list. Certificates are checked against SHA-256 fingerprints pinned through an environment
 * variable, or by a plain chain build when none are pinned. Pinned values and certificate hashes
 * pass through the same normalization so that they compare equal.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace pridevio.Helpers;

internal static class SupabaseSecurity
{
    private static readonly string[] DefaultAllowedHosts =
    {
        "api.welnozo.ru",
        "v1.welnozo.ru",
        "your-project-id.supabase.co"
    };

    public static IReadOnlyList<string> LoadAllowedHosts()
    {
        return DefaultAllowedHosts;
    }

    /// <summary>
    /// Values may be split by semicolons, commas or spaces, so "ab:cd, EF-01" yields ABCD and EF01.
    /// An unset or blank variable gives an empty set, which makes IsCertificateAllowed fall back to
    /// chain building.
    /// </summary>
    public static HashSet<string> LoadPinnedFingerprints()
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var raw = Environment.GetEnvironmentVariable("SUPABASE_CERT_FINGERPRINTS");
        if (string.IsNullOrWhiteSpace(raw))
        {
            return result;
        }

        var separators = new[] { ';', ',', ' ' };
        var parts = raw.Split(separators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var part in parts)
        {
            var normalized = NormalizeFingerprint(part);
            if (normalized.Length > 0)
            {
                result.Add(normalized);
            }
        }

        return result;
    }

    /// <summary>
    /// Matching ignores case. A "*.a.b" entry keeps its leading dot as the suffix, so it accepts
    /// x.a.b and y.x.a.b but not a.b. An empty list rejects every host.
    /// </summary>
    public static bool IsHostAllowed(string host, IReadOnlyCollection<string> allowedHosts)
    {
        if (string.IsNullOrWhiteSpace(host) || allowedHosts.Count == 0)
        {
            return false;
        }

        foreach (var raw in allowedHosts)
        {
            if (string.Equals(raw, host, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (!raw.StartsWith("*.", StringComparison.Ordinal))
            {
                continue;
            }

            var suffix = raw[1..];
            if (host.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A null certificate is rejected. With pins, the certificate's uppercase hex SHA-256 hash must
    /// be in the set. Without pins, the result is whether X509Chain can build a chain, with
    /// revocation not checked.
    /// </summary>
    public static bool IsCertificateAllowed(X509Certificate2? certificate, HashSet<string> pinnedFingerprints)
    {
        if (certificate is null)
        {
            return false;
        }

        if (pinnedFingerprints.Count == 0)
        {
            using var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            return chain.Build(certificate);
        }

        var fingerPrint = NormalizeFingerprint(Convert.ToHexString(certificate.GetCertHash(HashAlgorithmName.SHA256)));
        return fingerPrint.Length > 0 && pinnedFingerprints.Contains(fingerPrint);
    }

    private static string NormalizeHost(string host)
    {
        return host.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Removes whitespace, colons and hyphens and uppercases the rest, so "ab:cd" and "AB CD" both
    /// become ABCD, matching the uppercase output of Convert.ToHexString.
    /// </summary>
    private static string NormalizeFingerprint(string fingerprint)
    {
        return new string(fingerprint.Where(ch => !char.IsWhiteSpace(ch) && ch != ':' && ch != '-').ToArray()).ToUpperInvariant();
    }
}
