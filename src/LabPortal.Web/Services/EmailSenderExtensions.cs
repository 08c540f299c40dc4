/*
 * Lets callers send a plain-text subject and body by wrapping them with MailContent.FromText.
 */
namespace LabPortal.Web.Services;

public static class EmailSenderExtensions
{
    /// <summary>Back-compat: plain-text callers.</summary>
    public static Task<bool> SendAsync(this IEmailSender sender, IReadOnlyCollection<string> to,
        string subject, string body, CancellationToken ct, bool required = false)
        => sender.SendAsync(to, MailContent.FromText(subject, body), ct, required);
}
