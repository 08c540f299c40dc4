namespace LabPortal.Web.Services;

/// <summary>
/// Sends one mail to all recipients. False when skipped (mail off, no recipients); with required
/// set, a skip throws instead. A failed send always throws.
/// </summary>
public interface IEmailSender
{
    Task<bool> SendAsync(IReadOnlyCollection<string> to, MailContent content, CancellationToken ct, bool required = false);
}
