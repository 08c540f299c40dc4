/*
 * Works out who a Windows-authenticated caller is, whether they belong to the portal's admin or
 * user AD groups, and reads or changes AD group membership and mail addresses. A membership check
 * first looks at the caller's token (role checks, a translated SID, translated group names). If
 * that finds nothing, it queries the directory, trying System.DirectoryServices.AccountManagement
 * before raw LDAP searches. Two process-wide concurrent caches hold membership and mail results,
 * with expiry times taken from Environment.TickCount64 in milliseconds; AddToGroup and
 * RemoveFromGroup clear both after committing. Group and account names are cut to a bare name
 * before any lookup, and each value put into an LDAP filter passes through EscapeFilter.
 */
using LabPortal.Core;
using Microsoft.AspNetCore.Http;
using System.Collections.Concurrent;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using System.Security.Claims;
using System.Security.Principal;

namespace LabPortal.Web.Services;

/// <summary>
/// Identity and group membership for Integrated Windows Auth.
/// Prefer System.DirectoryServices.AccountManagement and fall back to raw LDAP.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WindowsAccess
{
    private static readonly ConcurrentDictionary<string, (bool Value, long Expires)> AdCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// caches  account -> (lookup succeeded, mail or null, expiry ticks)
    /// </summary>
    private static readonly ConcurrentDictionary<string, (bool Found, string? Mail, long Expires)> MailCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Called after each committed membership change, so an old cached answer does not survive for
    /// up to 60 s.
    /// </summary>
    public static void ClearCache() { AdCache.Clear(); MailCache.Clear(); }

    /// <summary>
    /// Treats blank names as junk, along with names that contain IUSR, Anonymous or IIS APPPOOL, or
    /// that start with NT AUTHORITY. For example, "NT AUTHORITY\IUSR" is junk and "LAB\bob" is not.
    /// The tests run on the trimmed name and ignore case.
    /// </summary>
    public static bool IsJunk(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return true;
        var n = name.Trim();
        if (n.Equals("IUSR", StringComparison.OrdinalIgnoreCase)) return true;
        if (n.Contains("IUSR", StringComparison.OrdinalIgnoreCase)) return true;
        if (n.Contains("Anonymous", StringComparison.OrdinalIgnoreCase)) return true;
        if (n.StartsWith("NT AUTHORITY", StringComparison.OrdinalIgnoreCase)) return true;
        if (n.Contains("IIS APPPOOL", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    public static bool IsMachineAccount(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        var n = name.Trim();
        var sam = n.Contains('\\') ? n.Split('\\')[^1] : n;
        return sam.EndsWith('$');
    }

    /// <summary>
    /// Returns the first candidate that is neither blank nor junk. If every candidate fails, it
    /// returns the identity name even when that name is junk or null, so callers have to filter the
    /// result again, as IsAuthenticated and InspectGroup do.
    /// </summary>
    public static string? DisplayName(ClaimsPrincipal user, HttpContext? ctx = null)
    {
        // Anonymous/IIS appear first on Negotiate — skip junk and keep probing.
        foreach (var c in new[]
                 {
                     user.Identity?.Name,
                     ctx?.GetServerVariable("AUTH_USER"),
                     ctx?.GetServerVariable("LOGON_USER"),
                     ctx?.GetServerVariable("REMOTE_USER")
                 })
        {
            if (!string.IsNullOrWhiteSpace(c) && !IsJunk(c)) return c.Trim();
        }
        // The last resort ignores IsJunk, so a caller may get back "IUSR" here.
        return user.Identity?.Name?.Trim();
    }

    /// <summary>
    /// Tries three tests in turn and accepts on the first that passes. The later tests look only at
    /// identity flags and IsJunk.
    /// </summary>
    public static bool IsAuthenticated(ClaimsPrincipal user, HttpContext? ctx = null)
    {
        var name = DisplayName(user, ctx);
        // Only this first test rejects machine accounts.
        if (!string.IsNullOrWhiteSpace(name) && !IsJunk(name) && !IsMachineAccount(name)) return true;

        if (user.Identity is WindowsIdentity wi)
        {
            if (wi.IsAuthenticated && !wi.IsAnonymous && !wi.IsGuest && !IsJunk(wi.Name)) return true;
        }
        return user.Identity?.IsAuthenticated == true && !IsJunk(user.Identity.Name);
    }

    /// <summary>A domain account from the lab forest (not a machine account).</summary>
    public static bool IsLabDomainAccount(LabOptions o, string? account)
    {
        // Accepts only qualified names. A UPN must end in "@" plus the DNS domain. In a down-level
        // name, the domain part must equal the NetBIOS name, the DNS name or the DNS name's first
        // label. With Domain "lab.local" and NetBios "LAB", "lab\bob" passes through the
        // first-label rule, while a bare "bob" is rejected.
        if (string.IsNullOrWhiteSpace(account) || IsJunk(account) || IsMachineAccount(account)) return false;
        var n = account.Trim();
        if (n.Contains('@'))
            return n.EndsWith("@" + o.Domain, StringComparison.OrdinalIgnoreCase);
        if (!n.Contains('\\')) return false;
        var dom = n.Split('\\')[0];
        return dom.Equals(o.NetBios, StringComparison.OrdinalIgnoreCase)
            || dom.Equals(o.Domain, StringComparison.OrdinalIgnoreCase)
            || dom.Equals(o.Domain.Split('.')[0], StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses the same domain rules as IsLabDomainAccount, but an unqualified name such as "bob"
    /// counts as a domain user (see the final return).
    /// </summary>
    public static bool IsDomainUser(string? name, LabOptions o)
    {
        // IsJunk already returns true for null or blank input, so the name is known to be non-null
        // after this line.
        if (IsJunk(name) || string.IsNullOrWhiteSpace(name) || IsMachineAccount(name)) return false;
        var n = name.Trim();
        if (n.Contains('@')) return n.EndsWith("@" + o.Domain, StringComparison.OrdinalIgnoreCase);
        if (n.Contains('\\'))
        {
            var dom = n.Split('\\')[0];
            return dom.Equals(o.NetBios, StringComparison.OrdinalIgnoreCase)
                || dom.Equals(o.Domain, StringComparison.OrdinalIgnoreCase)
                || dom.Equals(o.Domain.Split('.')[0], StringComparison.OrdinalIgnoreCase);
        }
        return true;
    }

    /// <summary>
    /// The caller's token is checked first because it needs no directory round-trip. Only a miss
    /// there leads to the cached AD lookup by name.
    /// </summary>
    public static bool IsInGroup(ClaimsPrincipal user, LabOptions o, string group)
    {
        group = StripDomain(group, o);
        if (string.IsNullOrWhiteSpace(group)) return false;
        if (TokenHasGroup(user, o, group)) return true;

        // No HttpContext is passed, so the name comes only from the identity and server variables
        // are not consulted.
        var name = DisplayName(user);
        return IsInGroupViaAd(name, o, group);
    }

    /// <summary>
    /// Short-circuits, so the user group is looked up only when the admin check fails.
    /// </summary>
    public static bool CanUsePortal(ClaimsPrincipal user, LabOptions o) =>
        IsInGroup(user, o, o.AdminGroup) || IsInGroup(user, o, o.UserGroup);

    /// <summary>Group check for a plain user name (configured forms as well).</summary>
    public static bool CanUsePortalByName(string? name, LabOptions o) =>
        IsInGroupViaAd(name, o, o.AdminGroup) || IsInGroupViaAd(name, o, o.UserGroup);

    /// <summary>
    /// Same token-then-AD path as IsInGroup, limited to the admin group.
    /// </summary>
    public static bool IsAdmin(ClaimsPrincipal user, LabOptions o) => IsInGroup(user, o, o.AdminGroup);

    /// <summary>
    /// Uses the directory only, through the cache, with no token check, for callers that hold just
    /// a name.
    /// </summary>
    public static bool IsAdminByName(string? name, LabOptions o) => IsInGroupViaAd(name, o, o.AdminGroup);

    /// <summary>Verify username + password against the lab domain (used by the form login).</summary>
    public static string? ValidatePassword(LabOptions o, string? userName, string? password)
    {
        var sam = SamOf(userName ?? "");
        // Null means success. Every other outcome is a message that can be shown to the user,
        // including this check for empty input.
        if (string.IsNullOrWhiteSpace(sam) || string.IsNullOrEmpty(password)) return "Enter account and password.";
        try
        {
            var server = string.IsNullOrWhiteSpace(o.Domain) ? o.NetBios : o.Domain;
            // No bind account is passed, so the context is opened as the process identity, not
            // with the configured AD credentials.
            using var ctx = new PrincipalContext(ContextType.Domain, server);
            // One bind only, so a wrong password counts once against the account's lockout. Null
            // means the credentials are valid.
            if (ctx.ValidateCredentials(sam, password)) return null;
            return "Wrong account or password.";
        }
        catch (Exception ex)
        {
            // Adds the inner exception's message in parentheses when there is one, and the message
            // is returned instead of thrown.
            return ex.InnerException == null ? ex.Message : ex.Message + " (" + ex.InnerException.Message + ")";
        }
    }

    // -- diagnostics -----------------------------------------------------

    public static AccessSnapshot Snapshot(ClaimsPrincipal user, LabOptions o, HttpContext? ctx = null)
    {
        // Unlike IsInGroup, this passes the HttpContext, so IIS server variables can supply the
        // name.
        var name = DisplayName(user, ctx);
        var tok = new List<string>();
        if (user.Identity is WindowsIdentity wi && wi.Groups != null)
        {
            // Lists the token's groups for display. Any SID that cannot be translated is skipped.
            foreach (var r in wi.Groups)
            {
                try
                {
                    var s = r.Translate(typeof(NTAccount)).Value;
                    if (s.StartsWith("NT AUTHORITY", StringComparison.OrdinalIgnoreCase)) continue;
                    if (s.StartsWith("Everyone", StringComparison.OrdinalIgnoreCase)) continue;
                    tok.Add(s);
                }
                catch { /* SID we cannot translate; skip */ }
                // The count is checked after each SID, so at most 40 names are collected, however
                // large the token is.
                if (tok.Count >= 40) break;
            }
        }

        // InspectGroup is not cached, so each snapshot queries the directory for both groups.
        var admins = InspectGroup(name, o, o.AdminGroup);
        var users = InspectGroup(name, o, o.UserGroup);
        // When both lookups fail, the admin group's error is used first.
        string? err = admins.Error ?? users.Error;
        // A distribution-group message overrides any lookup error. "User group not found" is
        // reported only when no other error exists and the account was looked up at all.
        if (admins.Found && !admins.Security)
            err = $"'{admins.Sam}' is a distribution group — portal needs a security group.";
        else if (users.Found && !users.Security)
            err = $"'{users.Sam}' is a distribution group — portal needs a security group.";
        else if (!users.Found && !string.IsNullOrEmpty(o.UserGroup) && err == null
                 && !string.IsNullOrWhiteSpace(name) && !IsJunk(name) && !IsMachineAccount(name))
            err = $"AD group '{o.UserGroup}' was not found (check sAMAccountName).";

        // InAdmins and InUsers are true if either the directory or the token says so.
        return new AccessSnapshot
        {
            Name = name,
            Authenticated = IsAuthenticated(user, ctx),
            DomainUser = IsDomainUser(name, o),
            InAdmins = admins.Member || TokenHasGroup(user, o, o.AdminGroup),
            InUsers = users.Member || TokenHasGroup(user, o, o.UserGroup),
            TokenGroups = tok,
            AdCheckError = err,
            AdminsGroup = admins,
            UsersGroup = users,
        };
    }

    /// <summary>User members of a group, nested groups unrolled.</summary>
    public static IReadOnlyList<string> ListGroupMembers(LabOptions o, string group)
    {
        group = StripDomain(group, o);
        try
        {
            using var ctx = CreatePrincipalContext(o);
            // Tries the sAMAccountName first and then the display name.
            using var g = GroupPrincipal.FindByIdentity(ctx, IdentityType.SamAccountName, group)
                      ?? GroupPrincipal.FindByIdentity(ctx, IdentityType.Name, group);
            // A group that is not found gives an empty list without trying LDAP. Only an exception
            // leads to the LDAP fallback.
            if (g == null) return Array.Empty<string>();

            // The case-insensitive sorted set removes duplicates that come from nested paths and
            // keeps the output in alphabetical order.
            var users = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            // Passing true enumerates nested groups recursively. Each principal is disposed in the
            // finally block, even when it is skipped.
            foreach (var p in g.GetMembers(true))
            {
                try
                {
                    // Only user principals that have a sAMAccountName are collected.
                    if (p is UserPrincipal up && !string.IsNullOrWhiteSpace(up.SamAccountName))
                        users.Add(up.SamAccountName);
                }
                finally { p.Dispose(); }
                // The walk stops at 400 names.
                if (users.Count >= 400) break;
            }
            // Any exception inside the try, including one raised while enumerating, sends the
            // whole listing to LDAP. Exceptions thrown in the fallback reach the caller.
            return users.ToList();
        }
        catch (Exception)
        {
            // fall back to raw LDAP
            return ListGroupMembersLdap(o, group);
        }
    }

    /// <summary>null if we can bind to the domain, otherwise a short error.</summary>
    public static string? TestBind(LabOptions o)
    {
        try
        {
            // Opening the context and searching for the bind account's own name forces a real
            // round-trip to the domain controller. The search result itself is not used.
            using var ctx = CreatePrincipalContext(o);
            using var p = UserPrincipal.FindByIdentity(ctx, IdentityType.SamAccountName, SamOf(o.AdUser));
            return null;
        }
        catch (Exception ex)
        {
            // Formatted the same way as in ValidatePassword.
            return ex.InnerException == null ? ex.Message : ex.Message + " (" + ex.InnerException.Message + ")";
        }
    }

    /// <summary>
    /// Look up the mail/UPN of ANY account in Active Directory.
    ///
    /// Used to fill the VM owner from an account name (the disk's creator,
    /// or one typed in): the owner's mail is wanted even before that person
    /// has logged in to the portal.
    ///
    /// Returns FALSE only when the lookup itself failed; otherwise TRUE,
    /// with mail left null when no usable address was found.
    /// Results are cached per distinct name.
    /// </summary>
    public static bool TryLookupMail(LabOptions o, string? account, out string? mail)
    {
        mail = null;
        // Nothing to look up counts as success with no mail, so callers can tell "no address"
        // apart from "lookup failed".
        if (string.IsNullOrWhiteSpace(account) || IsJunk(account) || IsMachineAccount(account)) return true;

        var key = account.Trim();
        // TickCount64 counts milliseconds monotonically, so expiry is not affected by changes to
        // the wall clock.
        var now = Environment.TickCount64;
        // Expired entries stay in the dictionary until the same key is written again.
        if (MailCache.TryGetValue(key, out var hit) && hit.Expires > now)
        {
            mail = hit.Mail;
            return hit.Found;
        }

        try
        {
            mail = LookupMailUncached(o, key);
            // A found address is kept for 300 s. A successful lookup that yields no address is
            // kept for 30 s, so a newly added mail attribute shows up sooner.
            MailCache[key] = (true, mail, now + (string.IsNullOrWhiteSpace(mail) ? 30_000 : 300_000));
            return true;
        }
        catch
        {
            // For the next 15 s the cached entry makes calls return false without querying the
            // directory.
            MailCache[key] = (false, null, now + 15_000);
            return false;
        }
    }

    private static string? LookupMailUncached(LabOptions o, string account)
    {
        // A SID string is resolved through AccountManagement; any other name goes through an LDAP
        // search.
        if (account.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase))
        {
            using var ctx = CreatePrincipalContext(o);
            using var up = UserPrincipal.FindByIdentity(ctx, IdentityType.Sid, account);
            return MailFromPrincipal(up);
        }

        var byName = SamOf(account);
        using var root = Connect(o);
        var clauses = new List<string>();
        if (!string.IsNullOrWhiteSpace(byName)) clauses.Add($"(sAMAccountName={EscapeFilter(byName)})");
        if (account.Contains('@'))
        {
            clauses.Add($"(userPrincipalName={EscapeFilter(account)})");
            clauses.Add($"(mail={EscapeFilter(account)})");
        }
        // Reached only when SamOf leaves a blank name, as with "LAB\", and the input has no '@'.
        if (clauses.Count == 0) return null;

        // The filter is limited to person/user objects, and at most five hits are returned.
        using var searcher = new DirectorySearcher(root)
        {
            Filter = "(&(objectCategory=person)(objectClass=user)(|" + string.Join("", clauses) + "))",
            SearchScope = SearchScope.Subtree,
            SizeLimit = 5,
        };
        searcher.PropertiesToLoad.Add("mail");
        searcher.PropertiesToLoad.Add("userPrincipalName");
        searcher.PropertiesToLoad.Add("proxyAddresses");
        searcher.PropertiesToLoad.Add("sAMAccountName");

        using var hits = searcher.FindAll();
        SearchResult? first = null;
        // A hit whose sAMAccountName equals the requested name wins. Otherwise the first hit is
        // used.
        foreach (SearchResult hit in hits)
        {
            first ??= hit;
            if (!string.IsNullOrWhiteSpace(byName) && hit.Properties["sAMAccountName"].Count > 0
                && string.Equals((string)hit.Properties["sAMAccountName"][0]!, byName, StringComparison.OrdinalIgnoreCase))
            { first = hit; break; }
        }
        return first == null ? null : MailFromResult(first);
    }

    /// <summary>
    /// Tries EmailAddress and then the UPN. Each must pass VmNotes.IsValidOwner, and null means
    /// neither did.
    /// </summary>
    private static string? MailFromPrincipal(UserPrincipal? user)
    {
        if (user == null) return null;
        if (VmNotes.IsValidOwner(user.EmailAddress)) return user.EmailAddress!.Trim();
        if (VmNotes.IsValidOwner(user.UserPrincipalName)) return user.UserPrincipalName!.Trim();
        return null;
    }

    private static string? MailFromResult(SearchResult result)
    {
        // Looks in this order: the mail attribute, the primary SMTP proxy address, the first
        // alias, and the UPN last.
        if (result.Properties["mail"].Count > 0)
        {
            var mail = result.Properties["mail"][0]?.ToString();
            if (VmNotes.IsValidOwner(mail)) return mail!.Trim();
        }

        // no plain mail attribute: a custom routing domain lives in
        // proxyAddresses as  SMTP:  (primary) / smtp:  (alias)
        string? primary = null, alias = null;
        foreach (var raw in result.Properties["proxyAddresses"])
        {
            var val = raw?.ToString();
            if (string.IsNullOrWhiteSpace(val)) continue;

            // The uppercase test is case-sensitive. If several entries start with "SMTP:", the
            // last one scanned is used.
            if (val.StartsWith("SMTP:", StringComparison.Ordinal))             // AD writes the primary in CAPS
                primary = val[5..].Trim();
            else if (alias == null && val.StartsWith("smtp:", StringComparison.OrdinalIgnoreCase) && val.Length > 5)
                alias = val[5..].Trim();
        }
        if (VmNotes.IsValidOwner(primary)) return primary;
        if (VmNotes.IsValidOwner(alias)) return alias;

        if (result.Properties["userPrincipalName"].Count > 0)
        {
            var upn = result.Properties["userPrincipalName"][0]?.ToString();
            if (VmNotes.IsValidOwner(upn)) return upn!.Trim();
        }
        return null;
    }

    /// <summary>All user members of a group with whether each is a direct member.</summary>
    public static IReadOnlyList<AdMember> ListGroupMembersDetailed(LabOptions o, string group)
    {
        // The full list uses the same lookups, 400-name cap and LDAP fallback as ListGroupMembers.
        var all = ListGroupMembers(o, group);
        var direct = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Stripped again because the group parameter still holds the caller's original form.
        group = StripDomain(group, o);
        try
        {
            using var ctx = CreatePrincipalContext(o);
            using var g = FindGroupPrincipal(ctx, group);
            if (g != null)
            {
                // Passing false lists direct members only, and these are compared against the
                // recursive list.
                foreach (var p in g.GetMembers(false))
                {
                    try
                    {
                        if (p is UserPrincipal up && !string.IsNullOrWhiteSpace(up.SamAccountName))
                            direct.Add(up.SamAccountName);
                    }
                    finally { p.Dispose(); }
                }
            }
        }
        catch { /* ignore */ }
        // A user is marked direct only when their name also appears in the direct set.
        return all.Select(s => new AdMember(s, direct.Contains(s))).ToList();
    }

    public static void AddToGroup(LabOptions o, string group, string userName)
    {
        // Writes refuse to run without explicit bind credentials. Reads can fall back to the
        // process identity.
        RequireBind(o);
        group = StripDomain(group, o);
        var sam = SamOf(userName);
        if (string.IsNullOrWhiteSpace(sam)) throw new InvalidOperationException("Enter a SAM account name (e.g. jdoe).");

        using var root = Connect(o);
        // The group and the user must both resolve to DNs before anything is changed.
        var gInfo = FindGroup(root, o, group) ?? throw new InvalidOperationException($"AD group '{group}' not found.");
        var dn = FindUserDn(root, sam) ?? throw new InvalidOperationException($"AD user '{sam}' not found.");

        using var g = Connect(o, gInfo.Dn);
        // Loads the current member values so the duplicate check and the add work on the
        // directory's present state.
        g.RefreshCache(new[] { "member" });
        var members = g.Properties["member"];
        // Compares only the direct member attribute, so a user who belongs to the group only
        // through nesting can still be added directly.
        foreach (string m in members)
        {
            if (string.Equals(m, dn, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"{sam} is already a direct member of {group}.");
        }
        // The change is written only by CommitChanges, and the caches are cleared only once the
        // commit has returned.
        members.Add(dn);
        g.CommitChanges();
        ClearCache();
    }

    public static void RemoveFromGroup(LabOptions o, string group, string userName)
    {
        // Removal has the same bind-credential requirement as AddToGroup.
        RequireBind(o);
        var sam = SamOf(userName);
        group = StripDomain(group, o);

        using var root = Connect(o);
        var gInfo = FindGroup(root, o, group) ?? throw new InvalidOperationException($"AD group '{group}' not found.");
        var dn = FindUserDn(root, sam) ?? throw new InvalidOperationException($"AD user '{sam}' not found.");

        using var g = Connect(o, gInfo.Dn);
        g.RefreshCache(new[] { "member" });
        var members = g.Properties["member"];
        string? hit = null;
        foreach (string m in members)
            if (string.Equals(m, dn, StringComparison.OrdinalIgnoreCase)) { hit = m; break; }

        // Only direct membership can be removed. Nested membership has to be removed from the
        // inner group.
        if (hit == null)
            throw new InvalidOperationException($"{sam} is not a direct member of {group} (nested membership cannot be removed here).");
        members.Remove(hit);
        g.CommitChanges();
        ClearCache();
    }

    // -- membership ------------------------------------------------------

    private static void RequireBind(LabOptions o)
    {
        // Both the bind account and the password must be set.
        if (string.IsNullOrWhiteSpace(o.AdUser) || string.IsNullOrWhiteSpace(o.AdPassword))
            throw new InvalidOperationException("Set the AD bind account and password on Settings.");
    }

    /// <summary>
    /// Tries the sAMAccountName first and then the name, the same order used in ListGroupMembers.
    /// </summary>
    private static GroupPrincipal? FindGroupPrincipal(PrincipalContext ctx, string group) =>
        GroupPrincipal.FindByIdentity(ctx, IdentityType.SamAccountName, group)
        ?? GroupPrincipal.FindByIdentity(ctx, IdentityType.Name, group);

    /// <summary>
    /// Checks the token only and never queries the directory beyond SID and name translation. It
    /// tries the bare, NetBIOS-qualified and DNS-qualified forms of the group.
    /// </summary>
    private static bool TokenHasGroup(ClaimsPrincipal user, LabOptions o, string group)
    {
        var candidates = new[] { group, o.NetBios + "\\" + group, o.Domain + "\\" + group };
        foreach (var c in candidates)
        {
            // Role checks may throw for some name forms. Failures are ignored so the next form can
            // be tried.
            try { if (user.IsInRole(c)) return true; } catch { /* ignore */ }
        }
        if (user.Identity is WindowsIdentity wi)
        {
            var wp = new WindowsPrincipal(wi);
            foreach (var c in candidates)
            {
                try { if (wp.IsInRole(c)) return true; } catch { /* ignore */ }
            }
            try
            {
                // Translates the NetBIOS form to a SID and tests the token against that SID.
                var sid = (SecurityIdentifier)new NTAccount(o.NetBios + "\\" + group).Translate(typeof(SecurityIdentifier));
                if (wp.IsInRole(sid)) return true;
            }
            catch { /* ignore */ }

            if (wi.Groups != null)
            {
                // As a last step, each token SID is translated to a name and compared through
                // GroupNameMatches, which also accepts the DNS domain's first label.
                foreach (var r in wi.Groups)
                {
                    try { if (GroupNameMatches(r.Translate(typeof(NTAccount)).Value, group, o)) return true; }
                    catch { /* ignore */ }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Builds a diagnostic record step by step and never throws. Any error ends up in info.Error.
    /// </summary>
    private static AdGroupInfo InspectGroup(string? userName, LabOptions o, string group)
    {
        group = StripDomain(group, o);
        var info = new AdGroupInfo { Requested = group };
        // Junk, machine or blank names return an empty record with Found false and no error.
        if (string.IsNullOrWhiteSpace(userName) || IsJunk(userName) || IsMachineAccount(userName)) return info;
        try
        {
            using var root = Connect(o);
            var grp = FindGroup(root, o, group);
            if (grp == null)
            {
                info.Error = $"AD group '{group}' not found.";
                return info;
            }

            info.Found = true;
            info.Sam = grp.Sam;
            info.Dn = grp.Dn;
            info.Security = grp.Security;
            // For a non-security group the record has Found true and Member false, and membership
            // is not checked.
            if (!grp.Security)
            {
                info.Error = $"'{grp.Sam}' is not a security group.";
                return info;
            }
            info.Member = UserIsMember(root, o, userName, grp);
            return info;
        }
        catch (Exception ex)
        {
            info.Error = ex.Message;
            return info;
        }
    }

    private static bool IsInGroupViaAd(string? userName, LabOptions o, string group)
    {
        group = StripDomain(group, o);
        // The same filters as InspectGroup apply here, and such names are not cached.
        if (string.IsNullOrWhiteSpace(userName) || IsJunk(userName) || IsMachineAccount(userName)) return false;
        var sam = SamOf(userName);
        var key = sam + "|" + group;
        var now = Environment.TickCount64;
        if (AdCache.TryGetValue(key, out var hit) && hit.Expires > now) return hit.Value;
        try
        {
            using var root = Connect(o);
            var grp = FindGroup(root, o, group);
            // A missing group and a distribution group are both treated as non-membership.
            if (grp == null || !grp.Security)
            {
                AdCache[key] = (false, now + 15000);
                return false;
            }

            var result = UserIsMember(root, o, userName, grp);
            AdCache[key] = (result, now + (result ? 60000 : 15000));
            return result;
        }
        catch
        {
            // A failed lookup counts as "not a member" and is cached for 10 s, so each key queries
            // the directory at most once in that time while it keeps failing.
            AdCache[key] = (false, now + 10000);
            return false;
        }
    }

    /// <summary>
    /// Tries AccountManagement first: IsMemberOf, then a recursive member scan. If either step
    /// throws, or neither finds the user, it falls back to an LDAP in-chain query against the
    /// group's DN.
    /// </summary>
    private static bool UserIsMember(DirectoryEntry root, LabOptions o, string userName, AdGroupInfo group)
    {
        var sam = SamOf(userName);

        try
        {
            using var ctx = CreatePrincipalContext(o);
            // Uses the group's real sAMAccountName when FindGroup returned one, and otherwise the
            // requested name.
            using var g = GroupPrincipal.FindByIdentity(ctx, IdentityType.SamAccountName, group.Sam ?? group.Requested);
            using var u = UserPrincipal.FindByIdentity(ctx, IdentityType.SamAccountName, sam);
            if (g != null && u != null)
            {
                try { if (u.IsMemberOf(g)) return true; }
                catch { /* ignore */ }

                // Runs when IsMemberOf returns false or throws, and scans nested members for a
                // user with the same sAMAccountName.
                using var members = g.GetMembers(true);
                foreach (var p in members)
                {
                    try
                    {
                        if (p is UserPrincipal up &&
                            string.Equals(up.SamAccountName, sam, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                    finally { p.Dispose(); }
                }
            }
        }
        catch { /* fall back to raw LDAP below */ }

        // The LDAP step needs both the user's DN and the group's DN, and returns false if either
        // is missing.
        var userDn = FindUserDn(root, sam);
        if (userDn == null || group.Dn == null) return false;
        using var gEntry = Connect(o, group.Dn);
        // A base-scope search on the group entry with the in-chain matching rule returns the group
        // itself only if the user is a member at any nesting depth.
        using var searcher = new DirectorySearcher(gEntry)
        {
            Filter = $"(member:1.2.840.113556.1.4.1941:={EscapeFilter(userDn)})",
            SearchScope = SearchScope.Base,
        };
        searcher.PropertiesToLoad.Add("distinguishedName");
        return searcher.FindOne() != null;
    }

    private static IReadOnlyList<string> ListGroupMembersLdap(LabOptions o, string group)
    {
        var users = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        using var root = Connect(o);
        var g = FindGroup(root, o, group);
        // Returns an empty list when the group is not found or has no DN.
        if (g?.Dn == null) return Array.Empty<string>();

        // Uses the in-chain rule on memberOf to find every nested user in one subtree search,
        // paged 200 entries at a time.
        using var s = new DirectorySearcher(root)
        {
            Filter = "(&(objectCategory=person)(objectClass=user)" +
                     "(memberOf:1.2.840.113556.1.4.1941:=" + EscapeFilter(g.Dn) + "))",
            SearchScope = SearchScope.Subtree,
            PageSize = 200,
        };
        s.PropertiesToLoad.Add("sAMAccountName");
        using var res = s.FindAll();
        foreach (SearchResult r in res)
        {
            if (r.Properties["sAMAccountName"].Count > 0) users.Add((string)r.Properties["sAMAccountName"][0]!);
            if (users.Count >= 400) break;
        }

        // rare: transitive query unsupported (old FFL) — unroll nested groups
        if (users.Count == 0) WalkMembers(o, g.Dn, users, new HashSet<string>(), 0);
        return users.ToList();
    }

    private static void WalkMembers(LabOptions o, string groupDn, SortedSet<string> users, HashSet<string> seen, int depth)
    {
        // Stops below a depth of 8 levels, at a DN already seen (so group cycles end), or once 400
        // names are collected.
        if (depth > 8 || !seen.Add(groupDn) || users.Count >= 400) return;
        using var g = Connect(o, groupDn);
        g.RefreshCache(new[] { "member" });
        foreach (string memberDn in g.Properties["member"])
        {
            if (string.IsNullOrWhiteSpace(memberDn)) continue;
            // Binds to each member entry separately to read its objectClass, so large groups cost
            // one round-trip per member.
            using var m = Connect(o, memberDn);
            m.RefreshCache(new[] { "objectClass", "sAMAccountName" });
            var classes = m.Properties["objectClass"];
            var isGroup = false;
            foreach (string c in classes) if (c.Equals("group", StringComparison.OrdinalIgnoreCase)) { isGroup = true; break; }
            // Nested groups are walked recursively and add nothing themselves. Only non-group
            // entries contribute a sAMAccountName.
            if (isGroup) { WalkMembers(o, memberDn, users, seen, depth + 1); continue; }
            if (m.Properties["sAMAccountName"].Count > 0) users.Add((string)m.Properties["sAMAccountName"][0]!);
            if (users.Count >= 400) return;
        }
    }

    /// <summary>
    /// Returns null when no person/user object has that sAMAccountName. FindOne gives only the
    /// first match.
    /// </summary>
    private static string? FindUserDn(DirectoryEntry root, string sam)
    {
        using var searcher = new DirectorySearcher(root)
        {
            Filter = $"(&(objectCategory=person)(objectClass=user)(sAMAccountName={EscapeFilter(sam)}))",
            SearchScope = SearchScope.Subtree,
        };
        searcher.PropertiesToLoad.Add("distinguishedName");
        var r = searcher.FindOne();
        if (r == null || r.Properties["distinguishedName"].Count == 0) return null;
        return (string)r.Properties["distinguishedName"][0]!;
    }

    private static AdGroupInfo? FindGroup(DirectoryEntry root, LabOptions o, string group)
    {
        var g = EscapeFilter(group);
        using var searcher = new DirectorySearcher(root)
        {
            Filter = $"(&(objectCategory=group)(|(sAMAccountName={g})(cn={g})(name={g})))",
            SearchScope = SearchScope.Subtree,
        };
        searcher.PropertiesToLoad.Add("sAMAccountName");
        searcher.PropertiesToLoad.Add("distinguishedName");
        searcher.PropertiesToLoad.Add("groupType");
        searcher.PropertiesToLoad.Add("cn");

        SearchResult? hit = null;
        using var all = searcher.FindAll();
        // An exact sAMAccountName match wins. Otherwise the first result is used.
        foreach (SearchResult r in all)
        {
            hit ??= r;
            if (r.Properties["sAMAccountName"].Count > 0
                && string.Equals((string)r.Properties["sAMAccountName"][0]!, group, StringComparison.OrdinalIgnoreCase))
            { hit = r; break; }
        }
        if (hit == null) return null;

        // Falls back to the requested name when the entry has no sAMAccountName.
        var sam = hit.Properties["sAMAccountName"].Count > 0 ? (string)hit.Properties["sAMAccountName"][0]! : group;
        var dn = hit.Properties["distinguishedName"].Count > 0 ? (string)hit.Properties["distinguishedName"][0]! : null;
        // A group with no groupType value counts as a security group.
        var security = true;
        if (hit.Properties["groupType"].Count > 0)
        {
            // Read as a signed 32-bit value, the security flag is the sign bit, so any security
            // group is negative.
            var gt = Convert.ToInt32(hit.Properties["groupType"][0]);
            security = gt < 0; // 0x80000000 = security-enabled
        }
        return new AdGroupInfo { Requested = group, Found = true, Sam = sam, Dn = dn, Security = security };
    }

    private static DirectoryEntry Connect(LabOptions o, string? dn = null)
    {
        var path = string.IsNullOrWhiteSpace(dn) ? "LDAP://" + o.Domain : "LDAP://" + o.Domain + "/" + dn;
        var user = string.IsNullOrWhiteSpace(o.AdUser) ? null : o.AdUser.Trim();
        // Explicit credentials with secure authentication are used only when both the account and
        // the password are set. Otherwise the process identity binds.
        if (!string.IsNullOrWhiteSpace(user) && !string.IsNullOrWhiteSpace(o.AdPassword))
            return new DirectoryEntry(path, user, o.AdPassword, AuthenticationTypes.Secure);
        return new DirectoryEntry(path);
    }

    private static PrincipalContext CreatePrincipalContext(LabOptions o)
    {
        // Falls back to the NetBIOS name when no DNS domain is configured, like ValidatePassword,
        // and uses credentials under the same rule as Connect.
        var server = string.IsNullOrWhiteSpace(o.Domain) ? o.NetBios : o.Domain;
        var user = string.IsNullOrWhiteSpace(o.AdUser) ? null : o.AdUser.Trim();
        if (!string.IsNullOrWhiteSpace(user) && !string.IsNullOrWhiteSpace(o.AdPassword))
            return new PrincipalContext(ContextType.Domain, server, user, o.AdPassword);
        return new PrincipalContext(ContextType.Domain, server);
    }

    private static bool GroupNameMatches(string value, string group, LabOptions o)
    {
        // Compares the translated token name to the bare, NetBIOS-qualified and DNS-qualified
        // forms of the group, ignoring case.
        if (string.IsNullOrWhiteSpace(value)) return false;
        if (value.Equals(group, StringComparison.OrdinalIgnoreCase)) return true;
        if (value.Equals(o.NetBios + "\\" + group, StringComparison.OrdinalIgnoreCase)) return true;
        if (value.Equals(o.Domain + "\\" + group, StringComparison.OrdinalIgnoreCase)) return true;
        // The DNS domain's first label is the last lab form; another domain's group does not match.
        return value.Equals(o.Domain.Split('.')[0] + "\\" + group, StringComparison.OrdinalIgnoreCase);
    }

    private static string StripDomain(string group, LabOptions o)
    {
        var g = group.Trim();
        if (g.Contains('\\')) g = g.Split('\\')[^1];
        if (g.Contains('@')) g = g.Split('@')[0];
        return g;
    }

    private static string SamOf(string userName)
    {
        var n = userName.Trim();
        if (n.Contains('\\')) n = n.Split('\\')[^1];
        if (n.Contains('@')) n = n.Split('@')[0];
        return n;
    }

    private static string EscapeFilter(string value)
    {
        // LDAP filter escaping.
        var sb = new System.Text.StringBuilder(value.Length);
        // Each filter metacharacter becomes a backslash and two hex digits, so "a*(b)" becomes
        // "a\2a\28b\29". A DN passed as a filter value gets its backslashes escaped the same way,
        // and all other characters pass through unchanged.
        foreach (var ch in value)
        {
            switch (ch)
            {
                case '*': sb.Append("\\2a"); break;
                case '(': sb.Append("\\28"); break;
                case ')': sb.Append("\\29"); break;
                case '\\': sb.Append("\\5c"); break;
                case '\0': sb.Append("\\00"); break;
                default: sb.Append(ch); break;
            }
        }
        return sb.ToString();
    }
}
