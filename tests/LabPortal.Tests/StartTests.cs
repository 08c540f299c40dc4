/*
 * Starts the app with one configuration override and checks the health endpoint, the seeded host
 * and admin user, and that AppSettings picked up the overridden disk alert value.
 */
using LabPortal.Web.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace LabPortal.Tests;

public class StartTests
{
    [Fact]
    public async Task StartSeedsTheDatabaseLoadsSettingsAndAnswersHealthz()
    {
        using var app = new PortalFactory().With("Lab:DiskAlertFreeGb", "55");
        var client = app.CreateClient();

        Assert.Equal("ok", await client.GetStringAsync("/healthz"));
        // Both SingleAsync calls fail if seeding created anything other than exactly one host and
        // one user.
        var (host, admin) = await app.DbAsync(async db => (
            await db.Hosts.SingleAsync(),
            await db.PortalUsers.SingleAsync()));
        Assert.Equal(Environment.MachineName, host.Hostname);
        Assert.Equal(("jdoe", true), (admin.SamAccountName, admin.IsAdmin));
        Assert.Equal(55, app.Services.GetRequiredService<AppSettings>().Current.DiskAlertFreeGb);
    }
}
