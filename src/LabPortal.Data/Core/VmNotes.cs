using System.Globalization;
using System.Net.Mail;

namespace LabPortal.Core;

/// <summary>
/// The Hyper-V Notes template: an "Owner:", a "Duration: yyyy-MM-dd" and a "Description:" line.
/// Keys are matched ignoring case; any other text in the Notes is kept as it is.
/// </summary>
public static class VmNotes
{
    private const string Owner = "Owner";
    private const string Duration = "Duration";
    private const string Description = "Description";
    private const string DateFormat = "yyyy-MM-dd";

    public static ParsedVmNotes Parse(string? notes)
    {
        var owner = Value(notes, Owner);
        var durationText = Value(notes, Duration);
        var description = Value(notes, Description);
        DateOnly? duration = DateOnly.TryParseExact(durationText, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d : null;

        var problems = new List<string>();
        if (string.IsNullOrWhiteSpace(owner)) problems.Add("no Owner line");
        else if (!IsValidOwner(owner)) problems.Add($"Owner '{owner}' is not an email address");
        if (string.IsNullOrWhiteSpace(durationText)) problems.Add("no Duration line");
        else if (duration is null) problems.Add($"Duration '{durationText}' is not a date ({DateFormat})");
        if (string.IsNullOrWhiteSpace(description)) problems.Add("no Description line");

        return new ParsedVmNotes(
            duration,
            string.IsNullOrWhiteSpace(owner) ? null : owner,
            string.IsNullOrWhiteSpace(description) ? null : description,
            problems.Count == 0 ? null : "Notes template: " + string.Join(", ", problems) + ".");
    }

    public static string WithDuration(string? notes, DateOnly until)
        => WithLine(notes, Duration, until.ToString(DateFormat, CultureInfo.InvariantCulture));

    public static string WithOwner(string? notes, string owner) => WithLine(notes, Owner, owner.Trim());

    public static string WithDescription(string? notes, string description) => WithLine(notes, Description, description.Trim());

    /// <summary>A mail address with a dotted domain, the only kind of Owner an expiry mail can reach.</summary>
    public static bool IsValidOwner(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        var text = value.Trim();
        return MailAddress.TryCreate(text, out var a) && a.Address == text && a.Host.Contains('.');
    }

    /// <summary>Creation date plus months; a date already past becomes today (UTC) plus months.</summary>
    public static DateOnly DefaultDurationFrom(DateTime createdUtc, int months)
    {
        var fromCreation = DateOnly.FromDateTime(createdUtc).AddMonths(months);
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        return fromCreation < today ? today.AddMonths(months) : fromCreation;
    }

    private static IEnumerable<string> Lines(string? notes)
        => (notes ?? "").Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');

    /// <summary>The value of the first "key:" line, trimmed; null without one.</summary>
    private static string? Value(string? notes, string key)
    {
        foreach (var line in Lines(notes))
        {
            if (IsKeyLine(line, key)) return line[(line.IndexOf(':') + 1)..].Trim();
        }
        return null;
    }

    private static bool IsKeyLine(string line, string key)
    {
        var colon = line.IndexOf(':');
        return colon > 0 && string.Equals(line[..colon].Trim(), key, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Replaces the first "key:" line, or appends one; every other line stays.</summary>
    private static string WithLine(string? notes, string key, string value)
    {
        var lines = string.IsNullOrWhiteSpace(notes) ? new List<string>() : Lines(notes.TrimEnd()).ToList();
        var at = lines.FindIndex(l => IsKeyLine(l, key));
        var line = key + ": " + value;
        if (at >= 0) lines[at] = line;
        else lines.Add(line);
        return string.Join("\n", lines);
    }
}
