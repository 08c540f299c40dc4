/*
 * Drives the Admin Notify form end to end against the local Graph mail receiver from MailTests.
 * The send runs in the background after the post returns. Every check after the post therefore
 * polls in 250 ms steps until the two mails and the page's sent badge appear.
 */
namespace LabPortal.Tests;

/// <summary>Admin → Notify: a notice is queued and goes out one mail per recipient.</summary>
public class NotifyTests
{
    [Fact]
    public async Task ANoticeReachesEveryRecipientOnceAndShowsUnderRecentlySent()
    {
        var (graphApp, graph) = await MailTests.StartGraphAsync();
        await using var standIn = graphApp;
        using var app = MailTests.GraphPortal(graphApp);
        var client = app.CreateClient();
        var (_, token) = await PageTests.OpenAsync(client, "/Admin/Notify");

        var html = await PageTests.PostAsync(client, "/Admin/Notify?handler=Send", token,
            ("Audience", "custom"), ("ExtraTo", "ann@lab.example, bob@lab.example"), ("CopyAdmins", "false"),
            ("Tone", "Warn"), ("Subject", "Hosts restart on Saturday"), ("Message", "Save your work."));
        Assert.Contains("to 2 recipient(s), one mail each", html);

        // This allows up to 40 waits of 250 ms, about ten seconds. The loop ends early once two
        // messages have arrived, and the assertions below run either way.
        for (var i = 0; i < 40 && graph.Messages.Count < 2; i++) await Task.Delay(250);
        // All To lists are flattened and sorted, so the result must be exactly the two custom
        // addresses, each once.
        Assert.Equal(["ann@lab.example", "bob@lab.example"], graph.Messages.SelectMany(m => m.To).Order());
        Assert.All(graph.Messages, m => Assert.Equal("[LAB] Hosts restart on Saturday", m.Subject));
        var page = "";
        // The loop's step both advances the counter and waits, so the page is reopened every 250
        // ms until the sent badge shows in the recently sent list.
        for (var i = 0; i < 40 && !page.Contains("<span class=\"badge ok\">sent</span>"); i++, await Task.Delay(250))
            (page, _) = await PageTests.OpenAsync(client, "/Admin/Notify");
        Assert.Contains("<span class=\"badge ok\">sent</span>", page);
    }
}
