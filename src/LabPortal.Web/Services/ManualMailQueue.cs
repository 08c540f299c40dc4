/*
 * Holds manual mail batches in an in-memory channel and sends them from one hosted background
 * loop. Enqueue adds the batch's message count to a shared counter before writing, and the loop
 * takes one off per message attempted, so Pending tracks what is left across all batches. Each
 * batch gets its own DI scope for the sender and database context. Recipients go one at a time,
 * with pauses only in batches over 25. Each batch then writes one summary admin entry, plus one
 * failure record if any recipient failed.
 */
using System.Threading.Channels;
using LabPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace LabPortal.Web.Services;

/// <summary>A queued one-off notice, already resolved to recipients and bodies.</summary>
public sealed record ManualMailBatch(
    string Actor,
    string Subject,
    string Audience,
    IReadOnlyList<(string To, MailContent Content)> Mails);

/// <summary>
/// Sends queued manual notices one by one, paced, off the request thread - the admin
/// gets the count straight away. Failures are collected and reported in the admin log
/// and one failure entry per batch, never one per recipient.
/// </summary>
public sealed class ManualMailQueue : BackgroundService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _config;
    private readonly ILogger<ManualMailQueue> _log;
    /// <summary>
    /// Unbounded, and the writer is never completed, so TryWrite in Enqueue accepts every batch and
    /// the loop reads until shutdown.
    /// </summary>
    private readonly Channel<ManualMailBatch> _queue = Channel.CreateUnbounded<ManualMailBatch>();
    private int _pending;

    public ManualMailQueue(IServiceScopeFactory scopes, Microsoft.Extensions.Configuration.IConfiguration config, ILogger<ManualMailQueue> log)
    {
        _scopes = scopes;
        _config = config;
        _log = log;
    }

    /// <summary>Messages left to send across every queued batch.</summary>
    public int Pending => Volatile.Read(ref _pending);

    /// <summary>
    /// Read on each pause, so a configuration change applies to the next one. The default is 2200
    /// ms, clamped to 0..60000, so 90000 becomes 60000.
    /// </summary>
    private TimeSpan Delay
        => TimeSpan.FromMilliseconds(Math.Clamp(_config.GetValue("Lab:ManualMailDelayMs", 2200), 0, 60000));

    public void Enqueue(ManualMailBatch batch)
    {
        // The count is added before the write, so the loop can never decrement a batch that was
        // not yet counted.
        Interlocked.Add(ref _pending, batch.Mails.Count);
        _queue.Writer.TryWrite(batch);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await foreach (var batch in _queue.Reader.ReadAllAsync(stoppingToken))
        {
            var sent = 0;
            var failed = new List<string>();
            string? firstError = null;
            using (var scope = _scopes.CreateScope())
            {
                var mail = scope.ServiceProvider.GetRequiredService<IEmailSender>();
                var db = scope.ServiceProvider.GetRequiredService<LabPortalDbContext>();

                for (var i = 0; i < batch.Mails.Count; i++)
                {
                    var (to, content) = batch.Mails[i];
                    try
                    {
                        // A false return is a failure without an exception, so firstError can stay
                        // null when every failure is of this kind.
                        if (await mail.SendAsync([to], content, stoppingToken))
                        {
                            sent++;
                        }
                        else
                        {
                            failed.Add(to);
                        }
                    }
                    catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                    {
                        // Shutdown leaves mid-batch with no summary entry, and the unsent messages
                        // stay counted in Pending.
                        return;
                    }
                    catch (Exception ex)
                    {
                        _log.LogWarning(ex, "Manual mail '{Subject}' to {To} failed", batch.Subject, to);
                        failed.Add(to);
                        firstError ??= ex.Message;
                    }
                    finally
                    {
                        // Decrements once per attempt, whether it succeeded, failed or was
                        // cancelled.
                        Interlocked.Decrement(ref _pending);
                    }

                    // Batches of 25 or fewer go out back to back, and no pause follows the last
                    // message.
                    if (batch.Mails.Count > 25 && i < batch.Mails.Count - 1)
                    {
                        await Task.Delay(Delay, stoppingToken);
                    }
                }

                try
                {
                    var detail = $"\"{batch.Subject}\" to {batch.Audience}: {sent} of {batch.Mails.Count} sent";
                    if (failed.Count > 0)
                    {
                        // At most 20 failed addresses are listed, followed by " ..." if there are
                        // more.
                        detail += $"; failed: {string.Join(", ", failed.Take(20))}{(failed.Count > 20 ? " ..." : "")} - {firstError}";
                    }
                    AdminLog.Add(db, batch.Actor, AdminLog.Mail, "manual",
                        failed.Count == 0 ? "ManualMailSent" : "ManualMailPartial", detail);
                    if (failed.Count > 0)
                    {
                        PortalMail.LogFailure(db, batch.Subject, $"{failed.Count} recipient(s): {firstError}");
                    }
                    // Both entries are saved together; if this fails, the error is only logged and
                    // the loop moves on.
                    await db.SaveChangesAsync(stoppingToken);
                }
                catch (Exception ex)
                {
                    _log.LogWarning(ex, "Could not log manual mail result");
                }
            }
        }
    }
}
