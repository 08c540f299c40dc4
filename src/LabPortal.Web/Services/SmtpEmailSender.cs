/*
 * Sends rendered mail over SMTP using the current saved settings. SendAsync renders the content
 * into HTML and plain text, then cleans the recipient list. With no recipients, or with SMTP
 * disabled or no host set, it returns false, or throws when required is true. Otherwise it builds
 * a new client and message for this call and returns true once the send completes. Transport
 * errors are rethrown as InvalidOperationException naming host and port, while cancellation passes
 * through unchanged.
 */
using System.Net;
using System.Net.Mail;
using Microsoft.Extensions.Logging;

namespace LabPortal.Web.Services;

/// <summary>
/// SMTP mail transport with the saved SMTP settings (Settings page).
/// Always sends both plain text and HTML (alternate views).
/// </summary>
public sealed class SmtpEmailSender : IEmailSender
{
    private readonly AppSettings _settings;
    private readonly ILogger<SmtpEmailSender> _logger;
    public SmtpEmailSender(AppSettings settings, ILogger<SmtpEmailSender> log)
    {
        _settings = settings;
        _logger = log;
    }
    
    public async Task<bool> SendAsync(IReadOnlyCollection<string> to, MailContent content, CancellationToken ct, bool required = false)
    {
        string subject = content.Subject;
        var (html, plainText) = MailRenderer.Render(content, MailLinks.Base(_settings.Current));
        SmtpOptions smtp = _settings.Current.Smtp;
        List<string> dest = (from x in to
                             where !string.IsNullOrWhiteSpace(x)
                             select x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (dest.Count == 0)
        {
            if (required)
            {
                throw new InvalidOperationException("No recipients.");
            }
            return false;
        }

        // Instead of sending, the plain-text body is written to the log at Information level.
        if (!smtp.Enabled || string.IsNullOrWhiteSpace(smtp.Host))
        {
            _logger.LogInformation("Email (not sent, SMTP disabled) to {To}: {Subject}\n{Body}", string.Join(", ", dest), subject, plainText);
            if (required)
            {
                throw new InvalidOperationException("SMTP is disabled. Enable it in Settings.");
            }
            return false;
        }
        // Unlike the two checks above, a missing sender throws even when required is false.
        if (string.IsNullOrWhiteSpace(smtp.From))
        {
            throw new InvalidOperationException("Lab:Smtp:From is empty.");
        }
        try
        {
            using (var smtpClient = new SmtpClient(smtp.Host, smtp.Port)
            {
                EnableSsl = smtp.UseSsl, DeliveryMethod = SmtpDeliveryMethod.Network
            })
            {
                // Zero or negative falls back to 20 seconds, and anything under 5 is raised to 5:
                // 0 gives 20000 ms, 3 gives 5000 ms, 30 gives 30000 ms.
                smtpClient.Timeout = Math.Max(5, smtp.TimeoutSeconds <= 0 ? 20 : smtp.TimeoutSeconds) * 1000;
                // An explicit user takes precedence over UseDefaultCredentials; with neither, no
                // credentials are set.
                if (!string.IsNullOrWhiteSpace(smtp.User))
                {
                    smtpClient.Credentials = new NetworkCredential(smtp.User, smtp.Password);
                }
                else if (smtp.UseDefaultCredentials)
                {
                    smtpClient.UseDefaultCredentials = true;
                }
                using (var msg = new MailMessage
                {
                    From = new MailAddress(smtp.From, "LAB Portal"),
                    Subject = subject,
                    SubjectEncoding = System.Text.Encoding.UTF8,
                    Body = plainText,
                    BodyEncoding = System.Text.Encoding.UTF8,
                    IsBodyHtml = false
                })
                {
                    msg.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(plainText, System.Text.Encoding.UTF8, "text/plain"));
                    msg.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(html, System.Text.Encoding.UTF8, "text/html"));
                    foreach (string x in dest)
                    {
                        // A malformed address throws here and is rewrapped by the general catch
                        // below.
                        msg.To.Add(x);
                    }
                    await smtpClient.SendMailAsync(msg, ct);
                    _logger.LogInformation("Sent email to {To}: {Subject}", string.Join(", ", dest), subject);
                    return true;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Rethrown before the general catch so callers see cancellation rather than a wrapped
            // SMTP failure.
            throw;
        }
        catch (Exception ex)
        {
            // The inner message is appended in parentheses when present, since it often holds the
            // socket or server detail.
            string text = ex.InnerException == null ? ex.Message : ex.Message + " (" + ex.InnerException.Message + ")";
            _logger.LogError(ex, "SMTP {Host}:{Port} failed for {To}", smtp.Host, smtp.Port, string.Join(", ", dest));
            // The original exception is kept as the inner exception.
            throw new InvalidOperationException($"{smtp.Host}:{smtp.Port} — {text}", ex);
        }
    }
}
