/*
 * Turns website URLs into browser links tagged as app traffic. ForBrowser reads the optional
 * prefill provider and passes everything to Build. Build only rewrites https links on
 * site.example: it strips existing utm_ parameters, adds the marker and, on the billing page, the
 * prefill parameter. PaymentUrl and HomeUri are fixed entry points that go through the same path.
 */
namespace pridevio.Helpers;

/// <summary>
/// Business deep links onto the website: opened in the system browser,
/// flagged as coming from the app (non-identifying UTM markers), with an
/// optional signed-in account prefill.
/// </summary>
public static class SiteLinks
{
    /// <summary>
    /// Invoked right before building a billing URL: returns the prefill value
    /// (e.g. the signed-in e-mail). Null/empty disables the prefill.
    /// </summary>
    public static Func<string?>? PaymentPrefillValue { get; set; }

    /// <summary>The website payment page for the current (optional) account prefill.</summary>
    public static string PaymentUrl() => ForBrowser("https://site.example/dashboard/billing");

    /// <summary>The website homepage, flagged and marked as app traffic.</summary>
    public static Uri HomeUri() => new(ForBrowser("https://site.example"));

    /// <summary>
    /// Make a website URL safe to hand to a browser: agreed non-personal
    /// UTM markers identify app traffic on the website analytics; optionally
    /// prefills the billing page with the signed-in e-mail. Foreign URLs are
    /// returned untouched. Errors from the prefill provider are ignored.
    /// </summary>
    public static string ForBrowser(string url)
    {
        string? prefillValue = null;
        // The provider is never called unless a prefill parameter name is configured; any
        // exception it throws leaves the value null, so the link is built without a prefill.
        if (Constants.Site.PaymentPrefillParam is not null)
        {
            try { prefillValue = PaymentPrefillValue?.Invoke(); } catch { /* never fatal */ }
        }
        return Build(url, Constants.Site.MarkerName, "app",
            Constants.Site.PaymentPrefillParam, prefillValue);
    }

    internal static string Build(string url, string markerName, string markerValue,
        string? prefillParam, string? prefillValue)
    {
        // Anything that is not an absolute https URL on exactly site.example, with the default
        // port and no user info, comes back unchanged; that includes subdomains.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps ||
            !string.Equals(u.Host, "site.example", StringComparison.OrdinalIgnoreCase) ||
            !u.IsDefaultPort || u.UserInfo.Length > 0)
            return url;

        var pairs = new List<string>();
        // Names are compared after unescaping, so a percent-encoded name already in the query
        // still blocks a duplicate.
        bool Has(string name) => pairs.Any(p =>
            string.Equals(Uri.UnescapeDataString(p.Split('=', 2)[0]), name, StringComparison.Ordinal));

        // Analytics attribution belongs to the link that opened the browser.
        foreach (var pair in u.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var name = Uri.UnescapeDataString(pair.Split('=', 2)[0]);
            if (!name.StartsWith("utm_", StringComparison.OrdinalIgnoreCase))
                pairs.Add(pair);
        }
        if (!string.IsNullOrEmpty(markerName) && !Has(markerName))
            pairs.Add(Uri.EscapeDataString(markerName) + "=" + Uri.EscapeDataString(markerValue));
        if (!string.IsNullOrEmpty(prefillParam) && !string.IsNullOrEmpty(prefillValue) &&
            string.Equals(u.AbsolutePath, "/dashboard/billing", StringComparison.OrdinalIgnoreCase) &&
            !Has(prefillParam))
            pairs.Add(Uri.EscapeDataString(prefillParam) + "=" + Uri.EscapeDataString(prefillValue));

        var builder = new UriBuilder(u) { Query = string.Join("&", pairs) };
        return builder.Uri.AbsoluteUri;
    }
}
