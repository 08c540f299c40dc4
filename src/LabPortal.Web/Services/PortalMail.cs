using LabPortal.Core;
using LabPortal.Data;

using System.Net.Mail;

using Microsoft.EntityFrameworkCore;

namespace LabPortal.Web.Services;

public static class PortalMail
{
    /// <summary>
    /// Adds a failed send as an audit entry; the caller saves it.
    /// </summary>
    public static void LogFailure(LabPortalDbContext db, string subject, string error)
    {
        var details = subject + " - " + error;
        db.AuditLogs.Add(new AuditLog
        {
            Actor = "portal",
            Action = "MailFailed",
            ObjectType = "Mail",
            ObjectId = "smtp",
            Details = details.Length > 2000 ? details.Substring(0, 2000) : details
        });
    }

    /// <summary>
    /// The configured admin addresses, trimmed and without duplicates.
    /// </summary>
    public static Task<List<string>> AdminAddressesAsync(LabPortalDbContext db, LabOptions o, CancellationToken ct) =>
        Task.FromResult((o.AdminEmails ?? Array.Empty<string>())
            .Where(x => !string.IsNullOrWhiteSpace(x) && x.Contains('@', StringComparison.Ordinal))
            .Select(x => x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList());

    /// <summary>
    /// True if the value parses as a mail address whose host contains a dot. One bad
    /// recipient can fail a whole send, so such addresses are left out instead.
    /// </summary>
    public static bool LooksLikeEmail(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        try
        {
            var a = new MailAddress(value.Trim());
            // "user@localhost" is rejected because its host has no dot. An unparsable value throws
            // in MailAddress and yields false.
            return a.Host.Contains('.', StringComparison.Ordinal);
        }
        catch { return false; }
    }
}
