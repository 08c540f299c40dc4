using LabPortal.Core;

namespace LabPortal.Web.Services;
#region Lab settings

/// <summary>
/// Settings shared by the lab.
/// </summary>
public sealed class LabOptions
{
    /// <summary>
    /// Prefixed to account names that arrive without a domain when ActorAccessor builds display
    /// names.
    /// </summary>
    public string       NetBios { get; set; } = "CALBETEC";
    /// <summary>
    /// Appended after "@" to form the UPN of an account name that has no "@".
    /// </summary>
    public string       Domain  { get; set; } = "calbetec.example";
    public string       Ou      { get; set; } = "";
    public bool JoinDomain { get; set; } = false;

    /// <summary>Password for AD join/OU queries.</summary>
    public string? AdPassword { get; set; }
    /// <summary>Development accounts, used when no directory is available.</summary>
    public string DevUserSam { get; set; } = "";
    public string DevUserUpn { get; set; } = "";
    public string[] DevIgnoreAccounts { get; set; } = Array.Empty<string>();
    public bool DevIsAdmin { get; set; } = true;

    /// <summary>Build a receipt locally, without running anything on the host.</summary>
    public bool SimulateHostAgent { get; set; } = true;

    /// <summary>Per-user creation quota.</summary>
    public int    MaxVmsPerUser { get; set; } = 3;
    public string AdminGroup    { get; set; } = "LAB-Portal-Admins";
    public string UserGroup     { get; set; } = "LAB-Portal-Users";
    public bool RequireWindowsAuth { get; set; } = false;

    /// <summary>AD account the host agent impersonates.</summary>
    public string AdUser     { get; set; } = "CALBETEC\\LabPortalSrv";

    /// <summary>Notify the owner this many days before the end of the lab.</summary>
    public int    ExpiryNoticeDays { get; set; } = 10;

    /// <summary>Free space below this value triggers an alert.</summary>
    public double DiskAlertFreeGb { get; set; } = 80;
    /// <summary>
    /// The settings copy duplicates this array, so edits to the copy leave the live list untouched.
    /// </summary>
    public string[] AdminEmails        { get; set; } = Array.Empty<string>();
    public bool MailExpiryEnabled      { get; set; } = true;
    public bool MailDiskAlertEnabled   { get; set; } = true;
    public bool MailNotifyOwners       { get; set; } = true;
    public bool MailNotifyAdmins       { get; set; } = true;
    public SmtpOptions Smtp { get; set; } = new();
    public GraphOptions Graph { get; set; } = new();
    /// <summary>
    /// Smtp.Enabled is required for both transports. SMTP then needs only a host. Graph needs
    /// tenant, client and sender. Credentials are not checked here.
    /// </summary>
    public bool MailReady => Smtp.Enabled &&
        (!Graph.IsGraph
            ? !string.IsNullOrWhiteSpace(Smtp.Host)
            : !string.IsNullOrWhiteSpace(Graph.TenantId) &&
              !string.IsNullOrWhiteSpace(Graph.ClientId) &&
              !string.IsNullOrWhiteSpace(Graph.Sender));

    /// <summary>Short description of the mail transport for the settings screen.</summary>
    public string MailTransportLabel => !Graph.IsGraph
        ? $"SMTP {Smtp.Host}:{Smtp.Port}"
        : "Microsoft Graph (" + (Graph.UsesCertificate ? "certificate" : "client secret") + ")";

    /// <summary>Minimum hours between two mails for the same problem on the same VM.</summary>
    public int    DiskAlertRepeatHours { get; set; } = 24;

    /// <summary>Lifetime created by the VM Request Wizard: a number of months...</summary>
    public int    DefaultDurationMonths { get; set; } = 1;

    /// <summary>One-click extension offered on the detail page.</summary>
    public int    DefaultExtendDays     { get; set; } = 30;

    public bool AutoDecomEnabled      { get; set; } = false;
    public int  DecomAfterExpiryDays  { get; set; } = 1;
    public int  DecomPurgeDays        { get; set; } = 30;
    public int  MissingDiskGraceDays  { get; set; } = 10;
    public int  HostStaleMinutes      { get; set; } = 2;
    public double MinVmDiskFreeGb     { get; set; } = 150;
    /// <summary>
    /// The notifier reads this through TrashRetentionDaysSafe, never directly.
    /// </summary>
    public int  TrashRetentionDays { get; set; } = 30;
    public int  JobTimeoutMinutes     { get; set; } = 120;
    public int  MassMissingHoldMinutes { get; set; } = 30;
    
    /// <summary>IANA or Windows time zone id shown in the portal.</summary>
    public string DisplayTimeZone  { get; set; } = PortalTime.DefaultZoneId;
    

    /// <summary>Public URL users start from, used in mail body text.</summary>
    public string PortalUrl            { get; set; } = "";

    /// <summary>Trash flow toggles (admin settings UI).</summary>
    public bool AutoTrashMissingEnabled { get; set; } = true;

