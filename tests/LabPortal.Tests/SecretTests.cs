/*
 * Checks that AppSettings.SaveAsync stores the SMTP password only in protected form, inside the
 * JSON payload of the single settings row, and that LoadAsync restores it. A second AppSettings
 * built from the same services proves the value comes back from the database, not from memory. The
 * second test flips one bit in the stored blob. It expects loading to drop the secret rather than
 * fail.
 */
using System.Text.Json;
using LabPortal.Web.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace LabPortal.Tests;

/// <summary>Secrets in the settings row, protected by DPAPI (off Windows by its stand-in in stubs/ProtectedData).</summary>
public class SecretTests
{
    [Fact]
    public async Task SavedSmtpPasswordIsStoredProtectedAndLoadsBack()
    {
        using var app = new PortalFactory();
        // The password is passed with surrounding spaces and is expected back trimmed.
        await app.Services.GetRequiredService<AppSettings>().SaveAsync(new StoredSettings { SmtpHost = "mail.lab" }, null, " Pa55-word ", "jdoe");

        var fresh = ActivatorUtilities.CreateInstance<AppSettings>(app.Services);
        await fresh.LoadAsync();
        Assert.True(fresh.HasSmtpPassword);
        Assert.Equal("Pa55-word", fresh.Current.Smtp.Password);
        var payload = await app.DbAsync(db => db.PortalSettings.Select(x => x.Payload).SingleAsync());
        Assert.DoesNotContain("Pa55-word", payload);
        Assert.False(string.IsNullOrEmpty(JsonSerializer.Deserialize<StoredSettings>(payload)!.SmtpPasswordProtected));
    }

    [Fact]
    public async Task TamperedBlobLoadsAsNoSecret()
    {
        using var app = new PortalFactory();
        var settings = app.Services.GetRequiredService<AppSettings>();
        await settings.SaveAsync(new StoredSettings(), null, "Pa55-word", "jdoe");
        Assert.True(settings.HasSmtpPassword);

        await app.DbAsync(async db =>
        {
            var row = await db.PortalSettings.SingleAsync();
            var stored = JsonSerializer.Deserialize<StoredSettings>(row.Payload)!;
            var blob = Convert.FromBase64String(stored.SmtpPasswordProtected!);
            // XOR with 0x01 flips the lowest bit of the middle byte, which is enough to make the
            // protected blob unreadable.
            blob[blob.Length / 2] ^= 0x01;
            stored.SmtpPasswordProtected = Convert.ToBase64String(blob);
            row.Payload = JsonSerializer.Serialize(stored);
            return await db.SaveChangesAsync();
        });
        await settings.LoadAsync();

        Assert.False(settings.HasSmtpPassword);
        Assert.Null(settings.Current.Smtp.Password);
    }
}
