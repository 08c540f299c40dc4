/*
 * Serves an admin-only page that loads the stored portal settings into bound properties, writes
 * them back, and runs connection tests for directory and mail. Every handler first checks that the
 * current actor is an admin. Every POST handler then saves the form through SaveAsync, so each
 * test runs against the values just typed. FromForm turns the bound fields into a StoredSettings,
 * replacing out-of-range numbers with defaults and limiting choice fields to known values. Fill
 * does the reverse from the current settings and blanks each password field, keeping only Has*
 * flags. Most handlers redirect and pass messages through TempData; the AD test renders the page
 * directly so it can show member lists.
 */
using System.Globalization;
using LabPortal.Web.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace LabPortal.Web.Pages.Admin;

/// <summary>
/// Admin page for the portal's AD/Entra and mail settings.
/// 
/// The page may write and keep only public values; secrets always
/// stay out of the HTML.
/// </summary>
public class SettingsModel(ActorAccessor actor, AppSettings settings, IEmailSender mail, GraphEmailSender graph) : PageModel
{
    /// <summary>
    /// Used for the admin check and for the account name recorded as the author of each save.
    /// </summary>
    private readonly ActorAccessor _actor = actor;

    /// <summary>
    /// Shared settings store: SaveAsync writes to it, and Current is read back immediately after
    /// each save, so handlers see the just-saved values.
    /// </summary>
    private readonly AppSettings _settings = settings;
    /// <summary>
    /// Sends the test email only; the transport it uses comes from the saved settings, shown to the
    /// user as MailTransportLabel.
    /// </summary>
    private readonly IEmailSender _mail = mail;
    /// <summary>
    /// Used only by the Graph test, to try a sign-in without sending mail.
    /// </summary>
    private readonly GraphEmailSender _graph = graph;

    // ------------------------ form-bound values ------------------------

    [BindProperty] public string NetBios { get; set; } = "";
    [BindProperty] public string Domain { get; set; } = "";
    [BindProperty] public string AdminGroup { get; set; } = "";
    [BindProperty] public string UserGroup { get; set; } = "";
    [BindProperty] public string AdUser { get; set; } = "";
    /// <summary>
    /// Posted plain text; SaveAsync receives it as its own argument rather than inside
    /// StoredSettings, and Fill resets it to empty before rendering.
    /// </summary>
    [BindProperty] public string AdPassword { get; set; } = "";

    [BindProperty] public bool SmtpEnabled { get; set; }
    [BindProperty] public string SmtpHost { get; set; } = "";
    [BindProperty] public int SmtpPort { get; set; } = 25;
    [BindProperty] public string SmtpFrom { get; set; } = "";
    [BindProperty] public string SmtpUser { get; set; } = "";
    /// <summary>
    /// Handled like AdPassword: passed to SaveAsync separately and blanked again by Fill.
    /// </summary>
    [BindProperty] public string SmtpPassword { get; set; } = "";
    [BindProperty] public bool SmtpUseSsl { get; set; }
    /// <summary>
    /// FromForm accepts 5 to 120 seconds and stores 20 for anything outside; Fill shows 20 when the
    /// stored value is zero or negative.
    /// </summary>
    [BindProperty] public int SmtpTimeoutSeconds { get; set; } = 20;

