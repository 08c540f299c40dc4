/*
 * Builds the two bodies of every outgoing portal mail from one MailContent: a table-laid-out HTML
 * document with inline styles, and a text/plain alternative. Render calls Html and PlainText
 * independently. Both walk the same Blocks list in order and switch on the block type, so a new
 * block kind needs a case in each. The mail's Tone picks, through ToneColors, the colours for the
 * card's top border and the badge; Note blocks and Grid rows pick their own. The action link is
 * made absolute through MailLinks.Absolute, and both bodies end with the zone label from
 * ZoneLabel.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace LabPortal.Web.Services;

/// <summary>
/// Turns a <see cref="MailContent"/> into an HTML part and a plain-text part.
/// Every mail LAB Portal sends goes through here, so every mail looks like the
/// Portal: the same carbon ground, the same teal kicker, the same tone colours.
/// </summary>
/// <remarks>
/// Email is not a browser. No CSS variables, no external fonts, no flexbox - so
/// every color is written out here and we inline what matters.
/// Tables for layout, inline style on every element (some clients strip &lt;style&gt;).
/// </remarks>
public static class MailRenderer
{
    // Named fonts only - no webfonts.
    private const string Font = "'Segoe UI',system-ui,-apple-system,Roboto,Arial,sans-serif";
    private const string Mono = "Consolas,'Cascadia Mono',ui-monospace,monospace";

    // The portal's palette. Mail has no CSS variables, so these are written out, not referenced.
    private const string Bg = "#0f1216";            // page ground
    private const string Panel = "#181c22";         // the card
    private const string Panel2 = "#1e232b";        // inset blocks
    private const string Head = "#14181e";          // header wash
    private const string Line = "#2a3038";          // borders
    private const string Text = "#ececec";
    private const string Muted = "#9aa3ad";
    private const string Accent = "#7eb8d4";        // kicker
    private const string Btn = "#2e5364";
    private const string BtnText = "#e8f4fa";

    /// <summary>Accent text + matching tint, per tone.</summary>
    public static (string Accent, string Tint) ToneColors(MailTone t) => t switch
    {
        MailTone.Ok => ("#5dcaa5", "#1d3b32"),
        MailTone.Warn => ("#e0b15a", "#3b3320"),
        MailTone.Bad => ("#e07a7a", "#3b2222"),
        _ => (Accent, "#24343c"),
    };

    /// <summary>Render both parts; <paramref name="baseUrl"/> null = links stay relative.</summary>
    public static (string Html, string Text) Render(MailContent c, string baseUrl)
        => (Html(c, baseUrl), PlainText(c, baseUrl));

    /// <summary>
    /// Builds the document in one pass, top to bottom. Every caller-supplied string goes through E
    /// or Inline before it lands in markup, and only palette constants, tone colours and header
    /// counts are interpolated raw.
    /// </summary>
    public static string Html(MailContent c, string baseUrl)
    {
        // Every text color below is pinned, and every surface that carries one has
        // a solid background.
        var (acc, tint) = ToneColors(c.Tone);
        // Resolved once and reused for both the button href and the visible link under it. The
        // button section is drawn only when this and ActionText are both non-null.
        var action = MailLinks.Absolute(baseUrl, c.ActionUrl);

        // Only an initial capacity; the builder grows past it for long mails.
        var sb = new StringBuilder(8192);
        // The $$ raw string keeps CSS braces literal, so only {{...}} interpolates here. The
        // ground colour is repeated inline on body because the <style> block may be stripped,
        // which would leave only the media-query widths missing.
        sb.Append($$"""
            <!DOCTYPE html>
            <html lang="en"><head>
            <meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1">
            <meta name="color-scheme" content="dark light"><meta name="supported-color-schemes" content="dark light">
            <title>{{E(c.Subject)}}</title>
            <style>
              body { margin:0; padding:0; background:{{Bg}}; }
              a { color:{{Accent}}; }
              @media (max-width:620px) {
                .shell { width:100% !important; }
                .pad { padding-left:18px !important; padding-right:18px !important; }
                .fact-l { width:38% !important; }
              }
            </style>
            </head>
            <body style="margin:0;padding:0;background:{{Bg}};color:{{Text}};font-family:{{Font}};">
            """);

        // Several hiding properties are stacked, including text coloured like the ground, so the
        // line stays out of sight even where a client ignores one of them. Whitespace-only
        // preheaders are skipped.
        if (!string.IsNullOrWhiteSpace(c.Preheader))
        {
            // Inbox preview line, hidden in the body itself.
            sb.Append($"<div style=\"display:none;max-height:0;overflow:hidden;opacity:0;color:{Bg};\">{E(c.Preheader)}</div>");
        }

        // Wordmark: a little chip + the portal's name.
        sb.Append($"""
            <table role="presentation" width="100%" cellpadding="0" cellspacing="0" border="0" bgcolor="{Bg}" style="background:{Bg};">
            <tr><td align="center" style="padding:28px 12px;">
            <table role="presentation" class="shell" width="600" cellpadding="0" cellspacing="0" border="0" style="width:600px;max-width:600px;">
            <tr><td style="padding:0 0 14px 0;">
              <table role="presentation" cellpadding="0" cellspacing="0" border="0"><tr>
                <td width="34" height="34" align="center" valign="middle" bgcolor="#2f5263" style="width:34px;height:34px;border-radius:9px;background:#2f5263;background-image:linear-gradient(160deg,#3a6173,#243d4a);color:#d7eef7;font:700 12px {Font};">LP</td>
                <td style="padding-left:11px;font-family:{Font};">
                  <div style="font-size:15px;font-weight:600;color:{Text};line-height:1.2;">LAB Portal</div>
                  <div style="font-size:11px;letter-spacing:.04em;color:{Muted};line-height:1.4;">Hyper-V inventory</div>
                </td>
              </tr></table>
            </td></tr>
            <tr><td bgcolor="{Panel}" style="background:{Panel};border:1px solid {Line};border-top:3px solid {acc};border-radius:12px;">
              <table role="presentation" width="100%" cellpadding="0" cellspacing="0" border="0">
              <tr><td class="pad" style="padding:24px 28px 6px 28px;font-family:{Font};">
                <div style="font-family:{Mono};font-size:11px;letter-spacing:.16em;text-transform:uppercase;color:{Accent};margin:0 0 8px 0;">{E(c.Kicker)}</div>
                <h1 style="margin:0 0 6px 0;font-size:22px;line-height:1.3;font-weight:650;letter-spacing:-.01em;color:{Text};">{E(c.Title)}</h1>
            """);
        // The pill uses the mail's tone, with tint behind and accent text. A whitespace-only badge
        // draws nothing.
        if (!string.IsNullOrWhiteSpace(c.Badge))
        {
            sb.Append($"<div style=\"margin:10px 0 2px 0;\"><span style=\"display:inline-block;font-size:12px;font-weight:600;padding:3px 10px;border-radius:999px;background:{tint};color:{acc};\">{E(c.Badge)}</span></div>");
        }
        // Closes the header row opened in the wordmark block; each content block below gets its
        // own padded row in the card's inner table.
        sb.Append("</td></tr>");

        // Blocks render in list order, each in one row whose cell sets the default font, size and
        // colour that inner elements inherit. A block type with no case below leaves an empty
        // padded row.
        foreach (var block in c.Blocks)
        {
            sb.Append($"<tr><td class=\"pad\" style=\"padding:12px 28px 4px 28px;font-family:{Font};font-size:15px;line-height:1.55;color:{Text};\">");
            switch (block)
            {
                case MailBlock.Paragraph p:
                    // Inline lets **bold** and line breaks through after escaping.
                    sb.Append($"<p style=\"margin:0;\">{Inline(p.Text)}</p>");
                    break;

                case MailBlock.FactTable t:
                    sb.Append($"<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\" bgcolor=\"{Panel2}\" style=\"background:{Panel2};border:1px solid {Line};border-radius:10px;\">");
                    for (var i = 0; i < t.Rows.Count; i++)
                    {
                        // Every row but the last gets a bottom rule, so the box's own border is
                        // not doubled. With three rows, rows 0 and 1 get the rule and row 2 does
                        // not.
                        var sep = i == t.Rows.Count - 1 ? "" : $"border-bottom:1px solid {Line};";
                        // The label column is 34% wide, widened to 38% by the fact-l class on
                        // narrow screens. Labels are only escaped, while values also get Inline's
                        // bold and line breaks.
                        sb.Append($"<tr><td class=\"fact-l\" width=\"34%\" valign=\"top\" style=\"padding:9px 14px;{sep}font-size:13px;color:{Muted};\">{E(t.Rows[i].Label)}</td><td valign=\"top\" style=\"padding:9px 14px;{sep}font-size:14px;color:{Text};word-break:break-word;\">{Inline(t.Rows[i].Value)}</td></tr>");
                    }
                    sb.Append("</table>");
                    break;

                case MailBlock.Note n:
                    // A note uses its own tone, not the mail's, so a warning note can sit inside
                    // an Ok mail.
                    var (na, ntint) = ToneColors(n.Tone);
                    sb.Append($"<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\"><tr><td bgcolor=\"{ntint}\" style=\"background:{ntint};border-left:3px solid {na};border-radius:8px;padding:12px 14px;font-size:14px;line-height:1.5;color:{Text};\">{Inline(n.Text)}</td></tr></table>");
                    break;

                case MailBlock.Items it:
                    if (!string.IsNullOrWhiteSpace(it.Title))
                    {
                        sb.Append($"<div style=\"font-size:13px;color:{Muted};margin:0 0 6px 0;\">{E(it.Title)}</div>");
                    }
                    sb.Append($"<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\" bgcolor=\"{Panel2}\" style=\"background:{Panel2};border:1px solid {Line};border-radius:10px;\">");
                    for (var i = 0; i < it.Lines.Count; i++)
                    {
                        // The last item keeps its rule when a More line follows, so the rule falls
                        // between the items and the More text.
                        var sep = i == it.Lines.Count - 1 && it.More == null ? "" : $"border-bottom:1px solid {Line};";
                        sb.Append($"<tr><td width=\"18\" valign=\"top\" style=\"padding:8px 0 8px 14px;{sep}color:{Accent};font-size:14px;\">&#8226;</td><td style=\"padding:8px 14px 8px 6px;{sep}font-size:14px;color:{Text};word-break:break-word;\">{Inline(it.Lines[i])}</td></tr>");
                    }
                    if (it.More != null)
                    {
                        // The empty first cell sits under the bullets, so the More text lines up
                        // with the item text. More is escaped only, with no bold or line breaks.
                        sb.Append($"<tr><td></td><td style=\"padding:8px 14px 8px 6px;font-size:13px;color:{Muted};\">{E(it.More)}</td></tr>");
                    }
                    sb.Append("</table>");
                    break;

                case MailBlock.Grid g:
                    if (!string.IsNullOrWhiteSpace(g.Title))
                    {
                        sb.Append($"<div style=\"font-size:13px;font-weight:600;color:{Text};margin:0 0 6px 0;\">{Inline(g.Title)}</div>");
                    }
                    // Unlike the layout tables, this one has no role="presentation", so its th
                    // headers keep their meaning as a data table.
                    sb.Append($"<table width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\" bgcolor=\"{Panel2}\" style=\"background:{Panel2};border:1px solid {Line};border-radius:10px;border-collapse:separate;\">");
                    sb.Append("<tr>");
                    foreach (var h in g.Headers)
                    {
                        sb.Append($"<th align=\"left\" style=\"padding:8px 12px;border-bottom:1px solid {Line};font-size:11px;font-weight:600;letter-spacing:.04em;text-transform:uppercase;color:{Muted};text-align:left;\">{E(h)}</th>");
                    }
                    sb.Append("</tr>");
                    for (var ri = 0; ri < g.Rows.Count; ri++)
                    {
                        var row = g.Rows[ri];
                        // As with Items, the last row keeps its rule when a More row follows.
                        var lastRow = ri == g.Rows.Count - 1 && g.More == null;
                        var sep = lastRow ? "" : $"border-bottom:1px solid {Line};";
                        // rowTone is the row's tone accent, or plain text colour when the row has
                        // no tone.
                        var rowTone = row.Tone is { } rt ? ToneColors(rt).Accent : Text;
                        sb.Append("<tr>");
                        // Columns follow Headers, not the row. Cells past Headers.Length are
                        // dropped, and missing ones render empty.
                        for (var ci = 0; ci < g.Headers.Length; ci++)
                        {
                            var cell = ci < row.Cells.Length ? row.Cells[ci] : "";
                            // A tint strip on the row's first cell carries the verdict down the row.
                            var strip = ci == 0 && row.Tone is not null && row.ToneCell < 0 ? "border-left:3px solid " + rowTone + ";" : "";
                            // ToneCell chooses where the tone shows. A negative value puts a strip
                            // on the first cell. A column index instead colours that cell's text
                            // in bold, with no strip. For example, ToneCell 2 colours column 2
                            // only. An index past the last column shows the tone nowhere.
                            var color = row.Tone is not null && row.ToneCell == ci ? "color:" + rowTone + ";font-weight:600;" : $"color:{Text};";
                            sb.Append($"<td valign=\"top\" style=\"padding:8px 12px;{sep}{strip}font-size:13.5px;{color}word-break:break-word;\">{Inline(cell)}</td>");
                        }
                        sb.Append("</tr>");
                    }
                    if (g.More != null)
                    {
                        // Spans every header column so the note runs the full table width.
                        sb.Append($"<tr><td colspan=\"{g.Headers.Length}\" style=\"padding:8px 12px;font-size:13px;color:{Muted};\">{E(g.More)}</td></tr>");
                    }
                    sb.Append("</table>");
                    break;

                case MailBlock.CodeBlock cb:
                    if (!string.IsNullOrWhiteSpace(cb.Title))
                    {
                        sb.Append($"<div style=\"font-size:13px;color:{Muted};margin:0 0 6px 0;\">{E(cb.Title)}</div>");
                    }
                    // Line endings become \n before escaping, and then each \n becomes <br>.
                    // pre-wrap keeps runs of spaces and indentation, so "a\r\n  b" renders as a, a
                    // break, then two-space-indented b.
                    sb.Append($"<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\"><tr><td bgcolor=\"#0e1013\" style=\"background:#0e1013;border:1px solid {Line};border-radius:8px;padding:12px 14px;font-family:{Mono};font-size:12.5px;line-height:1.55;color:#d6dde3;white-space:pre-wrap;\">{E(cb.Code.ReplaceLineEndings("\n")).Replace("\n", "<br>")}</td></tr></table>");
                    break;
            }
            sb.Append("</td></tr>");
        }

        // Both are required; a resolved URL with no ActionText draws no button.
        if (action != null && c.ActionText != null)
        {
            // The URL is repeated as a plain link under the button. break-all lets a long URL wrap
            // inside the 600px shell instead of widening it.
            sb.Append($"""
                <tr><td class="pad" style="padding:18px 28px 4px 28px;">
                  <table role="presentation" cellpadding="0" cellspacing="0" border="0"><tr>
                    <td bgcolor="{Btn}" style="background:{Btn};border-radius:8px;">
                      <a href="{E(action)}" style="display:inline-block;padding:10px 18px;font-family:{Font};font-size:14px;font-weight:600;color:{BtnText};text-decoration:none;border-radius:8px;">{E(c.ActionText)} &rarr;</a>
                    </td></tr></table>
                  <div style="font-family:{Font};font-size:12px;color:{Muted};margin-top:8px;word-break:break-all;"><a href="{E(action)}" style="color:{Muted};text-decoration:underline;">{E(action)}</a></div>
                </td></tr>
                """);
        }

        // font-size and line-height 0 keep the &nbsp; from adding height, so the spacer is exactly
        // its 22px padding. The base-URL link in the footer appears only when baseUrl is non-null.
        sb.Append($"""
              <tr><td style="padding:0 0 22px 0;font-size:0;line-height:0;">&nbsp;</td></tr>
              </table>
            </td></tr>
            <tr><td class="pad" style="padding:16px 6px 0 6px;font-family:{Font};font-size:12px;line-height:1.5;color:{Muted};">
              {Inline(c.Footer)}<br>
              Times are {E(ZoneLabel())}.{(baseUrl == null ? "" : $" &middot; <a href=\"{E(baseUrl)}\" style=\"color:{Muted};\">{E(baseUrl)}</a>")}
            </td></tr>
            </table>
            </td></tr></table>
            </body></html>
            """);
        // Nothing is cached, so each call rebuilds the whole document.
        return sb.ToString();
    }

    /// <summary>The text/plain alternative.</summary>
    public static string PlainText(MailContent c, string baseUrl)
    {
        var sb = new StringBuilder();
        // The title is written as given, without Plain, so any ** in it stays.
        sb.AppendLine(c.Title);
        if (!string.IsNullOrWhiteSpace(c.Badge))
        {
            sb.AppendLine(c.Badge);
        }
        // The underline is the title's length clamped to 10..60. A 4-character title gets 10 '='
        // and a 75-character one gets 60.
        sb.AppendLine(new string('=', Math.Min(60, Math.Max(10, c.Title.Length))));

        foreach (var block in c.Blocks)
        {
            // A blank line separates the header and each block from the one before.
            sb.AppendLine();
            switch (block)
            {
                case MailBlock.Paragraph p:
                    sb.AppendLine(Plain(p.Text));
                    break;

                case MailBlock.Note n:
                    // Continuation lines are indented two spaces so a multi-line note hangs under
                    // the "! " marker: "a\nb" becomes "! a" then "  b".
                    sb.AppendLine("! " + Plain(n.Text).Replace("\n", "\n  "));
                    break;

                case MailBlock.FactTable t:
                    // w is the longest label plus one for its colon, and PadRight(w + 1) adds one
                    // space after that. With labels "Host" and "VM", w is 5, and both "Host:" and
                    // "VM:" pad to 6, so the values start in the same column.
                    var w = t.Rows.Max(r => r.Label.Length) + 1;
                    foreach (var (label, value) in t.Rows)
                    {
                        sb.AppendLine((label + ":").PadRight(w + 1) + Plain(value));
                    }
                    break;

                case MailBlock.Items it:
                    if (!string.IsNullOrWhiteSpace(it.Title))
                    {
                        // The title and More are written raw here, unlike the lines, which pass
                        // through Plain.
                        sb.AppendLine(it.Title);
                    }
                    foreach (var line in it.Lines)
                    {
                        sb.AppendLine("- " + Plain(line));
                    }
                    if (it.More != null)
                    {
                        sb.AppendLine(it.More);
                    }
                    break;

                case MailBlock.Grid g:
                    if (!string.IsNullOrWhiteSpace(g.Title))
                    {
                        sb.AppendLine(Plain(g.Title));
                    }
                    // Each row is projected onto Headers as in the HTML grid: extra cells are
                    // dropped, missing ones become "", and ** markers are stripped.
                    var rows = g.Rows.Select(r => g.Headers.Select((_, i) => Plain(i < r.Cells.Length ? r.Cells[i] : "")).ToArray()).ToList();
                    // A column is as wide as its header or its longest cell, capped at 40. Longer
                    // cells are not cut; they push the rest of that row right. A header "Name"
                    // with cells of 7 and 52 characters gives 40.
                    var widths = g.Headers.Select((h, i) => Math.Min(40, Math.Max(h.Length, rows.Count == 0 ? 0 : rows.Max(r => r[i].Length)))).ToArray();
                    // Within this method Line is this local function, hiding the border-colour
                    // constant, and the lambda's c is a cell, not the MailContent. TrimEnd drops
                    // the last column's padding.
                    string Line(string[] cells) => string.Join("  ", cells.Select((c, i) => c.PadRight(widths[i]))).TrimEnd();
                    sb.AppendLine(Line(g.Headers));
                    // The rule under the headers is a run of dashes for each column, at that
                    // column's width.
                    sb.AppendLine(Line(widths.Select(w => new string('-', w)).ToArray()));
                    foreach (var r in rows)
                    {
                        sb.AppendLine(Line(r));
                    }
                    if (g.More != null)
                    {
                        sb.AppendLine(g.More);
                    }
                    break;

                case MailBlock.CodeBlock cb:
                    if (!string.IsNullOrWhiteSpace(cb.Title))
                    {
                        sb.AppendLine(cb.Title);
                    }
                    sb.AppendLine();
                    // Splitting on \n and trimming \r gives clean lines for both LF and CRLF
                    // input. The four-space indent marks the code.
                    foreach (var line in cb.Code.Split('\n'))
                    {
                        sb.AppendLine("    " + line.TrimEnd('\r'));
                    }
                    break;
            }
        }

        // Resolved again here, independently of Html, with the same both-required rule.
        var action = MailLinks.Absolute(baseUrl, c.ActionUrl);
        if (c.ActionText != null && action != null)
        {
            sb.AppendLine();
            sb.AppendLine($"{c.ActionText}: {action}");
        }
        sb.AppendLine();
        // Separates the body from the footer.
        sb.AppendLine("--");
        sb.AppendLine(Plain(c.Footer));
        sb.AppendLine($"Times are {ZoneLabel()}.");
        return sb.ToString();
    }

    /// <summary>The server's configured zone with its current UTC offset, e.g. "&lt;zone id&gt; (UTC+10:30)".</summary>
    private static string ZoneLabel()
    {
        var zone = PortalTime.Zone;
        var offset = zone.GetUtcOffset(DateTime.UtcNow);
        // The custom hh:mm format drops the sign, so it is added by hand: an offset of -5h prints
        // "UTC-05:00". The offset is taken for the current instant, so daylight saving is applied
        // as of sending time.
        return $"{zone.Id} (UTC{(offset < TimeSpan.Zero ? "-" : "+")}{offset:hh\\:mm})";
    }

    /// <summary>
    /// Null becomes an empty string, so optional fields encode to nothing instead of failing.
    /// </summary>
    private static string E(string s) => System.Net.WebUtility.HtmlEncode(s ?? "");

    /// <summary>
    /// Escape, then promote the two things log excerpts need: **bold** and newlines.
    /// Escaping first means a log line cannot smuggle markup in.
    /// </summary>
    private static string Inline(string s)
        => Regex.Replace(E(s), @"\*\*(.+?)\*\*", $"<strong style=\"color:{Text};font-weight:650;\">$1</strong>")
            .Replace("\r\n", "\n").Replace("\n", "<br>");

    /// <summary>
    /// Only strips the ** markers and does no escaping, since the text part is not HTML. It expects
    /// non-null text.
    /// </summary>
    private static string Plain(string s)
        => s.Replace("**", "");
}
