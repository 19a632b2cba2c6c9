using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Core.RabbitMqTransport;
using MediatR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerRating.Tests;

[CollectionDefinition(nameof(HostFixture))]
public class HostCollection : ICollectionFixture<HostFixture>
{
}

/// <summary>
/// The program's host, built by AddCustomerRating against the services of scripts/start-services,
/// with an events API on this machine that records what is posted to it.
/// </summary>
public sealed class HostFixture : IAsyncLifetime
{
    private readonly HttpListener _eventsApi = new();

    public IHost Host { get; private set; } = null!;

    public string EventsApiUrl { get; } = $"http://localhost:{FreePort()}/";

    public ConcurrentQueue<string> PostedEvents { get; } = new();

    public async Task InitializeAsync()
    {
        _eventsApi.Prefixes.Add(EventsApiUrl);
        _eventsApi.Start();
        _ = Task.Run(ReceiveEventsAsync);
        Host = BuildHost();
        await Host.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await Host.StopAsync();
        Host.Dispose();
        _eventsApi.Close();
    }

    /// <summary>
    /// A host made the way the start makes it, posting events to the recording events API.
    /// </summary>
    public IHost BuildHost()
    {
        var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            ContentRootPath = AppContext.BaseDirectory
        });
        builder.Configuration["ConfigHub:eventsApiBaseUrl"] = EventsApiUrl;
        builder.Services.AddCustomerRating(builder.Configuration);
        return builder.Build();
    }

    public async Task<T> Send<T>(IRequest<T> request)
    {
        using var scope = Host.Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<IMediator>().Send(request);
    }

    public Task Publish<T>(T message) => Host.Services.GetRequiredService<IBusPublisher<T>>().Publish(message);

    public async Task<T> Db<T>(Func<PublisherBackendDbContext, Task<T>> action)
    {
        using var scope = Host.Services.CreateScope();
        return await action(scope.ServiceProvider.GetRequiredService<PublisherBackendDbContext>());
    }

    /// <summary>
    /// Runs SQL with the values as positional parameters ($1, $2, ...).
    /// </summary>
    public async Task Exec(string sql, params object?[] values)
    {
        await using var command = Host.Services.GetRequiredService<NpgsqlDataSource>().CreateCommand(sql);
        foreach (var value in values)
        {
            command.Parameters.Add(new NpgsqlParameter { Value = value ?? DBNull.Value });
        }

        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Now, to the second.
    /// </summary>
    public static DateTime Time(double days = 0)
    {
        var now = DateTime.UtcNow.AddDays(days);
        return now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
    }

    public async Task<Guid> Campaign()
    {
        var campaign = new Campaign { Id = Guid.NewGuid(), Name = "Campaign", Currency = "RUB" };
        await Db(db => db.Campaigns.Add(campaign).Context.SaveChangesAsync());
        return campaign.Id;
    }

    /// <summary>
    /// Registers a customer of the publisher and gives the customer's id.
    /// </summary>
    public async Task<string> Customer(Guid publisherId, string firstName, string? email = null, string? phoneCode = null, string? phoneNumber = null)
    {
        var customerId = Guid.NewGuid().ToString();
        await Exec("INSERT INTO customer_registrations (customer_id, publisher_id, first_name, email, phone_code, phone_number) VALUES ($1, $2, $3, $4, $5, $6)",
            customerId, publisherId, firstName, email, phoneCode, phoneNumber);
        return customerId;
    }

    public async Task<Guid> Track(Guid publisherId, Guid campaignId)
    {
        var trackId = Guid.NewGuid();
        await Exec("INSERT INTO tracks (id, publisher_id, campaign_id) VALUES ($1, $2, $3)", trackId, publisherId, campaignId);
        return trackId;
    }

    /// <summary>
    /// A QR scan of a receipt whose track earned the cashback; gives the receipt's id.
    /// </summary>
    public async Task<Guid> QrScan(Guid publisherId, Guid trackId, string customerId, DateTime createdAt, long cashback, DateTime? receiptDate = null)
    {
        var receiptId = Guid.NewGuid();
        await Exec("INSERT INTO qr_scans (id, publisher_id, customer_id, receipt_id, receipt_date, created_at) VALUES ($1, $2, $3, $4, $5, $6)",
            Guid.NewGuid(), publisherId, customerId, receiptId, receiptDate ?? createdAt, createdAt);
        await Exec("INSERT INTO track_receipts (id, publisher_id, track_id, receipt_id, cashback) VALUES ($1, $2, $3, $4, $5)",
            Guid.NewGuid(), publisherId, trackId, receiptId, cashback);
        return receiptId;
    }

    /// <summary>
    /// A scan of a document whose item track earned the cashback.
    /// </summary>
    public async Task Scan(Guid publisherId, Guid trackId, string customerId, DateTime createdAt, long cashback, DateTime documentCreatedAt)
    {
        var documentId = Guid.NewGuid();
        await Exec("INSERT INTO documents (id, created_at) VALUES ($1, $2)", documentId, documentCreatedAt);
        await Exec("INSERT INTO scans (id, publisher_id, customer_id, document_id, created_at) VALUES ($1, $2, $3, $4, $5)",
            Guid.NewGuid(), publisherId, customerId, documentId, createdAt);
        await Exec("INSERT INTO track_receipt_items (id, publisher_id, track_id, receipt_id, cashback) VALUES ($1, $2, $3, $4, $5)",
            Guid.NewGuid(), publisherId, trackId, documentId, cashback);
    }

    /// <summary>
    /// The stored results of a rating period by customer.
    /// </summary>
    public Task<Dictionary<string, (int Range, long Amount)>> Results(Guid ratingAcceptId) => Db(db => db.RatingAcceptCustomers
        .Where(x => x.RatingAcceptId == ratingAcceptId)
        .ToDictionaryAsync(x => x.CustomerId, x => (x.Range, x.Amount)));

    public static async Task WaitFor(Func<Task<bool>> condition, int seconds = 20)
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); !await condition(); await Task.Delay(200))
        {
            Assert.True(DateTime.UtcNow < until, "The expected result did not come in time.");
        }
    }

    private async Task ReceiveEventsAsync()
    {
        while (_eventsApi.IsListening)
        {
            var context = await _eventsApi.GetContextAsync();
            using (var reader = new StreamReader(context.Request.InputStream))
            {
                PostedEvents.Enqueue($"{context.Request.HttpMethod} {context.Request.Url!.AbsolutePath} {await reader.ReadToEndAsync()}");
            }

            context.Response.StatusCode = 202;
            context.Response.Close();
        }
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
