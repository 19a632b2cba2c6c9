/*
 * Wires the rating module into the container. One shared Npgsql data source feeds the snake-case
 * DbContext. MediatR scans this assembly and the config hub client's for handlers. The bus gets
 * one consumer per message type. ProcessTask is scheduled on the interval read from
 * Scheduler:ProcessTaskInterval.
 */
using Core.RabbitMqTransport;
using Core.TimeScheduling;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.CustomerRating.AcceptCustomerRating.Calculation.RabbitMQ;
using PublisherBackend.CustomerRating.AcceptCustomerRating.Calculation.ScheduledTask;
using PublisherBackend.Storage;
using BalanceEvents = PublisherBackend.CustomerManagement.Events.Balance;
using BasedOnBalance = PublisherBackend.CustomerRating.RecalculateWinners.BasedOnBalance;

namespace PublisherBackend.CustomerRating;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the whole module: storage, MediatR handlers, config hub, HTTP clients, the bus
    /// with its consumers and publishers, and the scheduled recalculation of ratings.
    /// </summary>
    public static IServiceCollection AddCustomerRating(this IServiceCollection services, IConfiguration configuration)
    {
        // Built once, on first resolve, from the PublisherBackend connection string, and shared by
        // every context the next registration creates.
        services.AddSingleton(_ => NpgsqlDataSource.Create(configuration.GetConnectionString("PublisherBackend")!));
        services.AddDbContext<PublisherBackendDbContext>((provider, options) => options
            .UseNpgsql(provider.GetRequiredService<NpgsqlDataSource>())
            .UseSnakeCaseNamingConvention());
        services.AddMediatR(typeof(ServiceCollectionExtensions).Assembly, typeof(IConfigHubClient).Assembly);
        services.AddHttpClient();
        services.AddSingleton<IConfigHubClient, ConfigHubClient>();

        // The two balance consumers take the CustomerManagement balance event types; the last one
        // takes the module's own per-list recalculation event.
        services.AddRabbitMqTransport(configuration.GetSection("RabbitMq"))
            .AddBusConsumer<CustomerRatingEvent, CalculateConsumer>()
            .AddBusConsumer<BalanceEvents.CustomerBalanceUpdated.EventIn, BasedOnBalance.CustomerBalanceUpdated.EventHandler>()
            .AddBusConsumer<BalanceEvents.CustomersBalancesUpdated.EventIn, BasedOnBalance.CustomersBalancesUpdated.EventHandler>()
            .AddBusConsumer<BasedOnBalance.ByWinnersList.Event, BasedOnBalance.ByWinnersList.EventHandler>();

        // If Scheduler:ProcessTaskInterval is absent, GetValue yields TimeSpan.Zero.
        services.AddScheduledTask<ProcessTask>(configuration.GetValue<TimeSpan>("Scheduler:ProcessTaskInterval"));
        return services;
    }
}
