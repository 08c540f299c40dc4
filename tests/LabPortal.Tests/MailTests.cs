/*
 * Sends one mail through each transport the app can use, all through the app's own IEmailSender or
 * GraphEmailSender. SMTP goes to a real aiosmtpd child process, whose printed output is searched
 * for headers. Graph goes to the GraphStandIn, which is hosted in this process on a loopback port.
 * Each portal is pointed at it by GraphPortal, and its received messages are then checked. The
 * tests also cover the certificate sign-in, a refused secret, mail switched off and an empty
 * recipient list.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using LabPortal.Stubs;
using LabPortal.Web.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace LabPortal.Tests;

/// <summary>
/// One mail through each transport as the app joins them: SMTP to a real aiosmtpd (Debian's
/// python3-aiosmtpd), Microsoft Graph to the stand-in in stubs/GraphStandIn.
/// </summary>
public class MailTests
{
    private const string Tenant = "lab-tenant", Client = "portal-app", Secret = "s3cret~value", From = "lab-portal@lab.example";

    [Fact]
    public async Task SmtpMailReachesARealServerWithTextAndHtml()
    {
        // Binding port 0 lets the OS pick a free loopback port. The listener is stopped right away
        // so aiosmtpd can listen on that port.
        var port = FreePort();
        var output = new StringBuilder();
        // -u keeps Python's output unbuffered so each message line reaches the handler as it is
        // printed. -n skips the setuid step, and -l sets the listen address.
        using var server = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-u -m aiosmtpd -n -l 127.0.0.1:{port}")
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Output lines arrive on another thread, so appends and the reads in Text() take the same
        // lock.
        server.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        server.BeginOutputReadLine();
        // stderr is redirected, so it is read as well to keep its pipe drained, though its lines
        // are not kept.
        server.BeginErrorReadLine();
        try
        {
            // The test polls until a TCP connect succeeds, so the portal does not send before
            // aiosmtpd is listening.
            await WaitAsync(() => { using var c = new TcpClient(); try { c.Connect(IPAddress.Loopback, port); return true; } catch (SocketException) { return false; } });
            using var app = new PortalFactory().With("Lab:Smtp:Enabled", "true").With("Lab:Smtp:Host", "127.0.0.1")
                .With("Lab:Smtp:Port", port.ToString()).With("Lab:Smtp:From", From).With("Lab:Smtp:UseSsl", "false");

            Assert.True(await Mailer(app).SendAsync(["ann@lab.example"], Mail("Disk check"), default, required: true));

            string Text() { lock (output) return output.ToString(); }
            // aiosmtpd prints a message only after receiving it, and "END MESSAGE" closes it, so
            // waiting for that line ensures the whole message is in the output.
            await WaitAsync(() => Text().Contains("END MESSAGE"));
            var text = Text();
            Assert.Contains("From: \"LAB Portal\" <lab-portal@lab.example>", text);
            Assert.Contains("To: ann@lab.example", text);
            // Both content types must appear, so the mail is expected to carry a plain text part
            // and an HTML part.
            Assert.Contains("Content-Type: text/plain", text);
            Assert.Contains("Content-Type: text/html", text);
        }
        finally
        {
            // Kill(true) ends the whole process tree, and being in finally it also runs when an
            // assertion fails.
            server.Kill(true);
        }
    }

    [Fact]
    public async Task GraphMailWithClientSecret()
    {
        var (graphApp, graph) = await StartGraphAsync();
        await using var _ = graphApp;
        using var app = GraphPortal(graphApp);

        Assert.True(await Mailer(app).SendAsync(["ann@lab.example", "Ann@lab.example ", "bob@lab.example"], Mail("Graph secret"), default));

        var m = Assert.Single(graph.Messages, x => x.Subject == "Graph secret");
        Assert.Equal((From, "HTML"), (m.Sender, m.ContentType));
        Assert.Equal(["ann@lab.example", "bob@lab.example"], m.To);
        Assert.Contains("All hosts have room.", m.Body);
    }

    [Fact]
    public async Task GraphMailWithCertificateFromTheUserStore()
    {
        using var rsa = RSA.Create(2048);
        // The certificate is valid from five minutes ago, which allows for a small clock
        // difference, and lasts one day.
        using var made = new CertificateRequest("CN=LabPortal Graph test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(1));
        // Going through a PFX export with Exportable gives a certificate whose private key goes
        // into the store with it, so the portal can sign with it once it finds the certificate by
        // thumbprint.
        using var cert = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable);
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        // The certificate is put in the current user's personal store, where the portal looks it
        // up by thumbprint. It is removed in finally.
        store.Add(cert);
        try
        {
            var (graphApp, graph) = await StartGraphAsync("--Certificate", Convert.ToBase64String(cert.RawData));
            await using var _ = graphApp;
            using var app = GraphPortal(graphApp).With("Lab:Graph:Auth", "Certificate")
                .With("Lab:Graph:ClientSecret", null).With("Lab:Graph:CertThumbprint", cert.Thumbprint);

            Assert.True(await Mailer(app).SendAsync(["ann@lab.example"], Mail("Graph certificate"), default));
            Assert.Single(graph.Messages, x => x.Subject == "Graph certificate");
        }
        finally
        {
            store.Remove(cert);
        }
    }

    [Fact]
    public async Task WrongSecretIsRefusedWithTheSignInError()
    {
        var (graphApp, graph) = await StartGraphAsync();
        await using var _ = graphApp;
        using var app = GraphPortal(graphApp).With("Lab:Graph:ClientSecret", "wrong");

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => app.Services.GetRequiredService<GraphEmailSender>().TestSignInAsync(default));
        Assert.Equal("Microsoft Graph sign-in failed (401): Invalid client secret provided.", ex.Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() => Mailer(app).SendAsync(["ann@lab.example"], Mail("Refused"), default));
        Assert.Empty(graph.Messages);
    }

    [Fact]
    public async Task MailOffOrNoRecipientSendsNothing()
    {
        var (graphApp, graph) = await StartGraphAsync();
        await using var _ = graphApp;
        using var off = GraphPortal(graphApp).With("Lab:Smtp:Enabled", "false");
        using var on = GraphPortal(graphApp);

        // Mail is switched off here by Lab:Smtp:Enabled=false even though the transport is Graph.
        // Without required the send just returns false. With required it throws a message that
        // starts "Mail is off.".
        Assert.False(await Mailer(off).SendAsync(["ann@lab.example"], Mail("Off"), default));
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => Mailer(off).SendAsync(["ann@lab.example"], Mail("Off"), default, required: true));
        Assert.StartsWith("Mail is off.", ex.Message);
        // A recipient list holding only whitespace counts as empty.
        var none = await Assert.ThrowsAsync<InvalidOperationException>(() => Mailer(on).SendAsync([" "], Mail("Nobody"), default, required: true));
        Assert.Equal("No recipients.", none.Message);
        Assert.Empty(graph.Messages);
    }

    private static MailContent Mail(string subject) => new MailContent(subject, subject).P("All hosts have room.");

    private static IEmailSender Mailer(PortalFactory app) => app.Services.GetRequiredService<IEmailSender>();

    internal static PortalFactory GraphPortal(WebApplication graph) => new PortalFactory()
        .With("Lab:Smtp:Enabled", "true").With("Lab:Graph:Transport", "Graph").With("Lab:Graph:Auth", "Secret")
        .With("Lab:Graph:TenantId", Tenant).With("Lab:Graph:ClientId", Client).With("Lab:Graph:Sender", From)
        .With("Lab:Graph:ClientSecret", Secret)
        .With("Lab:Graph:AuthorityHost", graph.Urls.First()).With("Lab:Graph:ApiBase", graph.Urls.First());

    /// <summary>The Graph stand-in, in this process on a free loopback port.</summary>
    internal static async Task<(WebApplication, GraphStandIn)> StartGraphAsync(params string[] args)
    {
        var builder = WebApplication.CreateBuilder(["--TenantId", Tenant, "--ClientId", Client, "--ClientSecret", Secret, .. args]);
        // Port 0 lets the server bind any free port. StartGraphAsync returns only after
        // StartAsync, so app.Urls then holds the bound URL that GraphPortal reads.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var app = builder.Build();
        var graph = GraphStandIn.Map(app);
        await app.StartAsync();
        return (app, graph);
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static async Task WaitAsync(Func<bool> done)
    {
        // The condition is checked up to 100 times, 100 ms apart, about ten seconds in all. The
        // final check makes the test fail with "timed out" if the condition never held.
        for (var i = 0; i < 100 && !done(); i++) await Task.Delay(100);
        Assert.True(done(), "timed out");
    }
}
