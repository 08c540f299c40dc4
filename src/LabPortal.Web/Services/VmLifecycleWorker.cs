/*
 * Runs a background loop that waits 20 seconds after startup, then repeatedly creates a fresh
 * service scope, resolves VmLifecycle from it and awaits TickAsync, pausing one minute between
 * passes. An exception from a pass is logged as a warning and the loop carries on, while
 * cancellation during either wait ends the service.
 */
using Microsoft.Extensions.Hosting;

namespace LabPortal.Web.Services;

// Drives the lifecycle policy every minute.
public sealed class VmLifecycleWorker : BackgroundService
{
    private readonly IServiceScopeFactory scopes;
    private readonly ILogger<VmLifecycleWorker> log;

    public VmLifecycleWorker(IServiceScopeFactory scopes, ILogger<VmLifecycleWorker> log)
    {
        this.scopes = scopes;
        this.log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Let the server finish starting before the first pass.
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(20), stoppingToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Each pass gets its own scope, so VmLifecycle and its scoped dependencies are
                // created anew and disposed when the using ends, before the wait.
                using var scope = scopes.CreateScope();
                await scope.ServiceProvider.GetRequiredService<VmLifecycle>().TickAsync(stoppingToken);
            }
            catch (Exception ex)
            {
                // Catching everything keeps one failed tick from stopping the worker; if shutdown
                // caused it, the delay below throws at once and breaks the loop.
                log.LogWarning(ex, "VM lifecycle worker");
            }

            try
            {
                // The minute counts from the end of a pass, so passes start a minute plus the
                // tick's own duration apart.
                await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }
}
