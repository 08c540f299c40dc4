/*
 * Builds the VM list page and its bulk-edit actions. OnGetAsync loads every non-removed VM, or
 * only the caller's own when they are not an admin. From that full set it computes summary counts
 * and dropdown values, then narrows the list by owner, host, name text and a view filter. The post
 * handlers pass the selected ids to VmDuration, store its result or the exception message in
 * TempData, and redirect back with the same filter values so the list reloads as it was.
 */
using LabPortal.Core;
using LabPortal.Data;
using LabPortal.Web.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace LabPortal.Web.Pages;

/// <summary>
/// Home lists lab VMs; admins see all, everyone else only their own.
/// </summary>
public class IndexModel : PageModel
{
    private readonly LabPortalDbContext _db;
    private readonly ActorAccessor _actor;
    private readonly AppSettings _settings;
    private readonly VmDuration _duration;

    public IndexModel(LabPortalDbContext db, ActorAccessor actor, AppSettings settings, VmDuration duration)
    {
        _db = db;
        _actor = actor;
        _settings = settings;
        _duration = duration;
        Filter = "all";
        OwnerFilter = "";
        HostFilter = "";
        Query = "";
        Vms = new List<VirtualMachine>();
        Owners = new List<string>();
        Hosts = new List<string>();
        NoticeDays = 10;
        DefaultUntil = DateOnly.FromDateTime(DateTime.UtcNow.AddDays(30)).ToString("yyyy-MM-dd");
    }

    public Actor Me => _actor.Current;

    public string Filter { get; private set; }

    public string OwnerFilter { get; private set; }

    public string HostFilter { get; private set; }

    public string Query { get; private set; }

    public List<VirtualMachine> Vms { get; private set; }

    public List<string> Owners { get; private set; }

    public List<string> Hosts { get; private set; }

    public int Total { get; private set; }

    public int Missing { get; private set; }

    public int Warnings { get; private set; }

    public int Expiring { get; private set; }

    public int NoticeDays { get; private set; }

    public string DefaultUntil { get; private set; }

    public async Task OnGetAsync(string? filter, string? owner, string? host, string? q, CancellationToken ct)
    {
        // Filter is lower-cased so the switch below also matches "Warnings"; a blank value means
        // all.
        Filter = string.IsNullOrWhiteSpace(filter) ? "all" : filter.Trim().ToLowerInvariant();
        OwnerFilter = (owner ?? "").Trim();
        HostFilter = (host ?? "").Trim();
        Query = (q ?? "").Trim();

        var days = _settings.Current.ExpiryNoticeDaysSafe;
        NoticeDays = days;
        var cfg = _settings.Current;
        DefaultUntil = DateOnly.FromDateTime(DateTime.UtcNow.AddDays(cfg.DefaultExtendDaysSafe)).ToString("yyyy-MM-dd");

        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        // With 10 notice days and today the 1st, the cutoff is the 11th: a VM expiring on the 11th
        // counts as expiring, and one with no expiration date never does.
        var cutoff = today.AddDays(days);

        var baseQuery = _db.VirtualMachines
            .Include(v => v.Host)
            .Where(v => v.Status != "Removed")
            .AsQueryable();

        // Non-admins only see VMs whose owner email equals their UPN, ignoring case; VMs with no
        // owner are hidden from them.
        if (!Me.IsAdmin)
        {
            var email = Me.Upn.ToLower();
            baseQuery = baseQuery.Where(v =>
                v.OwnerEmail != null && v.OwnerEmail.ToLower() == email);
        }

        // Ordering by host, then VM name, fixes the list order, and the later in-memory filters
        // keep that order.
        var all = await baseQuery
            .OrderBy(v => v.Host.Hostname)
            .ThenBy(v => v.VmName)
            .ToListAsync(ct);

        // Counts come from the full visible set before the owner, host, text and view filters, so
        // the summary stays the same whatever the user picks.
        Total = all.Count;
        Missing = all.Count(v => v.MissingFromHost);
        Warnings = all.Count(v => v.HasPathWarning || v.HasNotesWarning);
        Expiring = all.Count(v => v.ExpirationDate is { } d && d <= cutoff);

        // Dropdown options also come from the unfiltered set; values that differ only in case
        // collapse to the first one seen.
        Owners = all
            .Select(v => v.OwnerEmail)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(s => s)
            .ToList();

        Hosts = all
            .Select(v => v.Host?.Hostname)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(s => s)
            .ToList();

        IEnumerable<VirtualMachine> matching = all;

        if (!string.IsNullOrEmpty(OwnerFilter))
        {
            // The owner value "-" selects VMs with no owner; any other value is an exact match
            // that ignores case.
            matching = OwnerFilter == "-"
                ? matching.Where(v => string.IsNullOrWhiteSpace(v.OwnerEmail))
                : matching.Where(v => string.Equals(v.OwnerEmail, OwnerFilter, StringComparison.OrdinalIgnoreCase));
        }

        if (!string.IsNullOrEmpty(HostFilter))
        {
            matching = matching.Where(v => string.Equals(v.Host?.Hostname, HostFilter, StringComparison.OrdinalIgnoreCase));
        }

        if (!string.IsNullOrEmpty(Query))
        {
            // Substring match on the VM name, ignoring case.
            matching = matching.Where(v => v.VmName.Contains(Query, StringComparison.OrdinalIgnoreCase));
        }

        switch (Filter)
        {
            case "warnings":
                Vms = matching.Where(v => v.HasPathWarning || v.HasNotesWarning).ToList();
                break;
            case "expiring":
                Vms = matching.Where(v => v.ExpirationDate is { } d && d <= cutoff).ToList();
                break;
            case "notes":
                Vms = matching.Where(v => v.HasNotesWarning).ToList();
                break;
            // An unknown filter value shows all matching VMs, while Filter keeps the text as
            // given.
            default:
                Vms = matching.ToList();
                break;
        }
    }

