/*
 * Runs the portal in process through PortalFactory and checks access in two setups. In the first,
 * Windows auth is off and a dev user who is not an admin is set. That user is sent to /Denied from
 * admin pages and from another owner's RDP file, sees only their own VM, and can extend it and
 * download its RDP file. In the second, Windows auth is required: an anonymous request is
 * challenged, /healthz stays open, and a password check without an account is refused with a
 * message.
 */
using System.Net;
using LabPortal.Core;
using LabPortal.Web.Services;
using Microsoft.AspNetCore.Mvc.Testing;

namespace LabPortal.Tests;

/// <summary>What a dev user who is not a portal admin may open (Windows auth off).</summary>
public class AccessTests
{
    [Fact]
    public async Task ANonAdminIsSentToDeniedFromAdminPagesAndOthersVmsButSeesAndExtendsTheirOwn()
    {
        using var app = new PortalFactory().With("Lab:DevUserSam", "bob").With("Lab:DevIsAdmin", "false");
        // Redirects are not followed, so the test can read the 302 status and its Location header
        // instead of the page it leads to.
        var client = app.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        await app.DbAsync(async db =>
        {
            db.VirtualMachines.AddRange(
                new VirtualMachine { HostId = 1, VmName = "mine", IpAddress = "10.0.0.1", OwnerEmail = "BOB@calbetec.example", Notes = "Owner: BOB@calbetec.example" },
                new VirtualMachine { HostId = 1, VmName = "theirs", IpAddress = "10.0.0.2", OwnerEmail = "eve@calbetec.example" });
            return await db.SaveChangesAsync();
        });

        // "/rdp/2" is the second seeded VM, the one owned by eve, so a non-admin is refused it
        // just as he is refused the admin pages.
        foreach (var path in new[] { "/Admin/Settings", "/Admin/Users", "/Admin/Hosts", "/Admin/Logs", "/Admin/Notify", "/rdp/2" })
        {
            var refused = await client.GetAsync(path);
            Assert.Equal(HttpStatusCode.Redirect, refused.StatusCode);
            Assert.Equal("/Denied", new Uri(client.BaseAddress!, refused.Headers.Location!).AbsolutePath);
        }
        foreach (var page in new[] { "/", "/Dashboard" })
        {
            var (html, _) = await PageTests.OpenAsync(client, page);
            Assert.Contains("mine", html);
            Assert.DoesNotContain("theirs", html);
        }
        // This client follows redirects. The token that OpenAsync returns from the page is sent
        // back with the Extend form from the same client.
        var browser = app.CreateClient();
        var (_, token) = await PageTests.OpenAsync(browser, "/");
        // For example, on 2027-03-01 the date posted is 2027-03-10. The test then reads VM 1 back
        // and expects exactly that date as its ExpirationDate.
        var until = DateOnly.FromDateTime(DateTime.UtcNow).AddDays(9);
        Assert.Contains("Duration set to", await PageTests.PostAsync(browser, "/?handler=Extend", token, ("ids", "1"), ("until", $"{until:yyyy-MM-dd}")));
        Assert.Equal(until, (await app.DbAsync(db => db.VirtualMachines.FindAsync(1).AsTask()))!.ExpirationDate);

        var rdp = await client.GetAsync("/rdp/1");
        Assert.Equal(HttpStatusCode.OK, rdp.StatusCode);
        Assert.Contains("full address:s:10.0.0.1", await rdp.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task WithWindowsAuthARequestWithoutAnIdentityIsChallengedAndALoginWithoutAccountIsAsked()
    {
        using var app = new PortalFactory().With("Lab:RequireWindowsAuth", "true");
        var client = app.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

        // With Windows auth required and no identity sent, the portal answers 401 instead of
        // redirecting. The health probe still answers without one.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/")).StatusCode);
        Assert.Equal("ok", await client.GetStringAsync("/healthz"));
        Assert.Equal("Enter account and password.", WindowsAccess.ValidatePassword(new LabOptions(), null, "secret"));
    }
}
