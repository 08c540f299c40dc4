/*
 * Holds the portal's effective LabOptions, built by cloning the file-bound options and overlaying
 * the single database settings row (Id 1), whose JSON payload is a StoredSettings. LoadAsync reads
 * that row. SaveAsync merges admin edits into it, encrypts newly supplied secrets, writes it back,
 * rebuilds the in-memory options and logs a readable list of changes. Both paths go through Apply,
 * which restarts from the file values each time, so a value no longer stored falls back to the
 * file. Apply runs under _gate and publishes a new object, and until LoadAsync has run, Current
 * carries only the file options.
 */
using System.Reflection;
using System.Text.Json;
using LabPortal.Core;
using LabPortal.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace LabPortal.Web.Services;

public sealed class AppSettings
{
    /// <summary>
    /// File-bound options. Apply clones its Value each time to use as the base layer, so that
    /// object is not written to here.
    /// </summary>
    private readonly IOptions<LabOptions> _file;
    private readonly IServiceScopeFactory _scopes;
    /// <summary>
    /// Orders the swap of _current in Apply against reads through Current and the snapshot taken in
    /// SaveAsync.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Apply replaces this with a newly built object rather than editing the published one.
    /// </summary>
    private LabOptions _current;

    public AppSettings(IOptions<LabOptions> file, IServiceScopeFactory scopes)
    {
        _file = file;
        _scopes = scopes;
        // Cloned so later overlays never write into the object that IOptions returns.
        _current = LabOptionsCopy.Clone(file.Value);
    }

    public LabOptions Current
    {
        // The lock only orders this read against Apply's swap. The returned object is the live
        // snapshot, so any change made to it would be seen by every other caller until the next
        // Apply.
        get { lock (_gate) return _current; }
    }

    /// <summary>
    /// Set by Apply from the row's audit columns. Both this and UpdatedBy are null when no settings
    /// row exists.
    /// </summary>
    public DateTime? UpdatedUtc { get; private set; }
    public string? UpdatedBy { get; private set; }
    /// <summary>
    /// These three flags are reset by Apply and become true only when a stored secret decrypts to a
    /// non-empty value. They report that a secret is present without exposing it.
    /// </summary>
    public bool HasAdPassword { get; private set; }
    public bool HasSmtpPassword { get; private set; }
    public bool HasGraphSecret { get; private set; }