    /// <summary>Auto-purge after retention; when false, Trash is kept until disk is under minimum.</summary>
    public bool AutoPurgeTrashEnabled  { get; set; } = true;
    public bool AutoFillDurationEnabled { get; set; } = true;
    public bool AutoFillOwnerEnabled   { get; set; } = true;
    public bool MailTrashEnabled       { get; set; } = true;
    public bool MailMassMissingEnabled { get; set; } = true;
    /// <summary>Experimental: automatically power down and move to Trash.</summary>
    public bool ShutdownOnDecom { get; set; } = true;

    /// <summary>
    /// When true (default), automatic shutdown waits until the owner was e-mailed
    /// about the upcoming decommission.
    /// </summary>
    public bool RequireOwnerNoticeBeforeDecom { get; set; } = true;
    public bool MailShutdownEnabled    { get; set; } = true;
    public bool MailPurgeWarningEnabled { get; set; } = true;

    public int PurgeWarningDays { get; set; } = 3;
    public bool MailRestoreEnabled     { get; set; } = true;
    public bool MailHostDownEnabled    { get; set; } = true;
    public int HostDownMinutes         { get; set; } = 15;

    /// <summary>
    /// Single daily e-mail to the admins listing running VMs whose Notes block is
    /// incomplete. Independent of the Incomplete Notes test itself: the test always
    /// runs, this only controls whether the mail goes out.
    /// </summary>
    public bool MailNotesDigestEnabled { get; set; } = true;

    /// <summary>Values above that fall back to their defaults when not positive.</summary>
    public int PurgeWarningDaysSafe       => Positive(PurgeWarningDays, 3);
    public int HostDownMinutesSafe        => Positive(HostDownMinutes, 15);
    public int TrashRetentionDaysSafe     => Positive(TrashRetentionDays, 30);
    public int JobTimeoutMinutesSafe      => Positive(JobTimeoutMinutes, 120);
    public int MassMissingHoldMinutesSafe => Positive(MassMissingHoldMinutes, 30);
    public int ExpiryNoticeDaysSafe       => Positive(ExpiryNoticeDays, 10);
    public int DiskAlertRepeatHoursSafe   => Positive(DiskAlertRepeatHours, 24);
    public int DefaultDurationMonthsSafe  => Positive(DefaultDurationMonths, 1);
    public int DefaultExtendDaysSafe      => Positive(DefaultExtendDays, 30);
    public int DecomAfterExpiryDaysSafe   => Positive(DecomAfterExpiryDays, 1);
    public int DecomPurgeDaysSafe         => Positive(DecomPurgeDays, 30);
    public int MissingDiskGraceDaysSafe   => Positive(MissingDiskGraceDays, 10);
    public int HostStaleMinutesSafe       => Positive(HostStaleMinutes, 2);
    /// <summary>
    /// Values that are not above zero, including NaN, give the default.
    /// </summary>
    public double DiskAlertFreeGbSafe     => DiskAlertFreeGb > 0 ? DiskAlertFreeGb : 80;
    public double MinVmDiskFreeGbSafe     => MinVmDiskFreeGb > 0 ? MinVmDiskFreeGb : 150;

    /// <summary>
    /// Only values of at least 1 pass through. There is no upper bound.
    /// </summary>
    private static int Positive(int value, int fallback) => value <= 0 ? fallback : value;
}

/// <summary>Outbound SMTP, so we do not depend on Windows Authentication for mail.</summary>
public sealed class SmtpOptions
{
    public bool   Enabled               { get; set; } = false;
    public string Host                  { get; set; } = "";
    public int    Port                  { get; set; } = 25;
    public string From                  { get; set; } = "lab-portal@calbetec.example";
    public string? User                 { get; set; }          // empty = anonymous relay
    public string? Password             { get; set; }
    public bool   UseSsl                { get; set; } = false;
    public bool   UseDefaultCredentials { get; set; } = false;
    public int    TimeoutSeconds        { get; set; } = 20;
}

/// <summary>How the lab delivers e-mail: classic SMTP or Microsoft Graph.</summary>
public sealed class GraphOptions
{
    /// <summary>
    /// Transport and Auth are compared ignoring case. Any Transport other than "Graph" means SMTP.
    /// Any Auth other than "Certificate" counts as client secret.
    /// </summary>
    public const string TransportSmtp  = "Smtp";
    public const string TransportGraph = "Graph";

    public const string AuthSecret      = "Secret";
    public const string AuthCertificate = "Certificate";

    public string ClientSecret { get; set; }
    public string Transport { get; set; } = TransportSmtp;
    public string TenantId { get; set; } = "";
    public string ClientId { get; set; } = "";
    public string Sender { get; set; } = "";
    public string Auth { get; set; } = AuthSecret;
    public string SecretExpires { get; set; } = "";
    public string CertThumbprint { get; set; } = "";
    public bool SaveToSentItems { get; set; } = true;
    public string AuthorityHost { get; set; } = "https://login.microsoftonline.com";
    public string ApiBase { get; set; } = "https://graph.microsoft.com";