    [BindProperty] public string AdminEmailsText { get; set; } = "";
    /// <summary>
    /// Not part of StoredSettings; it survives a redirect only through TempData["TestTo"].
    /// </summary>
    [BindProperty] public string TestTo { get; set; } = "";
    [BindProperty] public bool MailExpiryEnabled { get; set; } = true;
    [BindProperty] public bool MailDiskAlertEnabled { get; set; } = true;
    [BindProperty] public bool MailNotifyOwners { get; set; } = true;
    [BindProperty] public bool MailNotifyAdmins { get; set; } = true;
    [BindProperty] public int ExpiryNoticeDays { get; set; } = 10;
    [BindProperty] public int DiskAlertRepeatHours { get; set; } = 24;
    [BindProperty] public double DiskAlertFreeGb { get; set; } = 80;
    [BindProperty] public int DefaultDurationMonths { get; set; } = 1;
    [BindProperty] public int DefaultExtendDays { get; set; } = 30;
    [BindProperty] public int DecomAfterExpiryDays { get; set; } = 1;
    [BindProperty] public int DecomPurgeDays { get; set; } = 30;
    [BindProperty] public int MissingDiskGraceDays { get; set; } = 10;
    [BindProperty] public int HostStaleMinutes { get; set; } = 2;
    [BindProperty] public double MinVmDiskFreeGb { get; set; } = 150;
    [BindProperty] public int TrashRetentionDays { get; set; } = 30;
    [BindProperty] public int JobTimeoutMinutes { get; set; } = 120;
    [BindProperty] public int MassMissingHoldMinutes { get; set; } = 30;
    [BindProperty] public string DisplayTimeZone { get; set; } = PortalTime.DefaultZoneId;
    [BindProperty] public string PortalUrl { get; set; } = "";
    [BindProperty] public bool AutoDecomEnabled { get; set; }
    [BindProperty] public bool AutoTrashMissingEnabled { get; set; } = true;
    [BindProperty] public bool AutoPurgeTrashEnabled { get; set; } = true;
    [BindProperty] public bool AutoFillDurationEnabled { get; set; } = true;
    [BindProperty] public bool AutoFillOwnerEnabled { get; set; } = true;
    [BindProperty] public bool MailTrashEnabled { get; set; } = true;
    [BindProperty] public bool MailMassMissingEnabled { get; set; } = true;
    [BindProperty] public bool ShutdownOnDecom { get; set; } = true;
    [BindProperty] public bool RequireOwnerNoticeBeforeDecom { get; set; } = true;
    [BindProperty] public bool MailShutdownEnabled { get; set; } = true;
    [BindProperty] public bool MailPurgeWarningEnabled { get; set; } = true;
    [BindProperty] public int PurgeWarningDays { get; set; } = 3;
    [BindProperty] public bool MailRestoreEnabled { get; set; } = true;
    [BindProperty] public bool MailHostDownEnabled { get; set; } = true;
    [BindProperty] public int HostDownMinutes { get; set; } = 15;
    [BindProperty] public bool MailNotesDigestEnabled { get; set; } = true;

    /// <summary>
    /// Only GraphOptions.TransportGraph selects Graph; FromForm stores TransportSmtp for any other
    /// posted value.
    /// </summary>
    [BindProperty] public string MailTransport { get; set; } = GraphOptions.TransportSmtp;
    [BindProperty] public string GraphTenantId { get; set; } = "";
    [BindProperty] public string GraphClientId { get; set; } = "";
    [BindProperty] public string GraphSender { get; set; } = "";
    [BindProperty] public string GraphAuth { get; set; } = GraphOptions.AuthSecret;
    /// <summary>
    /// Unlike the AD and SMTP passwords, this travels inside StoredSettings as GraphSecretPlain,
    /// and Fill clears it after each load.
    /// </summary>
    [BindProperty] public string GraphSecret { get; set; } = "";
    /// <summary>
    /// FromForm keeps this only if it parses as a date under the invariant culture, rewriting it as
    /// yyyy-MM-dd; otherwise it stores an empty string.
    /// </summary>
    [BindProperty] public string GraphSecretExpires { get; set; } = "";
    [BindProperty] public string GraphCertThumbprint { get; set; } = "";
    [BindProperty] public bool GraphSaveToSentItems { get; set; } = true;

    // ------------------------ display state ------------------------

    public bool HasAdPassword { get; private set; }
    /// <summary>
    /// These flags tell the view whether a password or secret is stored, so it can say so without
    /// the value ever being filled into the form.
    /// </summary>
    public bool HasSmtpPassword { get; private set; }
    public bool HasGraphSecret { get; private set; }

    /// <summary>
    /// Summary of the portal's certificate. Fill sets it
    /// only when a certificate thumbprint is set.
    /// </summary>
    public GraphCertificates.CertStatus? CertStatus { get; private set; }
    /// <summary>
    /// Copied from the store by Fill to show who made the last save and when.
    /// </summary>
    public string? UpdatedBy { get; private set; }
    public DateTime? UpdatedUtc { get; private set; }
    public string? AdTestResult { get; private set; }

