/*
 * Boots the whole web app through PortalFactory and drives each page with real GET and POST
 * requests, checking both the rendered HTML and the stored rows. OpenAsync and PostAsync work as a
 * pair. A test first GETs a page to read its antiforgery token, then posts a form with that token
 * on the same client, so the matching cookie goes along. AddVmAsync seeds one VM row through the
 * factory's DbAsync, and a test can adjust it through an edit callback before it is saved. Each
 * test builds its own factory and client, so tests share no app state.
 */
using System.Net;
using System.Text.RegularExpressions;
using LabPortal.Core;
using LabPortal.Web.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace LabPortal.Tests;

/// <summary>Every page answers through the app as Program builds it; forms post with their antiforgery token.</summary>
public class PageTests
{
    /// <summary>
    /// Computed once per test run as the UTC date 40 days ahead in yyyy-MM-dd form. That format
    /// lets the same string serve as the posted until field, the expected confirmation text and,
    /// after DateOnly.Parse, the stored expiry.
    /// </summary>
    private static readonly string Until = DateTime.UtcNow.AddDays(40).ToString("yyyy-MM-dd");

    /// <summary>
    /// The VM goes onto the first host row, so seeding must already have created a host. Notes
    /// repeats the owner, expiry and description in its own lines, and NotesValid marks it as
    /// matching the typed fields.
    /// </summary>
    private static async Task<VirtualMachine> AddVmAsync(PortalFactory app, Action<VirtualMachine>? edit = null)
        => await app.DbAsync(async db =>
        {
            var vm = new VirtualMachine
            {
                HostId = (await db.Hosts.FirstAsync()).Id,
                VmName = "alpha-vm",
                Status = VmStatus.Running,
                OwnerEmail = "jdoe@calbetec.example",
                Description = "Alpha test box",
                Notes = "Owner: jdoe@calbetec.example\nDuration: 2099-01-01\nDescription: Alpha test box",
                NotesValid = true,
                ExpirationDate = new DateOnly(2099, 1, 1),
                LastSeenUtc = DateTime.UtcNow,
                DisksJson = """[{"path":"D:\\VMs\\alpha-vm.vhdx","vhdType":"Dynamic","controllerType":"SCSI","sizeGb":60}]""",
                NicsJson = """[{"switchName":"LabSwitch","mac":"00155D000001","ipAddresses":["10.0.0.5"]}]""",
            };
            // The callback runs before Add, so any field a test overrides is saved in the same
            // SaveChanges as the defaults.
            edit?.Invoke(vm);
            db.VirtualMachines.Add(vm);
            // SaveChangesAsync fills in vm.Id, which callers then use in URLs, form fields and
            // queries.
            await db.SaveChangesAsync();
            return vm;
        });

