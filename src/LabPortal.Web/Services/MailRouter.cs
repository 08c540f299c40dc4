using LabPortal.Core;

namespace LabPortal.Web.Services;

public sealed class MailRouter : IEmailSender
{
    private readonly AppSettings _settings;
    private readonly SmtpEmailSender _smtp;
    private readonly GraphEmailSender _graph;
    private readonly ILogger<MailRouter> _log;

    public MailRouter(AppSettings settings, SmtpEmailSender smtp, GraphEmailSender graph, ILogger<MailRouter> log)
    {
        _settings = settings;
        _smtp = smtp;
        _graph = graph;
        _log = log;
    }

    /// <summary>
    /// With Graph selected, Smtp.Enabled is the on/off switch for mail: on sends through
    /// Graph, off only writes the message to the log. Otherwise the SMTP sender is used.
    /// </summary>
    public Task<bool> SendAsync(IReadOnlyCollection<string> to, MailContent mail, CancellationToken ct, bool required = false)
    {
        var o = _settings.Current;
        // Graph is used only when mail is on and Graph is selected.
        if (o.Smtp.Enabled && o.Graph.IsGraph)
            return _graph.SendAsync(to, mail, ct, required);

        if (!o.Smtp.Enabled && o.Graph.IsGraph)
        {
            _log.LogInformation("Email (not sent, mail is off) to {To}: {Subject}", string.Join(", ", to), mail.Subject);
            // Callers passing required get an exception instead of false, so they can report that
            // mail is off.
            if (required) throw new InvalidOperationException("Mail is off. Enable it in Settings → Mail.");
            return Task.FromResult(false);
        }

        // Smtp.Enabled is not checked on this path.
        return _smtp.SendAsync(to, mail, ct, required);
    }
}
