// Stand-in for Microsoft Graph sendMail and its sign-in, written from what the portal's
// GraphEmailSender calls. It does the work of the two calls: client credentials are checked
// (the secret it was started with, or an RS256 client assertion signed by the certificate it was
// given), a random bearer token is issued and kept in memory, and sendMail takes only such a
// token and keeps and prints each message. Settings: ClientId, ClientSecret, Certificate (a
// .cer/.pem path or base64), TenantId (optional; any tenant when blank).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace LabPortal.Stubs;

public sealed record GraphMessage(string Sender, string[] To, string Subject, string ContentType, string Body, bool SaveToSentItems);

public sealed class GraphStandIn
{
    private readonly ConcurrentDictionary<string, DateTimeOffset> _tokens = new();
    public ConcurrentQueue<GraphMessage> Messages { get; } = new();

    public static GraphStandIn Map(WebApplication app)
    {
        var cfg = app.Configuration;
        var standIn = new GraphStandIn();
        var certText = cfg["Certificate"];
        var cert = string.IsNullOrWhiteSpace(certText) ? null
            : File.Exists(certText) ? X509CertificateLoader.LoadCertificateFromFile(certText)
            : X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certText));
        app.MapPost("/{tenant}/oauth2/v2.0/token", (string tenant, HttpRequest req) =>
            standIn.Token(tenant, req, cfg["TenantId"], cfg["ClientId"], cfg["ClientSecret"], cert));
        app.MapPost("/v1.0/users/{sender}/sendMail", (string sender, HttpRequest req) => standIn.SendMail(sender, req));
        app.MapGet("/messages", () => standIn.Messages.ToArray());
        return standIn;
    }

    private async Task<IResult> Token(string tenant, HttpRequest req, string? tenantId, string? clientId, string? secret, X509Certificate2? cert)
    {
        if (!req.HasFormContentType) return Refuse(400, "The request body must be a form.");
        var form = await req.ReadFormAsync();
        if (form["grant_type"] != "client_credentials") return Refuse(400, "Only grant_type client_credentials is served.");
        if (!string.IsNullOrEmpty(tenantId) && tenant != tenantId) return Refuse(400, $"Tenant '{tenant}' not found.");
        if (string.IsNullOrEmpty(clientId) || form["client_id"] != clientId) return Refuse(401, $"Application '{form["client_id"]}' is not known here.");
        if (!form["scope"].ToString().EndsWith("/.default")) return Refuse(400, "The scope must end in /.default.");
        string? assertion = form["client_assertion"], given = form["client_secret"];
        if (!string.IsNullOrEmpty(assertion))
        {
            if (form["client_assertion_type"] != "urn:ietf:params:oauth:client-assertion-type:jwt-bearer") return Refuse(400, "Unknown client_assertion_type.");
            var audience = $"{req.Scheme}://{req.Host}{req.PathBase}{req.Path}";
            if (CheckAssertion(assertion, clientId, audience, cert) is { } why) return Refuse(401, why);
        }
        else if (string.IsNullOrEmpty(given) || string.IsNullOrEmpty(secret) || given != secret)
            return Refuse(401, "Invalid client secret provided.");

        var token = Base64Url(RandomNumberGenerator.GetBytes(32));
        _tokens[token] = DateTimeOffset.UtcNow.AddHours(1);
        return Results.Json(new { token_type = "Bearer", expires_in = 3600, access_token = token });
    }

    /// <summary>Null when the JWT is signed (RS256) by the configured certificate and its claims fit, else why not.</summary>
    private static string? CheckAssertion(string jwt, string clientId, string audience, X509Certificate2? cert)
    {
        if (cert == null) return "No certificate is registered for this application.";
        var parts = jwt.Split('.');
        if (parts.Length != 3) return "The client assertion is not a signed JWT.";
        try
        {
            using var header = JsonDocument.Parse(FromBase64Url(parts[0]));
            using var claims = JsonDocument.Parse(FromBase64Url(parts[1]));
            if (Str(header, "alg") != "RS256") return "The client assertion must be signed with RS256.";
            if (Str(header, "x5t") is { } x5t && x5t != Base64Url(cert.GetCertHash())) return "The client assertion names another certificate (x5t).";
            using var rsa = cert.GetRSAPublicKey();
            if (rsa == null || !rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), FromBase64Url(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return "The client assertion signature does not verify against the registered certificate.";
            if (Str(claims, "aud") != audience) return $"The client assertion audience must be {audience}.";
            if (Str(claims, "iss") != clientId || Str(claims, "sub") != clientId) return "The client assertion iss and sub must be the client id.";
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (!claims.RootElement.TryGetProperty("exp", out var exp) || exp.GetInt64() <= now) return "The client assertion has expired.";
            if (claims.RootElement.TryGetProperty("nbf", out var nbf) && nbf.GetInt64() > now + 300) return "The client assertion is not valid yet.";
            return null;
        }
        catch (Exception e) when (e is JsonException or FormatException or InvalidOperationException)
        {
            return "The client assertion cannot be read.";
        }
    }

    private async Task<IResult> SendMail(string sender, HttpRequest req)
    {
        var auth = req.Headers.Authorization.ToString();
        if (!auth.StartsWith("Bearer ") || !_tokens.TryGetValue(auth[7..], out var until) || until < DateTimeOffset.UtcNow)
            return GraphError(401, "InvalidAuthenticationToken", "Access token is missing, unknown or expired.");
        try
        {
            using var doc = await JsonDocument.ParseAsync(req.Body);
            var m = doc.RootElement.GetProperty("message");
            var body = m.GetProperty("body");
            var to = m.GetProperty("toRecipients").EnumerateArray()
                .Select(r => r.GetProperty("emailAddress").GetProperty("address").GetString() ?? "").ToArray();
            if (to.Length == 0 || to.Any(string.IsNullOrWhiteSpace)) return GraphError(400, "ErrorInvalidRecipients", "At least one recipient is not valid.");
            var mail = new GraphMessage(sender, to, m.GetProperty("subject").GetString() ?? "",
                body.GetProperty("contentType").GetString() ?? "Text", body.GetProperty("content").GetString() ?? "",
                !doc.RootElement.TryGetProperty("saveToSentItems", out var s) || s.GetBoolean());
            // The message is only queued for the tests and printed. Nothing is delivered, unlike
            // Graph sendMail, which sends the mail and, when saveToSentItems is true, keeps a copy
            // in Sent Items.
            Messages.Enqueue(mail);
            Console.WriteLine($"sendMail as {sender} to {string.Join(", ", to)}: {mail.Subject}\n{mail.Body}");
            return Results.StatusCode(202);
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return GraphError(400, "ErrorInvalidRequest", "The message cannot be read: " + e.Message);
        }
    }

    /// <summary>
    /// Every sign-in refusal carries error invalid_client here, even for a wrong grant type or
    /// scope. OAuth 2.0 token endpoints report those with their own codes, such as
    /// unsupported_grant_type and invalid_scope.
    /// </summary>
    private static IResult Refuse(int status, string description)
        => Results.Json(new { error = "invalid_client", error_description = description }, statusCode: status);

    private static IResult GraphError(int status, string code, string message)
        => Results.Json(new { error = new { code, message } }, statusCode: status);

    private static string? Str(JsonDocument doc, string name)
        => doc.RootElement.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] FromBase64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
