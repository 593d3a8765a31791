using Microsoft.Extensions.Hosting;

namespace Oblatix.ManicTime.Shared.StartupServices;

/// <summary>
/// Starts every startup service with the program and stops them, last first, when it stops.
/// </summary>
public class StartupServicesHostedService : IHostedService
{
    private readonly IStartupService[] _startupServices;

    public StartupServicesHostedService(IEnumerable<IStartupService> startupServices)
    {
        _startupServices = startupServices.ToArray();
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        foreach (var startupService in _startupServices)
        {
            // One at a time: each service finishes starting before the next begins, and a throw
            // stops the rest from starting.
            await startupService.StartAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Reverse order, so each service stops before the ones started ahead of it.
        foreach (var startupService in _startupServices.Reverse())
        {
            await startupService.StopAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
