namespace LabPortal.Web.Services;

/// <summary>The colour a mail, a note or a table cell carries.</summary>
public enum MailTone
{
    Info,
    Ok,
    Warn,
    Bad,
}