    public async Task<IActionResult> OnPostExtendAsync(int[] ids, string? until, string? filter, string? owner, string? host, string? q, CancellationToken ct)
    {
        // A missing or unparseable date stops before any change and reports an error.
        if (!DateOnly.TryParse(until, out var d))
        {
            TempData["Error"] = "Pick a valid date.";
            return RedirectToList(filter, owner, host, q);
        }

        try
        {
            // A null id array becomes empty; the returned text is shown as the success message.
            TempData["Ok"] = await _duration.ExtendAsync(ids ?? Array.Empty<int>(), d, ct);
        }
        catch (Exception ex)
        {
            // Any failure is reported through its message instead of an error page, and the
            // redirect still happens.
            TempData["Error"] = ex.Message;
        }

        return RedirectToList(filter, owner, host, q);
    }

    public async Task<IActionResult> OnPostSetOwnerAsync(int[] ids, string? value, string? filter, string? owner, string? host, string? q, CancellationToken ct)
    {
        try
        {
            // The value goes to SetOwnerAsync as given, including null.
            TempData["Ok"] = await _duration.SetOwnerAsync(ids ?? Array.Empty<int>(), value, ct);
        }
        catch (Exception ex)
        {
            TempData["Error"] = ex.Message;
        }

        return RedirectToList(filter, owner, host, q);
    }

    public async Task<IActionResult> OnPostSetDescriptionAsync(int[] ids, string? value, string? filter, string? owner, string? host, string? q, CancellationToken ct)
    {
        try
        {
            TempData["Ok"] = await _duration.SetDescriptionAsync(ids ?? Array.Empty<int>(), value, ct);
        }
        catch (Exception ex)
        {
            TempData["Error"] = ex.Message;
        }

        return RedirectToList(filter, owner, host, q);
    }

    private RedirectToPageResult RedirectToList(string? filter, string? owner, string? host, string? q)
    {
        // Blank values become null so they are left out of the redirect URL, and the GET handler
        // then falls back to its defaults.
        return RedirectToPage(new
        {
            filter = string.IsNullOrWhiteSpace(filter) ? null : filter,
            owner = string.IsNullOrWhiteSpace(owner) ? null : owner,
            host = string.IsNullOrWhiteSpace(host) ? null : host,
            q = string.IsNullOrWhiteSpace(q) ? null : q
        });
    }
}