    /// <summary>
    /// Resolves the DbContext from a fresh scope and reads the row without tracking. A missing row
    /// leaves file options plus the AD user default.
    /// </summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<LabPortalDbContext>();
        var row = await db.PortalSettings.AsNoTracking().FirstOrDefaultAsync(x => x.Id == 1, ct);
        lock (_gate) Apply(row);
    }

    /// <summary>
    /// Persists the merged payload, then refreshes Current and audits the differences. A null or
    /// whitespace secret argument keeps the stored ciphertext. The actor goes to both UpdatedBy and
    /// the admin log.
    /// </summary>
    public async Task SaveAsync(StoredSettings incoming, string? adPassword, string? smtpPassword, string actor, CancellationToken ct = default)
    {
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<LabPortalDbContext>();
        // This is a tracked read, so the new Payload set below is written by SaveChangesAsync.
        var row = await db.PortalSettings.FirstOrDefaultAsync(x => x.Id == 1, ct);
        StoredSettings stored;
        if (row == null)
        {
            // On the first save, incoming becomes the payload as is. GraphSecretPlain is
            // JsonIgnore, so it never reaches the JSON.
            stored = incoming;
            row = new PortalSettings { Id = 1 };
            db.PortalSettings.Add(row);
        }
        else
        {
            // Starting from the stored payload preserves the protected secret fields, which the
            // copy below leaves alone. A payload that deserializes to null falls back to incoming.
            stored = JsonSerializer.Deserialize<StoredSettings>(row.Payload) ?? incoming;
            // Apply only the incoming non-secret fields on top of the existing payload.
            stored.NetBios = incoming.NetBios;
            stored.Domain = incoming.Domain;
            stored.AdminGroup = incoming.AdminGroup;
            stored.UserGroup = incoming.UserGroup;
            stored.AdUser = incoming.AdUser;
            stored.AdminEmails = incoming.AdminEmails;
            stored.SmtpEnabled = incoming.SmtpEnabled;
            stored.SmtpHost = incoming.SmtpHost;
            stored.SmtpPort = incoming.SmtpPort;
            stored.SmtpFrom = incoming.SmtpFrom;
            stored.SmtpUser = incoming.SmtpUser;
            stored.SmtpUseSsl = incoming.SmtpUseSsl;
            stored.SmtpTimeoutSeconds = incoming.SmtpTimeoutSeconds;
            stored.MailExpiryEnabled = incoming.MailExpiryEnabled;
            stored.MailDiskAlertEnabled = incoming.MailDiskAlertEnabled;
            stored.MailNotifyOwners = incoming.MailNotifyOwners;
            stored.MailNotifyAdmins = incoming.MailNotifyAdmins;
            stored.ExpiryNoticeDays = incoming.ExpiryNoticeDays;
            stored.DiskAlertFreeGb = incoming.DiskAlertFreeGb;
            stored.DiskAlertRepeatHours = incoming.DiskAlertRepeatHours;
            stored.DefaultDurationMonths = incoming.DefaultDurationMonths;
            stored.DefaultExtendDays = incoming.DefaultExtendDays;
            stored.DecomAfterExpiryDays = incoming.DecomAfterExpiryDays;
            stored.DecomPurgeDays = incoming.DecomPurgeDays;
            stored.MissingDiskGraceDays = incoming.MissingDiskGraceDays;
            stored.HostStaleMinutes = incoming.HostStaleMinutes;
            stored.MinVmDiskFreeGb = incoming.MinVmDiskFreeGb;
            stored.TrashRetentionDays = incoming.TrashRetentionDays;
            stored.JobTimeoutMinutes = incoming.JobTimeoutMinutes;
            stored.MassMissingHoldMinutes = incoming.MassMissingHoldMinutes;
            stored.DisplayTimeZone = incoming.DisplayTimeZone;
            stored.PortalUrl = incoming.PortalUrl;
            stored.AutoDecomEnabled = incoming.AutoDecomEnabled;
            stored.AutoTrashMissingEnabled = incoming.AutoTrashMissingEnabled;
            stored.AutoPurgeTrashEnabled = incoming.AutoPurgeTrashEnabled;
            stored.AutoFillDurationEnabled = incoming.AutoFillDurationEnabled;
            stored.AutoFillOwnerEnabled = incoming.AutoFillOwnerEnabled;
            stored.MailTrashEnabled = incoming.MailTrashEnabled;
            stored.MailMassMissingEnabled = incoming.MailMassMissingEnabled;
            stored.ShutdownOnDecom = incoming.ShutdownOnDecom;
            stored.RequireOwnerNoticeBeforeDecom = incoming.RequireOwnerNoticeBeforeDecom;
            stored.MailShutdownEnabled = incoming.MailShutdownEnabled;
            stored.MailPurgeWarningEnabled = incoming.MailPurgeWarningEnabled;
            stored.PurgeWarningDays = incoming.PurgeWarningDays;
            stored.MailRestoreEnabled = incoming.MailRestoreEnabled;
            stored.MailHostDownEnabled = incoming.MailHostDownEnabled;
            stored.HostDownMinutes = incoming.HostDownMinutes;
            stored.MailNotesDigestEnabled = incoming.MailNotesDigestEnabled;
            stored.MailTransport = incoming.MailTransport;
            stored.GraphTenantId = incoming.GraphTenantId;
            stored.GraphClientId = incoming.GraphClientId;
            stored.GraphSender = incoming.GraphSender;
            stored.GraphAuth = incoming.GraphAuth;
            stored.GraphSecretExpires = incoming.GraphSecretExpires;
            stored.GraphCertThumbprint = incoming.GraphCertThumbprint;
            stored.GraphSaveToSentItems = incoming.GraphSaveToSentItems;
        }

        // Passwords: only overwritten when a new (non-blank) value is supplied.
        if (!string.IsNullOrWhiteSpace(incoming.GraphSecretPlain))
            stored.GraphSecretProtected = SecretProtect.Protect(incoming.GraphSecretPlain.Trim());
        if (!string.IsNullOrWhiteSpace(adPassword))
            stored.AdPasswordProtected = SecretProtect.Protect(adPassword.Trim());
        if (!string.IsNullOrWhiteSpace(smtpPassword))
            stored.SmtpPasswordProtected = SecretProtect.Protect(smtpPassword.Trim());


        // Only the protected Base64 forms of the secrets are serialized here.
        row.Payload = JsonSerializer.Serialize(stored);
        row.UpdatedUtc = DateTime.UtcNow;
        row.UpdatedBy = actor;
        // The row is persisted before memory is refreshed, so a failed save throws before Current
        // changes.
        await db.SaveChangesAsync(ct);

        LabOptions before;
        LabOptions after;
        lock (_gate)
        {
            // Cloned under the lock so the diff compares against the values that were live until
            // this save.
            before = LabOptionsCopy.Clone(_current);
            Apply(row);
            after = _current;
        }

        // Cleared after every save, whether or not any AD field changed.
        WindowsAccess.ClearCache();

        // Secret changes come from the raw inputs because DescribeChanges skips secret properties.
        // For example, a new port plus an AD password gives "Smtp.Port: 25 -> 587; AD bind
        // password changed".
        var changes = DescribeChanges(before, after);
        if (!string.IsNullOrWhiteSpace(adPassword)) changes.Add("AD bind password changed");
        if (!string.IsNullOrWhiteSpace(smtpPassword)) changes.Add("SMTP password changed");
        if (!string.IsNullOrWhiteSpace(incoming.GraphSecretPlain)) changes.Add("Graph client secret changed");
        // A save with no differences writes no log entry. The entry is saved through the same
        // context with a second SaveChangesAsync.
        if (changes.Count > 0)
        {
            AdminLog.Add(db, actor, AdminLog.Settings, "portal", "SettingsChanged", string.Join("; ", changes));
            await db.SaveChangesAsync(ct);
        }
    }

    /// <summary>
    /// Uses reflection to walk the public properties that are both readable and writable, listing
    /// each whose rendered value differs as "prefix+Name: old -&gt; new". SmtpOptions and
    /// GraphOptions properties are recursed with "Name." as the prefix.
    /// </summary>
    private static List<string> DescribeChanges(LabOptions a, LabOptions b)
    {
        var changes = new List<string>();
        void Compare(object x, object y, string prefix)
        {
            foreach (var prop in x.GetType().GetProperties().Where(p => p.CanRead && p.CanWrite))
            {
                // Matched by name at every level, so Smtp.Password and Graph.ClientSecret are
                // skipped as well.
                if (prop.Name is "AdPassword" or "Password" or "ClientSecret") continue; // never list secrets
                var type = prop.PropertyType;
                if (type == typeof(SmtpOptions) || type == typeof(GraphOptions))
                {
                    var sx = prop.GetValue(x);
                    var sy = prop.GetValue(y);
                    Compare(sx!, sy!, $"{prop.Name}.");
                    continue;
                }
                // Only primitives, strings, doubles and string arrays are compared. Any other
                // property type, including a nullable value type, is passed over.
                if (!(type.IsPrimitive || type == typeof(string) || type == typeof(double) || type == typeof(string[]))) continue;
                var va = Show(prop.GetValue(x));
                var vb = Show(prop.GetValue(y));
                // Comparing rendered text makes arrays compare by content: two separate arrays
                // holding "a" and "b" both show as "a, b".
                if (!string.Equals(va, vb, StringComparison.Ordinal))
                    changes.Add($"{prefix}{prop.Name}: {va} -> {vb}");
            }
        }
        Compare(a, b, "");
        return changes;
    }

    /// <summary>
    /// Renders null and empty arrays as "-" and joins array items with ", ". Other values use
    /// invariant culture, so 2.5 shows as "2.5" whatever the server locale.
    /// </summary>
    internal static string Show(object? v) => v switch { null => "-", string[] arr => arr.Length == 0 ? "-" : string.Join(", ", arr), _ => Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) ?? "-" };

    /// <summary>
    /// Clones the file options, overlays the row's payload if there is one, fills the AD user
    /// default, publishes the result and reconfigures PortalTime. Both callers hold _gate while it
    /// runs. The flags are reset first, so an absent or undecryptable secret reads as missing.
    /// </summary>
    private void Apply(PortalSettings? row)
    {
        var effective = LabOptionsCopy.Clone(_file.Value);
        HasAdPassword = false;
        HasSmtpPassword = false;
        HasGraphSecret = false;
        UpdatedUtc = row?.UpdatedUtc;
        UpdatedBy = row?.UpdatedBy;

        if (row != null)
        {
            var stored = JsonSerializer.Deserialize<StoredSettings>(row.Payload);
            if (stored != null) Overlay(effective, stored);
        }

        // Safe defaults so GUI never wipes critical AD bind user.
        if (string.IsNullOrWhiteSpace(effective.AdUser))
            effective.AdUser = "CORP\\LabPortalSrv";

        _current = effective;
        // Runs on every Apply, so display times follow the effective zone, including the file
        // value when no row exists.
        PortalTime.Configure(effective.DisplayTimeZone);
    }

    /// <summary>
    /// Copies a stored value over the file value only when it is meaningful: blank strings, null
    /// flags and zero or negative numbers keep the file value. For example, SmtpPort 0 leaves the
    /// file port, while 587 replaces it.
    /// </summary>
    private void Overlay(LabOptions o, StoredSettings s)
    {
        if (!string.IsNullOrWhiteSpace(s.NetBios)) o.NetBios = s.NetBios.Trim();
        if (!string.IsNullOrWhiteSpace(s.Domain)) o.Domain = s.Domain.Trim();
        if (!string.IsNullOrWhiteSpace(s.AdminGroup)) o.AdminGroup = s.AdminGroup.Trim();
        if (!string.IsNullOrWhiteSpace(s.UserGroup)) o.UserGroup = s.UserGroup.Trim();
        
        if (!string.IsNullOrWhiteSpace(s.AdUser)) o.AdUser = s.AdUser.Trim();
        // Blank entries are dropped and the rest trimmed. A null or empty stored array keeps the
        // file list.
        if (s.AdminEmails is { Length: > 0 }) o.AdminEmails = s.AdminEmails.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).ToArray();
        if (s.SmtpEnabled is { } sm) o.Smtp.Enabled = sm;
        if (!string.IsNullOrWhiteSpace(s.SmtpHost)) o.Smtp.Host = s.SmtpHost.Trim();
        if (s.SmtpPort is > 0) o.Smtp.Port = s.SmtpPort.Value;
        if (!string.IsNullOrWhiteSpace(s.SmtpFrom)) o.Smtp.From = s.SmtpFrom.Trim();
        // Unlike the host, any non-null user overrides the file value, even an empty one, so the
        // SMTP user can be cleared.
        if (s.SmtpUser != null) o.Smtp.User = s.SmtpUser.Trim();
        if (s.SmtpUseSsl is { } ssl) o.Smtp.UseSsl = ssl;
        if (s.SmtpTimeoutSeconds is > 0) o.Smtp.TimeoutSeconds = s.SmtpTimeoutSeconds.Value;
        if (s.MailExpiryEnabled is { } me) o.MailExpiryEnabled = me;
        if (s.MailDiskAlertEnabled is { } md) o.MailDiskAlertEnabled = md;
        if (s.MailNotifyOwners is { } mo) o.MailNotifyOwners = mo;
        if (s.MailNotifyAdmins is { } ma) o.MailNotifyAdmins = ma;
        if (s.ExpiryNoticeDays is > 0) o.ExpiryNoticeDays = s.ExpiryNoticeDays.Value;
        if (s.DiskAlertFreeGb is > 0) o.DiskAlertFreeGb = s.DiskAlertFreeGb.Value;
        if (s.DiskAlertRepeatHours is > 0) o.DiskAlertRepeatHours = s.DiskAlertRepeatHours.Value;
        if (s.DefaultDurationMonths is > 0) o.DefaultDurationMonths = s.DefaultDurationMonths.Value;
        if (s.DefaultExtendDays is > 0) o.DefaultExtendDays = s.DefaultExtendDays.Value;
        if (s.DecomAfterExpiryDays is > 0) o.DecomAfterExpiryDays = s.DecomAfterExpiryDays.Value;
        if (s.DecomPurgeDays is > 0) o.DecomPurgeDays = s.DecomPurgeDays.Value;
        if (s.MissingDiskGraceDays is > 0) o.MissingDiskGraceDays = s.MissingDiskGraceDays.Value;
        if (s.HostStaleMinutes is > 0) o.HostStaleMinutes = s.HostStaleMinutes.Value;
        if (s.MinVmDiskFreeGb is > 0) o.MinVmDiskFreeGb = s.MinVmDiskFreeGb.Value;
        if (s.TrashRetentionDays is > 0) o.TrashRetentionDays = s.TrashRetentionDays.Value;
        if (s.JobTimeoutMinutes is > 0) o.JobTimeoutMinutes = s.JobTimeoutMinutes.Value;
        if (s.MassMissingHoldMinutes is > 0) o.MassMissingHoldMinutes = s.MassMissingHoldMinutes.Value;
        // Accepted only when PortalTime recognises the zone, so an unknown name keeps the file
        // value.
        if (PortalTime.TryFind(s.DisplayTimeZone) != null) o.DisplayTimeZone = s.DisplayTimeZone!.Trim();
        // When Normalize returns null, the URL becomes an empty string rather than falling back to
        // the file value.
        if (s.PortalUrl != null) o.PortalUrl = MailLinks.Normalize(s.PortalUrl) ?? "";
        if (s.AutoDecomEnabled is { } ade) o.AutoDecomEnabled = ade;
        if (s.AutoTrashMissingEnabled is { } atm) o.AutoTrashMissingEnabled = atm;
        if (s.AutoPurgeTrashEnabled is { } apt) o.AutoPurgeTrashEnabled = apt;
        if (s.AutoFillDurationEnabled is { } afd) o.AutoFillDurationEnabled = afd;
        if (s.AutoFillOwnerEnabled is { } afo) o.AutoFillOwnerEnabled = afo;
        if (s.MailTrashEnabled is { } mte) o.MailTrashEnabled = mte;
        if (s.MailMassMissingEnabled is { } mmm) o.MailMassMissingEnabled = mmm;
        if (s.ShutdownOnDecom is { } sod) o.ShutdownOnDecom = sod;
        if (s.RequireOwnerNoticeBeforeDecom is { } rnd) o.RequireOwnerNoticeBeforeDecom = rnd;
        if (s.MailShutdownEnabled is { } mse) o.MailShutdownEnabled = mse;
        if (s.MailPurgeWarningEnabled is { } mpw) o.MailPurgeWarningEnabled = mpw;
        if (s.PurgeWarningDays is > 0) o.PurgeWarningDays = s.PurgeWarningDays.Value;
        if (s.MailRestoreEnabled is { } mre) o.MailRestoreEnabled = mre;
        if (s.MailHostDownEnabled is { } mhd) o.MailHostDownEnabled = mhd;
        if (s.HostDownMinutes is > 0) o.HostDownMinutes = s.HostDownMinutes.Value;
        if (s.MailNotesDigestEnabled is { } mnd) o.MailNotesDigestEnabled = mnd;
        // Only the two known transport names are taken. Anything else keeps the file transport.
        if (s.MailTransport is GraphOptions.TransportSmtp or GraphOptions.TransportGraph) o.Graph.Transport = s.MailTransport;
        // Non-null values, even empty ones, replace the file values for these Graph fields.
        if (s.GraphTenantId != null) o.Graph.TenantId = s.GraphTenantId.Trim();
        if (s.GraphClientId != null) o.Graph.ClientId = s.GraphClientId.Trim();
        if (s.GraphSender != null) o.Graph.Sender = s.GraphSender.Trim();
        if (s.GraphAuth is GraphOptions.AuthSecret or GraphOptions.AuthCertificate) o.Graph.Auth = s.GraphAuth;
        if (s.GraphSecretExpires != null) o.Graph.SecretExpires = s.GraphSecretExpires.Trim();
        if (s.GraphCertThumbprint != null) o.Graph.CertThumbprint = GraphCertificates.CleanThumbprint(s.GraphCertThumbprint);
        if (s.GraphSaveToSentItems is { } sts) o.Graph.SaveToSentItems = sts;
        // A blob that fails to decrypt yields null, which replaces the file secret and leaves
        // HasGraphSecret false.
        if (!string.IsNullOrWhiteSpace(s.GraphSecretProtected))
        {
            o.Graph.ClientSecret = SecretProtect.Unprotect(s.GraphSecretProtected);
            HasGraphSecret = !string.IsNullOrEmpty(o.Graph.ClientSecret);
        }

        if (!string.IsNullOrWhiteSpace(s.AdPasswordProtected))
        {
            o.AdPassword = SecretProtect.Unprotect(s.AdPasswordProtected!);
            HasAdPassword = !string.IsNullOrEmpty(o.AdPassword);
        }

        if (!string.IsNullOrWhiteSpace(s.SmtpPasswordProtected))
        {
            o.Smtp.Password = SecretProtect.Unprotect(s.SmtpPasswordProtected!);
            HasSmtpPassword = !string.IsNullOrEmpty(o.Smtp.Password);
        }
    }
}