    public bool IsGraph => TransportGraph.Equals(Transport, StringComparison.OrdinalIgnoreCase);
    public bool UsesCertificate => AuthCertificate.Equals(Auth, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A member-wise copy is enough because every member is a string or bool, so the copy shares
    /// nothing mutable.
    /// </summary>
    public GraphOptions Clone() => (GraphOptions)MemberwiseClone();
}
#endregion
#region Copying options (used by the settings editor)

/// <summary>
/// Shallow copies of the options so an editor can validate changes before it
/// publishes them. Kept next to the settings because both files already know
/// every property.
/// </summary>
public static class LabOptionsCopy
{
    /// <summary>
    /// Every settable property must be listed here, or the copy silently keeps its default.
    /// Computed members such as MailReady and the Safe values follow from the copied fields. Arrays
    /// are copied, and null arrays become empty. Smtp is rebuilt field by field, so src.Smtp must
    /// not be null. A null src.Graph gives default Graph options.
    /// </summary>
    public static LabOptions Clone(LabOptions src) => new()
    {
        NetBios = src.NetBios, Domain = src.Domain, Ou = src.Ou, JoinDomain = src.JoinDomain,
        DevUserSam = src.DevUserSam, DevUserUpn = src.DevUserUpn, DevIsAdmin = src.DevIsAdmin,
        DevIgnoreAccounts = (src.DevIgnoreAccounts ?? Array.Empty<string>()).ToArray(),
        SimulateHostAgent = src.SimulateHostAgent,
        MaxVmsPerUser = src.MaxVmsPerUser, AdminGroup = src.AdminGroup, UserGroup = src.UserGroup,
        AdUser = src.AdUser, AdPassword = src.AdPassword, RequireWindowsAuth = src.RequireWindowsAuth,
        ExpiryNoticeDays = src.ExpiryNoticeDays, DiskAlertFreeGb = src.DiskAlertFreeGb,
        AdminEmails = (src.AdminEmails ?? Array.Empty<string>()).ToArray(),
        MailExpiryEnabled = src.MailExpiryEnabled, MailDiskAlertEnabled = src.MailDiskAlertEnabled,
        MailNotifyOwners = src.MailNotifyOwners, MailNotifyAdmins = src.MailNotifyAdmins,
        DiskAlertRepeatHours = src.DiskAlertRepeatHours,
        DefaultDurationMonths = src.DefaultDurationMonths, DefaultExtendDays = src.DefaultExtendDays,
        DecomAfterExpiryDays = src.DecomAfterExpiryDays, DecomPurgeDays = src.DecomPurgeDays,
        MissingDiskGraceDays = src.MissingDiskGraceDays, HostStaleMinutes = src.HostStaleMinutes,
        MinVmDiskFreeGb = src.MinVmDiskFreeGb, TrashRetentionDays = src.TrashRetentionDays,
        JobTimeoutMinutes = src.JobTimeoutMinutes, MassMissingHoldMinutes = src.MassMissingHoldMinutes,
        DisplayTimeZone = src.DisplayTimeZone, PortalUrl = src.PortalUrl,
        AutoDecomEnabled = src.AutoDecomEnabled, AutoTrashMissingEnabled = src.AutoTrashMissingEnabled,
        AutoPurgeTrashEnabled = src.AutoPurgeTrashEnabled, AutoFillDurationEnabled = src.AutoFillDurationEnabled,
        AutoFillOwnerEnabled = src.AutoFillOwnerEnabled, MailTrashEnabled = src.MailTrashEnabled,
        MailMassMissingEnabled = src.MailMassMissingEnabled, ShutdownOnDecom = src.ShutdownOnDecom,
        RequireOwnerNoticeBeforeDecom = src.RequireOwnerNoticeBeforeDecom,
        MailShutdownEnabled = src.MailShutdownEnabled, MailPurgeWarningEnabled = src.MailPurgeWarningEnabled,
        PurgeWarningDays = src.PurgeWarningDays, MailRestoreEnabled = src.MailRestoreEnabled,
        MailHostDownEnabled = src.MailHostDownEnabled, HostDownMinutes = src.HostDownMinutes,
        MailNotesDigestEnabled = src.MailNotesDigestEnabled,
        Smtp = new SmtpOptions
        {
            Enabled = src.Smtp.Enabled, Host = src.Smtp.Host, Port = src.Smtp.Port,
            From = src.Smtp.From, User = src.Smtp.User, Password = src.Smtp.Password,
            UseSsl = src.Smtp.UseSsl, UseDefaultCredentials = src.Smtp.UseDefaultCredentials,
            TimeoutSeconds = src.Smtp.TimeoutSeconds
        },
        Graph = (src.Graph ?? new GraphOptions()).Clone()
    };
}
#endregion