    /// <summary>
    /// Stay empty except after a successful AD test, which fills both lists in the same request
    /// that renders them.
    /// </summary>
    public IReadOnlyList<string> AdAdmins { get; private set; } = [];
    public IReadOnlyList<string> AdUsers { get; private set; } = [];

    public IActionResult OnGet()
    {
        // Fill runs only after the admin check, so stored values are never copied into the model
        // for other users.
        if (!_actor.Current.IsAdmin) return Forbid();
        Fill();
        return Page();
    }

    public async Task<IActionResult> OnPostSaveAsync(CancellationToken ct)
    {
        if (!_actor.Current.IsAdmin) return Forbid();

        // Redirecting after the save makes the next GET run Fill, so the page shows the stored
        // values and a reload does not post again.
        await _settings.SaveAsync(FromForm(), AdPassword, SmtpPassword, _actor.Current.Sam, ct);

        TempData["Ok"] = "Settings saved. Mail, lifecycle, and AD use these values immediately.";
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostTestAdAsync(CancellationToken ct)
    {
        if (!_actor.Current.IsAdmin) return Forbid();
        // Saves first so the bind uses the typed settings, then calls Fill so the page it returns
        // shows stored values with password fields blank.
        await _settings.SaveAsync(FromForm(), AdPassword, SmtpPassword, _actor.Current.Sam, ct);
        Fill();
        
        // Checks the stored settings after the save, not the posted field, so the test is judged
        // on what SaveAsync kept.
        if (string.IsNullOrWhiteSpace(_settings.Current.AdPassword))
        {
            TempData["Error"] = "Enter the bind password for CALBETEC\\LabPortalSrv.";
            // Returns the page instead of redirecting, unlike the other tests, so the member lists
            // and AdTestResult, which are not in TempData, can be rendered.
            return Page();
        }
        
        var o = _settings.Current;
        // TestBind returns null on success and an error text otherwise; that text is shown both on
        // the page and in the banner.
        var bindError = WindowsAccess.TestBind(o);
        if (bindError != null)
        {
            AdTestResult = bindError;
            TempData["Error"] = "AD bind failed: " + bindError;
            return Page();
        }

        // Group queries run only after a successful bind; a failure in either query is caught
        // below and reported as a query error, not a bind error.
        try
        {
            AdAdmins = WindowsAccess.ListGroupMembers(o, o.AdminGroup);
            AdUsers = WindowsAccess.ListGroupMembers(o, o.UserGroup);
            AdTestResult = $"Bound as {o.AdUser}. {o.AdminGroup}: {AdAdmins.Count} user(s). {o.UserGroup}: {AdUsers.Count} user(s).";
            TempData["Ok"] = AdTestResult;
        }
        catch (Exception ex)
        {
            AdTestResult = ex.Message;
            TempData["Error"] = "AD query failed: " + ex.Message;
        }

        return Page();
    }

    public async Task<IActionResult> OnPostTestEmailAsync(CancellationToken ct)
    {
        if (!_actor.Current.IsAdmin) return Forbid();
        await _settings.SaveAsync(FromForm(), AdPassword, SmtpPassword, _actor.Current.Sam, ct);

        // Any address may be typed into the test field. It is not stored in the settings.
        var dest = TestTo?.Trim() ?? "";
        // On an invalid address the typed text goes back through TempData so Fill can put it back
        // into the field after the redirect.
        if (!PortalMail.LooksLikeEmail(dest))
        {
            TempData["Error"] = "Enter a full address, e.g. name@company.com";
            TempData["TestTo"] = dest;
            return RedirectToPage();
        }

        // Taken from the settings just saved, so success and failure messages name the transport
        // actually used.
        var via = _settings.Current.MailTransportLabel;
        try
        {
            await _mail.SendAsync([dest], PortalMails.Test(_settings.Current, _actor.Current.Sam), ct, true);
            TempData["Ok"] = $"Test email sent to {dest} via {via}.";
        }
        catch (Exception ex)
        {
            TempData["Error"] = "Sending via " + via + " failed: " + ex.Message;
        }

        // Set on both success and failure, so the next GET shows the same address again instead of
        // the default.
        TempData["TestTo"] = dest;
        return RedirectToPage();
    }

    /// <summary>
    /// Checks the client credentials alone (unlike the
    /// test email, which also shows whether the mailbox exists).
    /// </summary>
    public async Task<IActionResult> OnPostTestGraphAsync(CancellationToken ct)
    {
        if (!_actor.Current.IsAdmin) return Forbid();
        // Saved first, so the sign-in test uses the tenant, client and secret or certificate just
        // entered.
        await _settings.SaveAsync(FromForm(), AdPassword, SmtpPassword, _actor.Current.Sam, ct);

        var graph = _settings.Current.Graph;
        try
        {
            await _graph.TestSignInAsync(ct);
            // The message names the credential type from UsesCertificate and the sender from the
            // saved settings.
            TempData["Ok"] = $"Microsoft Graph sign-in works ({(graph.UsesCertificate ? "certificate" : "client secret")}). " +
                             $"Now send a test email - that also checks the app may send as {graph.Sender}.";
        }
        catch (Exception ex)
        {
            TempData["Error"] = ex.Message;
        }

        // Redirects back to this page with the fragment "mail", so the browser returns to the mail
        // section.
        return RedirectToPage(null, null, "mail");
    }

    /// <summary>
    /// Copies the current stored settings into the bound properties for display. Lifecycle numbers
    /// come from the *Safe properties, and SMTP port and timeout fall back to 25 and 20 when zero
    /// or negative. Every password field is cleared.
    /// </summary>
    private void Fill()
    {
        var o = _settings.Current;
        NetBios = o.NetBios;
        Domain = o.Domain;
        AdminGroup = o.AdminGroup;
        UserGroup = o.UserGroup;
        // A blank stored account is shown as a fixed default account name, so the field is never
        // empty on screen.
        AdUser = string.IsNullOrWhiteSpace(o.AdUser) ? @"CALBETEC\LabPortalSrv" : o.AdUser;

        SmtpEnabled = o.Smtp.Enabled;

        // Reduces the transport and auth settings to the same two-constant choices that FromForm
        // accepts, so a round trip keeps them stable.
        MailTransport = o.Graph.IsGraph ? GraphOptions.TransportGraph : GraphOptions.TransportSmtp;
        GraphTenantId = o.Graph.TenantId;
        GraphClientId = o.Graph.ClientId;
        GraphSender = o.Graph.Sender;
        GraphAuth = o.Graph.UsesCertificate ? GraphOptions.AuthCertificate : GraphOptions.AuthSecret;
        GraphSecretExpires = o.Graph.SecretExpires;
        GraphCertThumbprint = o.Graph.CertThumbprint;
        GraphSaveToSentItems = o.Graph.SaveToSentItems;
        HasGraphSecret = _settings.HasGraphSecret;
        GraphSecret = "";

        // Certificate details are looked up only when a thumbprint is stored; otherwise CertStatus
        // stays null.
        if (!string.IsNullOrWhiteSpace(o.Graph.CertThumbprint))
            CertStatus = GraphCertificates.Describe(o.Graph.CertThumbprint);
        SmtpHost = o.Smtp.Host;
        SmtpPort = o.Smtp.Port <= 0 ? 25 : o.Smtp.Port;
        SmtpFrom = o.Smtp.From;
        SmtpUser = o.Smtp.User ?? "";
        SmtpUseSsl = o.Smtp.UseSsl;
        SmtpTimeoutSeconds = o.Smtp.TimeoutSeconds <= 0 ? 20 : o.Smtp.TimeoutSeconds;

        // One address per line in the text box; SplitEmails accepts newlines, commas or semicolons
        // when the text comes back.
        AdminEmailsText = string.Join(
            Environment.NewLine,
            o.AdminEmails ?? []);

        // Mail and lifecycle settings.
        MailExpiryEnabled = o.MailExpiryEnabled;
        MailDiskAlertEnabled = o.MailDiskAlertEnabled;
        MailNotifyOwners = o.MailNotifyOwners;
        MailNotifyAdmins = o.MailNotifyAdmins;
        ExpiryNoticeDays = o.ExpiryNoticeDaysSafe;
        DiskAlertRepeatHours = o.DiskAlertRepeatHoursSafe;
        DiskAlertFreeGb = o.DiskAlertFreeGbSafe;
        DefaultDurationMonths = o.DefaultDurationMonthsSafe;
        DefaultExtendDays = o.DefaultExtendDaysSafe;
        DecomAfterExpiryDays = o.DecomAfterExpiryDaysSafe;
        DecomPurgeDays = o.DecomPurgeDaysSafe;
        MissingDiskGraceDays = o.MissingDiskGraceDaysSafe;
        HostStaleMinutes = o.HostStaleMinutesSafe;
        MinVmDiskFreeGb = o.MinVmDiskFreeGbSafe;
        TrashRetentionDays = o.TrashRetentionDaysSafe;
        JobTimeoutMinutes = o.JobTimeoutMinutesSafe;
        MassMissingHoldMinutes = o.MassMissingHoldMinutesSafe;
        DisplayTimeZone = o.DisplayTimeZone;
        PortalUrl = o.PortalUrl;
        AutoDecomEnabled = o.AutoDecomEnabled;
        AutoTrashMissingEnabled = o.AutoTrashMissingEnabled;
        AutoPurgeTrashEnabled = o.AutoPurgeTrashEnabled;
        AutoFillDurationEnabled = o.AutoFillDurationEnabled;
        AutoFillOwnerEnabled = o.AutoFillOwnerEnabled;
        MailTrashEnabled = o.MailTrashEnabled;
        MailMassMissingEnabled = o.MailMassMissingEnabled;
        ShutdownOnDecom = o.ShutdownOnDecom;
        RequireOwnerNoticeBeforeDecom = o.RequireOwnerNoticeBeforeDecom;
        MailShutdownEnabled = o.MailShutdownEnabled;
        MailPurgeWarningEnabled = o.MailPurgeWarningEnabled;
        PurgeWarningDays = o.PurgeWarningDaysSafe;
        MailRestoreEnabled = o.MailRestoreEnabled;
        MailHostDownEnabled = o.MailHostDownEnabled;
        HostDownMinutes = o.HostDownMinutesSafe;
        MailNotesDigestEnabled = o.MailNotesDigestEnabled;

        HasAdPassword = _settings.HasAdPassword;
        HasSmtpPassword = _settings.HasSmtpPassword;
        UpdatedBy = _settings.UpdatedBy;
        UpdatedUtc = _settings.UpdatedUtc;
        AdPassword = "";
        SmtpPassword = "";

        // After Send test: bring back what the user typed. Otherwise assume the first admin mail.
        var testPrefill = TempData["TestTo"] as string;
        if (!string.IsNullOrWhiteSpace(testPrefill))
            TestTo = testPrefill;
        else if (string.IsNullOrWhiteSpace(TestTo))
            TestTo = o.AdminEmails?.FirstOrDefault() ?? "";
    }

    /// <summary>
    /// Builds the settings to save from the bound fields. Text is trimmed where shown, choice
    /// fields are forced to known constants, and numbers outside their range become a fixed
    /// default, not the nearest limit.
    /// </summary>
    private StoredSettings FromForm() => new()
    {
        NetBios = NetBios,
        Domain = Domain,
        AdminGroup = AdminGroup,
        UserGroup = UserGroup,
        AdUser = AdUser,

        AdminEmails = SplitEmails(AdminEmailsText),

        SmtpEnabled = SmtpEnabled,
        MailTransport = MailTransport == GraphOptions.TransportGraph ? GraphOptions.TransportGraph : GraphOptions.TransportSmtp,
        GraphTenantId = (GraphTenantId ?? "").Trim(),
        GraphClientId = (GraphClientId ?? "").Trim(),
        GraphSender = (GraphSender ?? "").Trim(),
        GraphAuth = GraphAuth == GraphOptions.AuthCertificate ? GraphOptions.AuthCertificate : GraphOptions.AuthSecret,
        GraphSecretPlain = GraphSecret,
        GraphSecretExpires = DateOnly.TryParse(GraphSecretExpires, CultureInfo.InvariantCulture, out var ge)
            ? ge.ToString("yyyy-MM-dd") : "",
        GraphCertThumbprint = GraphCertificates.CleanThumbprint(GraphCertThumbprint),
        GraphSaveToSentItems = GraphSaveToSentItems,
        SmtpHost = SmtpHost,
        SmtpPort = SmtpPort,
        SmtpFrom = SmtpFrom,
        SmtpUser = SmtpUser,
        SmtpUseSsl = SmtpUseSsl,
        SmtpTimeoutSeconds = Clamp(SmtpTimeoutSeconds, 5, 120, 20),

        MailExpiryEnabled = MailExpiryEnabled,
        MailDiskAlertEnabled = MailDiskAlertEnabled,
        MailNotifyOwners = MailNotifyOwners,
        MailNotifyAdmins = MailNotifyAdmins,
        ExpiryNoticeDays = Clamp(ExpiryNoticeDays, 1, 365, 10),
        DiskAlertRepeatHours = Clamp(DiskAlertRepeatHours, 1, 168, 24),
        DiskAlertFreeGb = DiskAlertFreeGb > 0 ? DiskAlertFreeGb : 80,

        DefaultDurationMonths = Clamp(DefaultDurationMonths, 1, 24, 1),
        DefaultExtendDays = Clamp(DefaultExtendDays, 1, 365, 30),
        DecomAfterExpiryDays = Clamp(DecomAfterExpiryDays, 1, 30, 1),
        DecomPurgeDays = Clamp(DecomPurgeDays, 1, 365, 30),
        MissingDiskGraceDays = Clamp(MissingDiskGraceDays, 1, 365, 10),
        HostStaleMinutes = Clamp(HostStaleMinutes, 1, 60, 2),
        MinVmDiskFreeGb = MinVmDiskFreeGb > 0 ? MinVmDiskFreeGb : 150,
        TrashRetentionDays = Clamp(TrashRetentionDays, 1, 365, 30),
        JobTimeoutMinutes = Clamp(JobTimeoutMinutes, 10, 1440, 120),
        MassMissingHoldMinutes = Clamp(MassMissingHoldMinutes, 1, 1440, 30),
        DisplayTimeZone = PortalTime.TryFind(DisplayTimeZone) != null ? DisplayTimeZone.Trim() : null,
        PortalUrl = MailLinks.Normalize(PortalUrl) ?? "",
        AutoDecomEnabled = AutoDecomEnabled,
        AutoTrashMissingEnabled = AutoTrashMissingEnabled,
        AutoPurgeTrashEnabled = AutoPurgeTrashEnabled,
        AutoFillDurationEnabled = AutoFillDurationEnabled,
        AutoFillOwnerEnabled = AutoFillOwnerEnabled,
        MailTrashEnabled = MailTrashEnabled,
        MailMassMissingEnabled = MailMassMissingEnabled,
        ShutdownOnDecom = ShutdownOnDecom,
        RequireOwnerNoticeBeforeDecom = RequireOwnerNoticeBeforeDecom,
        MailShutdownEnabled = MailShutdownEnabled,
        MailPurgeWarningEnabled = MailPurgeWarningEnabled,
        PurgeWarningDays = Clamp(PurgeWarningDays, 1, 30, 3),
        MailRestoreEnabled = MailRestoreEnabled,
        MailHostDownEnabled = MailHostDownEnabled,
        HostDownMinutes = Clamp(HostDownMinutes, 5, 1440, 15),
        MailNotesDigestEnabled = MailNotesDigestEnabled,
    };

    /// <summary>
    /// Both bounds are inclusive and an out-of-range value is replaced, not limited. Example:
    /// Clamp(500, 1, 365, 10) returns 10 rather than 365, and Clamp(365, 1, 365, 10) returns 365.
    /// </summary>
    private static int Clamp(int value, int min, int max, int fallback)
        => value < min || value > max ? fallback : value;

    private static string[] SplitEmails(string text)
        => (text ?? "")
            .Split(['\r', '\n', ',', ';'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Where(x => x.Contains('@', StringComparison.Ordinal))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
}
