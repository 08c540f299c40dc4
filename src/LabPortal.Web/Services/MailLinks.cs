using System;
using Microsoft.AspNetCore.Http;

namespace LabPortal.Web.Services;

/// <summary>
/// Where a mail's button points: the configured PortalUrl first, then the
/// origin remembered from a request. If neither is known, the mail simply
/// carries no Open button.
///
/// Learned is the one remembered origin, static for the process.
///
/// Learn() refuses to downgrade a remote origin to loopback: once a true
/// host is known, no loopback request gets to overwrite it.
/// </summary>
public static class MailLinks
{
    public static string Learned { get; private set; }

    public static void Learn(string scheme, string host, string pathBase)
    {
        if (string.IsNullOrWhiteSpace(host)) return;
        var url = Normalize($"{scheme}://{host}{pathBase}");
        if (url == null) return;
        // A loopback address only replaces Learned when nothing is known yet or Learned is itself
        // loopback. A remote address always replaces it.
        if (Learned is not null && IsLoopback(url) && !IsLoopback(Learned)) return;
        Learned = url;
    }

    /// <summary>Canonical scheme://host[/pathbase]; no scheme assumes http;
    /// only absolute http(s) survives. Also validates a configured PortalUrl.</summary>
    public static string Normalize(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        var u = url.Trim();
        // Without a scheme, a bare "lab:8080" would parse with "lab" as its scheme and be
        // rejected.
        if (!u.Contains("://", StringComparison.Ordinal)) u = "http://" + u;
        return Uri.TryCreate(u, UriKind.Absolute, out var ok) &&
               (ok.Scheme == Uri.UriSchemeHttp || ok.Scheme == Uri.UriSchemeHttps)
            ? ok.GetLeftPart(UriPartial.Path).TrimEnd('/')
            : null;
    }

    /// <summary>
    /// An invalid PortalUrl normalizes to null and falls back to the learned origin.
    /// </summary>
    public static string Base(LabOptions o) => Normalize(o.PortalUrl) ?? Learned;

    public static string Absolute(string baseUrl, string pathOrUrl)
    {
        if (string.IsNullOrWhiteSpace(pathOrUrl)) return null;
        if (Uri.TryCreate(pathOrUrl, UriKind.Absolute, out var abs) &&
            (abs.Scheme == Uri.UriSchemeHttp || abs.Scheme == Uri.UriSchemeHttps))
            return abs.ToString();
        // Relative paths join with exactly one slash. With no base, this is null and the mail gets
        // no button.
        return baseUrl == null ? null : baseUrl + "/" + pathOrUrl.TrimStart('/');
    }

    static bool IsLoopback(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) &&
        (u.IsLoopback || u.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase));
}