    /// <summary>GETs the page and returns its body and the antiforgery token of its first form.</summary>
    internal static async Task<(string Html, string Token)> OpenAsync(HttpClient client, string url)
    {
        var response = await client.GetAsync(url);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var html = await response.Content.ReadAsStringAsync();
        // Only the first form's token is taken. A page with no form gives an empty token, which a
        // later post would send as it is.
        var m = Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"");
        return (html, m.Success ? m.Groups[1].Value : "");
    }

    internal static async Task<string> PostAsync(HttpClient client, string url, string token, params (string Key, string Value)[] fields)
    {
        // The token goes first. The remaining fields keep their given order, and a key may appear
        // more than once.
        var body = new List<KeyValuePair<string, string>> { new("__RequestVerificationToken", token) };
        body.AddRange(fields.Select(f => new KeyValuePair<string, string>(f.Key, f.Value)));
        var response = await client.PostAsync(url, new FormUrlEncodedContent(body));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode); // after the redirect
        return await response.Content.ReadAsStringAsync();
    }

    [Fact]
    public async Task IndexListsVmsWithFiltersAndBulkForms()
    {
        using var app = new PortalFactory();
        var vm = await AddVmAsync(app);
        // The page must echo the search in its filter links, with the ampersand HTML-encoded. It
        // must also render a checkbox named ids for each row and bulk buttons that post to their
        // handlers through formaction.
        var (html, token) = await OpenAsync(app.CreateClient(), "/?filter=all&q=alpha");

        Assert.Contains($"href=\"/Vms/Details/{vm.Id}\">alpha-vm", html);
        Assert.Contains($"name=\"ids\" value=\"{vm.Id}\"", html);
        Assert.Contains("href=\"/?filter=warnings&amp;q=alpha\"", html);
        Assert.Contains("formaction=\"/?handler=Extend\"", html);
        Assert.Contains("formaction=\"/?handler=SetOwner\"", html);
        Assert.Contains("formaction=\"/?handler=SetDescription\"", html);
        Assert.NotEmpty(token);
    }

    [Fact]
    public async Task IndexExtendPostsTheSelectedIdsAndKeepsTheFilter()
    {
        using var app = new PortalFactory();
        var vm = await AddVmAsync(app);
        var client = app.CreateClient();
        var (_, token) = await OpenAsync(client, "/?q=alpha");

        // An empty filter and the search text are posted with the selection, so the redirected
        // page is expected to keep q in its form.
        var html = await PostAsync(client, "/?handler=Extend", token,
            ("ids", vm.Id.ToString()), ("until", Until), ("q", "alpha"), ("filter", ""));

        Assert.Contains("Duration set to " + Until, html);
        Assert.Contains("name=\"q\" value=\"alpha\"", html);
        var stored = await app.DbAsync(db => db.VirtualMachines.SingleAsync(v => v.Id == vm.Id));
        Assert.Equal(DateOnly.Parse(Until), stored.ExpirationDate);
    }

    [Fact]
    public async Task DashboardShowsCountersHostsAndChartData()
    {
        using var app = new PortalFactory();
        // Three VMs are seeded: the first expires in two days and gives the expiring count of 1.
        // The second is Off, so two are Running.
        await AddVmAsync(app, v => v.ExpirationDate = DateOnly.FromDateTime(DateTime.UtcNow.AddDays(2)));
        await AddVmAsync(app, v => { v.VmName = "beta-vm"; v.Status = VmStatus.Off; });
        await AddVmAsync(app, v => v.VmName = "gamma-vm");
        var (html, _) = await OpenAsync(app.CreateClient(), "/Dashboard");

        Assert.Contains("<tr><th>VMs</th><td>3</td></tr>", html);
        Assert.Contains("<tr><th>Running</th><td>2</td></tr>", html);
        Assert.Contains("<tr><th>Off</th><td>1</td></tr>", html);
        Assert.Contains("<a href=\"/?filter=expiring\">1</a>", html);
        Assert.Contains(Environment.MachineName, html);
        Assert.Contains("Needs attention", html);
        Assert.Contains("alpha-vm</a>", html);
        // The chart data appears in the page as HTML-encoded JSON that contains a status key.
        Assert.Contains("&quot;status&quot;", html);
    }

    [Fact]
    public async Task DetailsShowsFactsAndProtectFlipsTheFlag()
    {
        using var app = new PortalFactory();
        var vm = await AddVmAsync(app);
        var client = app.CreateClient();
        var (html, token) = await OpenAsync(client, $"/Vms/Details/{vm.Id}");

        Assert.Contains("Alpha test box", html);
        Assert.Contains("alpha-vm.vhdx", html);
        Assert.Contains("LabSwitch", html);
        Assert.Contains($"action=\"/Vms/Details/{vm.Id}?handler=Extend\"", html);
        // A live VM offers no Restore form; that form appears only for removed VMs, as the
        // removed-VM test checks.
        Assert.DoesNotContain("handler=Restore", html);

        // The token read from the details page is reused for this post.
        html = await PostAsync(client, $"/Vms/Details/{vm.Id}?handler=Protect", token, ("value", "true"));

        Assert.Contains("is protected", html);
        Assert.True((await app.DbAsync(db => db.VirtualMachines.SingleAsync(v => v.Id == vm.Id))).DeletionProtected);
    }

    [Fact]
    public async Task DetailsHidesAdminFormsFromTheOwner()
    {
        // The dev user is configured as a non-admin, and the VM's owner address is set to match
        // that account. That user should see the Extend form but not the admin-only Protect form.
        using var app = new PortalFactory().With("Lab:DevUserSam", "bob").With("Lab:DevIsAdmin", "false");
        var vm = await AddVmAsync(app, v => v.OwnerEmail = "bob@calbetec.example");
        var (html, _) = await OpenAsync(app.CreateClient(), $"/Vms/Details/{vm.Id}");

        Assert.Contains("handler=Extend", html);
        Assert.DoesNotContain("handler=Protect", html);
    }

    [Fact]
    public async Task RemovedListsTrashedVmsAndRestoreQueuesAJob()
    {
        using var app = new PortalFactory();
        // The VM is marked removed and trashed a day ago, with one original-to-trash mapping. This
        // state is what makes Details offer Restore and PurgeNow.
        var vm = await AddVmAsync(app, v =>
        {
            v.Status = VmStatus.Removed;
            v.RemovedAtUtc = DateTime.UtcNow.AddDays(-1);
            v.RemovedReason = "Expired and removed";
            v.TrashedAtUtc = DateTime.UtcNow.AddDays(-1);
            v.TrashJson = """[{"original":"D:\\VMs\\alpha-vm.vhdx","trash":"D:\\Trash\\alpha-vm.vhdx"}]""";
        });
        var client = app.CreateClient();
        var (details, _) = await OpenAsync(client, $"/Vms/Details/{vm.Id}");
        Assert.Contains("handler=Restore", details);
        Assert.Contains("handler=PurgeNow", details);

        var (html, token) = await OpenAsync(client, "/Vms/Removed");
        Assert.Contains("Expired and removed", html);
        Assert.Contains("action=\"/Vms/Removed?handler=Restore\"", html);

        // Restore does not touch files here. It queues a job row of type Restore for the VM, and
        // the page reports it as pending.
        html = await PostAsync(client, "/Vms/Removed?handler=Restore", token, ("id", vm.Id.ToString()), ("until", Until));

        Assert.Contains("Restore of alpha-vm queued", html);
        Assert.Contains("Restore pending", html);
        Assert.True(await app.DbAsync(db => db.Jobs.AnyAsync(j => j.VirtualMachineId == vm.Id && j.Type == "Restore")));
    }

    [Fact]
    public async Task UsersAddFormAddsAPortalUser()
    {
        using var app = new PortalFactory();
        var client = app.CreateClient();
        var (html, token) = await OpenAsync(client, "/Admin/Users");
        Assert.Contains("<td>jdoe</td>", html);

        html = await PostAsync(client, "/Admin/Users?handler=Add", token, ("sam", "alice"), ("isAdmin", "true"));

        Assert.Contains("alice added.", html);
        var alice = await app.DbAsync(db => db.PortalUsers.SingleAsync(u => u.SamAccountName == "alice"));
        Assert.True(alice.IsAdmin);

        // Removing a user from a group other than the two portal groups is refused with a page
        // message. The response still has to be 200, because PostAsync asserts that status.
        html = await PostAsync(client, "/Admin/Users?handler=AdRemove", token, ("sam", "alice"), ("group", "Domain Admins"));

        Assert.Contains("Only LAB-Portal-Admins and LAB-Portal-Users can be changed here.", html);
    }

    [Fact]
    public async Task SettingsRendersEmptySecretsAndSaveStoresTheForm()
    {
        using var app = new PortalFactory();
        var client = app.CreateClient();
        var (html, token) = await OpenAsync(client, "/Admin/Settings");

        Assert.Contains("id=\"mail\"", html);
        Assert.Contains("formaction=\"/Admin/Settings?handler=TestEmail\"", html);
        // With no password saved, the password field renders empty and the hint says none is
        // stored.
        Assert.Contains("<input type=\"password\" name=\"SmtpPassword\" value=\"\"", html);
        Assert.Contains("no password stored", html);

        // Only three fields are posted. The saved notice days are then read back from the
        // AppSettings service through ExpiryNoticeDaysSafe.
        html = await PostAsync(client, "/Admin/Settings?handler=Save", token,
            ("ExpiryNoticeDays", "12"), ("AdminGroup", "LAB-Portal-Admins"), ("UserGroup", "LAB-Portal-Users"));

        Assert.Contains("Settings saved.", html);
        Assert.Equal(12, app.Services.GetRequiredService<AppSettings>().Current.ExpiryNoticeDaysSafe);
        Assert.Contains("Last saved", html);
    }

    [Fact]
    public async Task LogsShowsRowsWithLinksAndExportsCsv()
    {
        using var app = new PortalFactory();
        var vm = await AddVmAsync(app);
        await app.DbAsync(async db =>
        {
            // ObjectId holds the VM id as text. The logs page resolves it to a link to that VM's
            // details under the VM's name.
            db.AuditLogs.Add(new AuditLog { Actor = "jdoe", Action = "ExtendDuration", ObjectType = "VM", ObjectId = vm.Id.ToString(), Details = "alpha extended" });
            return await db.SaveChangesAsync();
        });
        var client = app.CreateClient();
        var (html, _) = await OpenAsync(client, $"/Admin/Logs?days=7&vm={vm.Id}");

        Assert.Contains($"<a href=\"/Vms/Details/{vm.Id}\">alpha-vm</a>", html);
        Assert.Contains("alpha extended", html);
        Assert.Contains($"href=\"/Admin/Logs?handler=Csv&amp;days=7&amp;vm={vm.Id}\"", html);

        // The CSV export takes the same days and vm filters as the page and must be served as
        // text/csv.
        var csv = await client.GetAsync($"/Admin/Logs?handler=Csv&days=7&vm={vm.Id}");
        Assert.Equal("text/csv", csv.Content.Headers.ContentType?.MediaType);
        Assert.Contains("alpha extended", await csv.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task HostsMaintenanceToggleFlipsTheHost()
    {
        using var app = new PortalFactory();
        var client = app.CreateClient();
        var (_, token) = await OpenAsync(client, "/Admin/Hosts");
        var id = await app.DbAsync(db => db.Hosts.Select(h => h.Id).FirstAsync());

        // Posting the seeded host's id toggles its Maintenance flag. From the seeded state the
        // first toggle turns it on.
        var html = await PostAsync(client, "/Admin/Hosts?handler=Maintenance", token, ("id", id.ToString()));

        Assert.Contains("maintenance on", html);
        Assert.True(await app.DbAsync(db => db.Hosts.Where(h => h.Id == id).Select(h => h.Maintenance).FirstAsync()));
    }

    [Fact]
    public async Task DeniedErrorAndHelpPagesOpen()
    {
        using var app = new PortalFactory();
        var client = app.CreateClient();

        // OpenAsync asserts 200 for each page, the error page included.
        var (denied, _) = await OpenAsync(client, "/Denied");
        Assert.Contains("LAB-Portal-Admins", denied);
        Assert.Contains("App build", denied);
        var (error, _) = await OpenAsync(client, "/Error");
        Assert.Contains("Unexpected error.", error);
        var (help, _) = await OpenAsync(client, "/Help");
        Assert.Contains("Duration: 2026-12-31", help);
    }
}
