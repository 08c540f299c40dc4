/*
 * Serves an admin-only page that lists audit log entries, filtered by values bound from the query
 * string, and exports the same filtered set as a semicolon-separated CSV file. Both handlers check
 * the current actor's admin flag and then call LoadAsync. LoadAsync builds one query from Days,
 * Before, Type, Vm, Src and Q, orders it by newest id first, and reads one extra row to learn
 * whether a further page exists. Each entry becomes a Row with a derived source, a readable object
 * label and, where one applies, a link. QueryWith rebuilds the filter query string so pager links
 * keep the current filters.
 */
using System.Globalization;
using System.Text;
using LabPortal.Data;
using LabPortal.Web.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace LabPortal.Web.Pages.Admin;

public class LogsModel : PageModel
{
	public sealed record Row(long Id, DateTime AtUtc, string Source, string Actor, string Action,
		string ObjectType, string ObjectLabel, string? Href, string? Details);

	/// <summary>
	/// Keys are matched against Src in LoadAsync; the empty key leaves the source unfiltered.
	/// </summary>
	public static readonly (string Key, string Label)[] Sources =
	{
		("", "All sources"), ("user", "People (portal)"), ("hyperv", "Hyper-V (direct)"),
		("portal", "Portal (automatic)"), ("host", "Host agent")
	};
	/// <summary>
	/// Keys are compared exactly with the entry's ObjectType; the empty key applies no type filter.
	/// </summary>
	public static readonly (string Key, string Label)[] Types =
	{
		("", "All objects"), ("VM", "VMs"), ("Host", "Hosts"),
		("Settings", "Settings"), ("User", "Users"), ("Mail", "Mail"), ("Portal", "Portal")
	};
	/// <summary>
	/// A value of 0 skips the time window in LoadAsync.
	/// </summary>
	public static readonly (int Days, string Label)[] Periods =
	{
		(1, "24 hours"), (7, "7 days"), (30, "30 days"), (365, "1 year"), (0, "All")
	};

	private readonly LabPortalDbContext _db;
	private readonly ActorAccessor _actor;
	private const int PageSize = 200;
	private const int CsvMax = 20_000;

	public LogsModel(LabPortalDbContext db, ActorAccessor actor)
	{
		_db = db;
		_actor = actor;
		// These defaults apply when the query string omits a filter, so a bare request shows the
		// last seven days.
		Days = 7;
		Src = ""; Type = ""; Q = "";
		Rows = new();
	}

	[BindProperty(SupportsGet = true)] public int Days { get; set; }
	[BindProperty(SupportsGet = true)] public string Src { get; set; }
	[BindProperty(SupportsGet = true)] public string Type { get; set; }
	[BindProperty(SupportsGet = true)] public string Q { get; set; }
	[BindProperty(SupportsGet = true)] public int? Vm { get; set; }
	[BindProperty(SupportsGet = true)] public long? Before { get; set; }

	public List<Row> Rows { get; private set; }
	public long? NextBefore { get; private set; }
	public string? VmName { get; private set; }

	public async Task<IActionResult> OnGetAsync(CancellationToken ct)
	{
		if (!_actor.Current.IsAdmin)
		{
			return Forbid();
		}
		(List<Row> rows, bool more) = await LoadAsync(PageSize, ct);
		Rows = rows;
		// Keyset paging: the next page asks for ids below the last id shown. For example, rows
		// with ids 500 down to 301 and more available give NextBefore 301, and the next query
		// keeps only Id < 301.
		NextBefore = more ? rows[^1].Id : null;
		if (Vm is { } vmId)
		{
			VmName = await _db.VirtualMachines.Where(v => v.Id == vmId).Select(v => v.VmName).FirstOrDefaultAsync(ct);
		}
		return Page();
	}

