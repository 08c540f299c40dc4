/*
 * Queues an AuditLog row about one machine on the given context, with object type "VM" and the
 * machine's id in invariant-culture digits. It only adds the row, so it is written when the caller
 * saves the context. Clip trims actor and action to 64 characters and details to 2000, and
 * AdminLog reuses it.
 */
using System.Globalization;
using LabPortal.Core;
using LabPortal.Data;

namespace LabPortal.Web.Services;

// Audit entries about a specific machine.
public static class VmLog
{
    // Action names of the lifecycle entries.
    public const string Missing = "Missing";
    public const string Decom = "Decom";
    public const string Job = "Job";
    public const string DiskCheck = "DiskCheck";
    public const string DiskDelete = "DiskDelete";
    public const string Removed = "Removed";
    public const string Reinstate = "Reinstate";
    public const string Reappeared = "Reappeared";
    public const string Trash = "Trash";
    public const string TrashPurge = "TrashPurge";
    public const string PurgeRequested = "PurgeRequested";
    public const string Restored = "Restored";
    public const string RestoreRequested = "RestoreRequested";

    public static void Add(LabPortalDbContext db, VirtualMachine vm, string? actor, string action, string? details)
    {
        // A machine whose Id is still 0 gets no entry, so no row carries ObjectId "0".
        if (vm.Id == 0) return;
        db.AuditLogs.Add(new AuditLog
        {
            Actor = Clip(actor, 64) ?? "portal",
            Action = Clip(action, 64) ?? "Action",
            ObjectType = "VM",
            ObjectId = vm.Id.ToString(CultureInfo.InvariantCulture),
            Details = Clip(details, 2000),
        });
    }

    /// <summary>
    /// Null and empty values come back unchanged, which lets Add's fallbacks replace them; longer
    /// text is cut, e.g. 70 characters with max 64 keeps the first 64.
    /// </summary>
    internal static string? Clip(string? value, int max) =>
        string.IsNullOrEmpty(value) || value.Length <= max ? value : value[..max];
}
