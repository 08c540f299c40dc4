using LabPortal.Core;
using LabPortal.Data;

namespace LabPortal.Web.Services;

// Audit entries for portal activity that is not about a specific machine
// user, host, mail, settings.
public static class AdminLog
{
    public const string Settings = "Settings";
    public const string Host = "Host";
    public const string User = "User";
    public const string Mail = "Mail";

    public static void Add(LabPortalDbContext db, string? actor, string objectType, string objectId, string action, string? details)
    {
        // Actor, action and id are cut to 64 characters and details to 2000. A blank or whitespace
        // actor is stored as "portal" and a null id as empty.
        db.AuditLogs.Add(new AuditLog
        {
            Actor = VmLog.Clip(string.IsNullOrWhiteSpace(actor) ? "portal" : actor!, 64)!,
            Action = VmLog.Clip(action, 64)!,
            ObjectType = objectType,
            ObjectId = VmLog.Clip(objectId, 64) ?? "",
            Details = VmLog.Clip(details, 2000),
        });
    }
}