	/// <summary>Download the current filter as CSV.
	/// Capped at <see cref="CsvMax"/> rows.</summary>
	public async Task<IActionResult> OnGetCsvAsync(CancellationToken ct)
	{
		if (!_actor.Current.IsAdmin)
		{
			return Forbid();
		}
		// The export ignores the pager position and always starts from the newest entry.
		Before = null;
		(List<Row> rows, _) = await LoadAsync(CsvMax, ct);
		StringBuilder csv = new();
		csv.AppendLine("TimeLocal;Source;Actor;Action;Object;Details");
		foreach (Row r in rows)
		{
			csv.AppendLine(string.Join(';',
				Csv(PortalTime.ToPortalTime(r.AtUtc).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)),
				Csv(r.Source), Csv(r.Actor), Csv(r.Action),
				Csv($"{r.ObjectType} {r.ObjectLabel}"), Csv(r.Details)));
		}
		string stamp = PortalTime.Now.ToString("yyyyMMdd-HHmm");
		// UTF-8 BOM so Excel detects the encoding
		byte[] bytes = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(csv.ToString())).ToArray();
		return File(bytes, "text/csv", $"labportal-log-{stamp}.csv");
	}

	/// <summary>
	/// Every field is quoted, inner quotes are doubled and line breaks become spaces, so each entry
	/// stays on one CSV line; for example a"b becomes "a""b", and null becomes "".
	/// </summary>
	private static string Csv(string? v) => "\"" + (v ?? "").Replace("\"", "\"\"").Replace("\r", " ").Replace("\n", " ") + "\"";

	private async Task<(List<Row> Rows, bool More)> LoadAsync(int take, CancellationToken ct)
	{
		// Loaded once and reused, both to classify actors as host agents and to label Host
		// objects.
		var hosts = await _db.Hosts.AsNoTracking()
			.Select(h => new
			{
				h.Id,
				h.Hostname
			})
			.ToListAsync(ct);
		List<string> hostNames = hosts.Select(h => h.Hostname).ToList();

		IQueryable<Core.AuditLog> q = _db.AuditLogs.AsNoTracking().AsQueryable();
		if (Days > 0)
		{
			DateTime since = DateTime.UtcNow.AddDays(-Days);
			q = q.Where(a => a.AtUtc >= since);
		}
		if (Before is { } before)
		{
			q = q.Where(a => a.Id < before);
		}
		if (!string.IsNullOrWhiteSpace(Type))
		{
			q = q.Where(a => a.ObjectType == Type);
		}
		if (Vm is { } vmFilter)
		{
			// ObjectId is stored as text, so the VM id is compared as its invariant string.
			string key = vmFilter.ToString(CultureInfo.InvariantCulture);
			q = q.Where(a => a.ObjectType == "VM" && a.ObjectId == key);
		}
		// "user" is whatever none of the other three sources match; any unknown Src value applies
		// no filter.
		q = Src switch
		{
			"hyperv" => q.Where(a => a.Actor.StartsWith("Hyper-V@")),
			"portal" => q.Where(a => a.Actor == "portal"),
			"host" => q.Where(a => hostNames.Contains(a.Actor)),
			"user" => q.Where(a => a.Actor != "portal" && !a.Actor.StartsWith("Hyper-V@") && !hostNames.Contains(a.Actor)),
			_ => q
		};
		if (!string.IsNullOrWhiteSpace(Q))
		{
			string text = Q.Trim();
			// VM names live on the VMs; fold matching objects in via their ids
			List<string> vmIds = await _db.VirtualMachines.AsNoTracking().Where(v => v.VmName.Contains(text))
				.Select(v => v.Id.ToString()).ToListAsync(ct);
			q = q.Where(a => a.Actor.Contains(text) || a.Action.Contains(text)
				|| (a.Details != null && a.Details.Contains(text))
				|| (a.ObjectType == "VM" && vmIds.Contains(a.ObjectId)));
		}
		// Fetching take + 1 rows shows whether more exist; with take 200, a 201st row sets more
		// and is then dropped.
		List<Core.AuditLog> page = await q.OrderByDescending(a => a.Id).Take(take + 1).ToListAsync(ct);
		bool more = page.Count > take;
		if (more)
		{
			page.RemoveAt(page.Count - 1);
		}

		// Ids that do not parse map to 0, and a single query fetches the names for all VMs on the
		// page.
		List<int> vmIdsOnPage = page.Where(a => a.ObjectType == "VM").Select(a => int.TryParse(a.ObjectId, out int n) ? n : 0).Distinct().ToList();
		Dictionary<int, string> vmNames = await _db.VirtualMachines.AsNoTracking()
			.Where(v => vmIdsOnPage.Contains(v.Id))
			.Select(v => new
			{
				v.Id,
				v.VmName
			})
			.ToDictionaryAsync(v => v.Id, v => v.VmName, ct);

		List<Row> rows = page.Select(a =>
		{
			// Classified in the same order as the Src filter: Hyper-V prefix first, then portal,
			// then host names.
			string source = a.Actor.StartsWith("Hyper-V@", StringComparison.Ordinal) ? "Hyper-V"
				: a.Actor == "portal" ? "Portal"
				: hostNames.Contains(a.Actor, StringComparer.OrdinalIgnoreCase) ? "Host agent" : "User";
			string objLabel = a.ObjectId;
			string? href = null;
			if (a.ObjectType == "VM" && int.TryParse(a.ObjectId, out int id))
			{
				// A VM that no longer resolves shows as "#id" but still gets a link.
				objLabel = vmNames.TryGetValue(id, out string? name) ? name : $"#{id}";
				href = $"/Vms/Details/{id}";
			}
			else if (a.ObjectType == "Host" && int.TryParse(a.ObjectId, out int hid))
			{
				objLabel = hosts.FirstOrDefault(h => h.Id == hid)?.Hostname ?? $"#{hid}";
				href = "/Admin/Hosts";
			}
			else if (a.ObjectType == "Settings")
			{
				objLabel = "Settings";
				href = "/Admin/Settings";
			}
			else if (a.ObjectType == "User")
			{
				// User entries keep the raw ObjectId as their label.
				href = "/Admin/Users";
			}
			return new Row(a.Id, a.AtUtc, source, a.Actor, a.Action, a.ObjectType, objLabel, href, a.Details);
		}).ToList();
		return (rows, more);
	}

	/// <summary>A query-string fragment for the pager, keeping the filters.</summary>
	public string QueryWith(long? before)
	{
		// Empty filters yield null and are dropped below, while days is always written so that 0
		// is kept. For example, Days 7, Q "a b" and before 301 give ?days=7&q=a%20b&before=301.
		string[] p =
		{
			$"days={Days}",
			string.IsNullOrEmpty(Src) ? null! : "src=" + Uri.EscapeDataString(Src),
			string.IsNullOrEmpty(Type) ? null! : "type=" + Uri.EscapeDataString(Type),
			string.IsNullOrEmpty(Q) ? null! : "q=" + Uri.EscapeDataString(Q),
			Vm is { } v ? $"vm={v}" : null!,
			before is { } b ? $"before={b}" : null!
		};
		return "?" + string.Join('&', p.Where(x => x != null));
	}
}
