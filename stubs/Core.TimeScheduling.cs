// Stand-in for the Core.TimeScheduling library, which no registry serves: runs each registered
// task at start and then on its interval.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Core.TimeScheduling;

public interface IScheduledTask
{
    Task ExecuteAsync(CancellationToken cancellationToken);
}

public static class TimeSchedulingExtensions
{
    /// <summary>
    /// Runs TTask at start and then every interval, each run in its own scope.
    /// </summary>
    public static IServiceCollection AddScheduledTask<TTask>(this IServiceCollection services, TimeSpan interval)
        where TTask : class, IScheduledTask
    {
        services.AddScoped<TTask>();
        services.AddHostedService(provider => new ScheduledTaskRunner<TTask>(
            provider.GetRequiredService<IServiceScopeFactory>(),
            provider.GetRequiredService<ILogger<ScheduledTaskRunner<TTask>>>(),
            interval));
        return services;
    }
}

internal sealed class ScheduledTaskRunner<TTask>(IServiceScopeFactory scopes, ILogger<ScheduledTaskRunner<TTask>> logger, TimeSpan interval)
    : BackgroundService where TTask : class, IScheduledTask
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(interval);
        do
        {
            try
            {
                using var scope = scopes.CreateScope();
                await scope.ServiceProvider.GetRequiredService<TTask>().ExecuteAsync(stoppingToken);
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Scheduled task {Task} failed", typeof(TTask).Name);
            }
        } while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}
