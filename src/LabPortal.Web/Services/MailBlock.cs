using System.Collections.Generic;

namespace LabPortal.Web.Services;

/// <summary>
/// Vendor-neutral email document: one parameter set, no HTML in callers.
/// </summary>
public abstract record MailBlock
{
    public sealed record Paragraph(string Text) : MailBlock;

    /// <summary>Fact rows as (label, value) pairs.</summary>
    public sealed record FactTable(List<(string Label, string Value)> Rows) : MailBlock;

    /// <summary>
    /// Tone colours the whole note. A Grid instead takes tone per row through MailTableRow.
    /// </summary>
    public sealed record Note(string Text, MailTone Tone) : MailBlock;

    public sealed record Items(string Title, List<string> Lines, string More) : MailBlock;

    public sealed record CodeBlock(string Title, string Code) : MailBlock;

    /// <summary>
    /// Headers and each row's Cells are separate arrays, and nothing here checks that their lengths
    /// match.
    /// </summary>
    public sealed record Grid(string Title, string[] Headers,
        List<MailTableRow> Rows, string More) : MailBlock;
}

/// <summary>One data row of a mail table: the cell strings, an optional
/// tone, and the index of the toned cell (-1 by default).</summary>
public sealed record MailTableRow(string[] Cells, MailTone? Tone = null, int ToneCell = -1);
