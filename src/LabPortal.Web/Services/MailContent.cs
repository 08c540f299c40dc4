/*
 * MailContent is a fluent builder for an email. It holds header text, an optional action button, a
 * footer and an ordered list of MailBlock items. Each adder returns the same instance for chaining
 * and adds nothing when given blank or empty input. FromText builds one of these from a subject
 * and a plain-text body.
 */
using System.Text.RegularExpressions;

namespace LabPortal.Web.Services;

public sealed class MailContent
{
    /// <summary>
    /// Kicker and Footer get default texts, and the other optional parts start as null.
    /// </summary>
    public MailContent(string subject, string title)
    {
        Subject = subject;
        Title = title;
        Kicker = "LAB Portal";
        Footer = "Automatic message from LAB Portal.";
    }

    public string Subject { get; set; }
    public string Title { get; set; }
    public string Kicker { get; set; }
    public MailTone Tone { get; set; }
    public string? Badge { get; set; }
    public string? Preheader { get; set; }
    /// <summary>
    /// Both values are set together only through Button, and both are null until it is called.
    /// </summary>
    public string? ActionText { get; private set; }
    public string? ActionUrl { get; private set; }
    public string Footer { get; set; }
    public List<MailBlock> Blocks { get; } = new();

    /// <summary>
    /// Omitting badge clears any badge set before.
    /// </summary>
    public MailContent WithTone(MailTone tone, string? badge = null)
    {
        Tone = tone;
        Badge = badge;
        return this;
    }

    public MailContent WithKicker(string kicker)
    {
        Kicker = kicker;
        return this;
    }

    public MailContent P(string text)
    {
        if (!string.IsNullOrWhiteSpace(text))
        {
            Blocks.Add(new MailBlock.Paragraph(text.Trim()));
        }
        return this;
    }

    /// <summary>
    /// Rows with blank values are dropped, and the values that remain are trimmed while keys are
    /// kept as given. For example, ("Host", " a ") and ("Owner", "") give a single row, ("Host",
    /// "a"), and all-blank rows give no block.
    /// </summary>
    public MailContent Facts(params (string Key, string Value)[] rows)
    {
        var clean = rows
            .Where(r => !string.IsNullOrWhiteSpace(r.Value))
            .Select(r => (r.Key, r.Value.Trim()))
            .ToList();
        if (clean.Count > 0)
        {
            Blocks.Add(new MailBlock.FactTable(clean));
        }
        return this;
    }

    /// <summary>
    /// The fallback reads Tone at the time of the call, so a later WithTone does not change
    /// callouts already added.
    /// </summary>
    public MailContent Callout(string text, MailTone? tone = null)
    {
        if (!string.IsNullOrWhiteSpace(text))
        {
            Blocks.Add(new MailBlock.Note(text.Trim(), tone ?? Tone));
        }
        return this;
    }

    /// <summary>
    /// Blank items are removed but the rest are not trimmed.
    /// </summary>
    public MailContent List(string title, IEnumerable<string> items, string? more = null)
    {
        var values = items.Where(i => !string.IsNullOrWhiteSpace(i)).ToList();
        if (values.Count > 0)
        {
            Blocks.Add(new MailBlock.Items(title, values, more));
        }
        return this;
    }

    /// <summary>
    /// Rows are not filtered, and only an empty sequence is skipped. The headers are not checked
    /// against the rows.
    /// </summary>
    public MailContent Table(string title, string[] headers, IEnumerable<MailTableRow> rows, string? more = null)
    {
        var values = rows.ToList();
        if (values.Count > 0)
        {
            Blocks.Add(new MailBlock.Grid(title, headers, values, more));
        }
        return this;
    }

    public MailContent Code(string title, string code)
    {
        if (!string.IsNullOrWhiteSpace(code))
        {
            // Only leading and trailing CR and LF characters are removed, so indentation on the
            // first line survives.
            Blocks.Add(new MailBlock.CodeBlock(title, code.Trim('\r', '\n')));
        }
        return this;
    }

    public MailContent Button(string text, string url)
    {
        ActionText = text;
        ActionUrl = url;
        return this;
    }

    public MailContent WithFooter(string footer)
    {
        Footer = footer;
        return this;
    }

    /// <summary>Reasonable paragraphs from a plain-text body when no custom layout is given.</summary>
    public static MailContent FromText(string subject, string body)
    {
        // A leading "[LAB]" tag and the whitespace after it are removed for the title, while the
        // subject is kept whole. The body splits at blank or whitespace-only lines, so
        // "a\r\n\r\nb\n  \nc" gives three paragraphs. A blank body gives no blocks.
        var title = Regex.Replace(subject, @"^\[LAB\]\s*", "");
        var content = new MailContent(subject, title);
        foreach (var para in Regex.Split(body.Replace("\r\n", "\n").Trim(), @"\n\s*\n"))
        {
            content.P(para);
        }
        return content;
    }
}
