using System.Security.Cryptography.X509Certificates;

namespace LabPortal.Web.Services;

/// <summary>The client certificate Microsoft Graph signs in with, looked up by thumbprint in the certificate store.</summary>
public static class GraphCertificates
{
    public sealed record CertStatus(bool Ok, string Text, DateTime? NotAfterUtc);

    /// <summary>The thumbprint as typed (spaces, colons, a pasted hidden mark), reduced to upper-case hex digits.</summary>
    public static string CleanThumbprint(string? thumbprint)
        => new string((thumbprint ?? "").Where(Uri.IsHexDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>The certificate with this thumbprint and a private key, from the user's then the machine's personal store.</summary>
    public static X509Certificate2? Find(string? thumbprint)
    {
        var clean = CleanThumbprint(thumbprint);
        if (clean.Length == 0) return null;
        foreach (var location in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
        {
            try
            {
                using var store = new X509Store(StoreName.My, location);
                store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                var found = store.Certificates.Find(X509FindType.FindByThumbprint, clean, validOnly: false);
                var cert = found.FirstOrDefault(c => c.HasPrivateKey) ?? found.FirstOrDefault();
                if (cert != null) return cert;
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                // The store does not exist here (or may not be opened); try the next one.
            }
        }
        return null;
    }

    public static CertStatus Describe(string? thumbprint)
    {
        var clean = CleanThumbprint(thumbprint);
        if (clean.Length == 0) return new CertStatus(false, "no certificate thumbprint set", null);
        using var cert = Find(clean);
        if (cert == null) return new CertStatus(false, $"certificate {clean} not found in the certificate store", null);
        var notAfter = cert.NotAfter.ToUniversalTime();
        if (!cert.HasPrivateKey) return new CertStatus(false, $"certificate {cert.Subject} has no private key", null);
        if (notAfter < DateTime.UtcNow) return new CertStatus(false, $"certificate {cert.Subject} expired on {notAfter:yyyy-MM-dd}", notAfter);
        return new CertStatus(true, $"{cert.Subject}, valid until {notAfter:yyyy-MM-dd}", notAfter);
    }
}
