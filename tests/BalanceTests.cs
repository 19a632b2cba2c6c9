using System.Text;
using Core.Storage.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using PublisherBackend.Storage.Models;
using RabbitMQ.Client;
using static PublisherBackend.CustomerRating.Tests.HostFixture;
using BalanceUpdated = PublisherBackend.CustomerManagement.Events.Balance.CustomerBalanceUpdated.EventIn;
using BalancesUpdated = PublisherBackend.CustomerManagement.Events.Balance.CustomersBalancesUpdated.EventIn;

namespace PublisherBackend.CustomerRating.Tests;

[Collection(nameof(HostFixture))]
public class BalanceTests(HostFixture host)
{
    private async Task<(Guid PublisherId, Guid ListId)> BalanceList()
    {
        var publisherId = Guid.NewGuid();
        var list = await host.Send(WinnersListTests.NewList(publisherId, "AutomaticBasedOnBalance", "RUB"));
        return (publisherId, list.Id);
    }

    private Task<List<DbWinner>> Live(Guid listId) => host.Db(db => db.Winners.NotDeleted()
        .Where(x => x.WinnersListId == listId).OrderBy(x => x.Range).ToListAsync());

    /// <summary>
    /// Sends the message as another service would: JSON on the queue named by its type.
    /// </summary>
    private static void SendFromOutside<T>(T message)
    {
        using var connection = new ConnectionFactory { HostName = "localhost" }.CreateConnection();
        using var channel = connection.CreateModel();
        channel.BasicPublish("", typeof(T).FullName, null, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message)));
    }

    [Fact]
    public async Task CustomerBalanceUpdated_KeepsTheWinnersOfBalanceListsAndPostsTheTotal()
    {
        var (publisherId, listId) = await BalanceList();
        var (ann, bob) = (await host.Customer(publisherId, "Ann", "ann@mail.ru"), await host.Customer(publisherId, "Bob", "bob@mail.ru"));

        var balanceTime = DateTime.UtcNow.AddSeconds(-2);
        SendFromOutside(new BalanceUpdated(publisherId, ann, "RUB", 500, balanceTime));
        await WaitFor(async () => (await Live(listId)).Count == 1);
        await WaitFor(() => Task.FromResult(host.PostedEvents.Any(x =>
            x.StartsWith("POST /v4/events ") && x.Contains(listId.ToString()) && x.Contains("\"TotalCurrentValue\":500"))));
        Assert.Equal((ann, 500L, "**n@mail.ru"), (await Live(listId)).Select(x => (x.CustomerId, x.CurrentValue!.Value, x.MaskedCustomerId)).Single());

        SendFromOutside(new BalanceUpdated(publisherId, ann, "RUB", 100, Time(-1)));
        SendFromOutside(new BalanceUpdated(publisherId, ann, "RUB", 700, balanceTime.AddSeconds(1)));
        SendFromOutside(new BalanceUpdated(publisherId, bob, "RUB", 300, DateTime.UtcNow));
        await WaitFor(async () => (await Live(listId)).Count == 2);
        Assert.Equal([(ann, 700L, 1), (bob, 300L, 2)], (await Live(listId)).Select(x => (x.CustomerId, x.CurrentValue!.Value, x.Range)));

        SendFromOutside(new BalanceUpdated(publisherId, ann, "RUB", 0, DateTime.UtcNow));
        await WaitFor(async () => (await Live(listId)).Count == 1);
        Assert.Equal((bob, 1), (await Live(listId)).Select(x => (x.CustomerId, x.Range)).Single());

        // A failed post of the total leaves the next list of the currency still kept.
        var (otherPublisherId, otherListId) = await BalanceList();
        var copyId = await host.Db(async db =>
        {
            var copy = await db.WinnersLists.AsNoTracking().SingleAsync(x => x.Id == otherListId);
            copy.Id = Guid.NewGuid();
            db.WinnersLists.Add(copy);
            await db.SaveChangesAsync();
            return copy.Id;
        });
        host.Host.Services.GetRequiredService<IConfiguration>()[$"ConfigHub:{otherPublisherId}:eventsApiBaseUrl"] = "http://localhost:1/";
        SendFromOutside(new BalanceUpdated(otherPublisherId, await host.Customer(otherPublisherId, "Eve", "eve@mail.ru"), "RUB", 50, DateTime.UtcNow));
        await WaitFor(async () => (await Live(otherListId)).Count == 1 && (await Live(copyId)).Count == 1);
    }

    [Fact]
    public async Task CustomersBalancesUpdated_RecalculatesThePlacesOfEachBalanceList()
    {
        var (publisherId, listId) = await BalanceList();
        foreach (var (range, value) in new[] { (1, 10L), (2, 50L) })
        {
            await host.Exec("INSERT INTO winners (id, publisher_id, winners_list_id, customer_id, range, current_value, created_at, updated_at) VALUES ($1, $2, $3, $4, $5, $6, now(), now())",
                Guid.NewGuid(), publisherId, listId, $"customer {value}", range, value);
        }

        await host.Publish(new BalancesUpdated(publisherId));

        await WaitFor(async () => (await Live(listId))[0].CurrentValue == 50);
        Assert.Equal([(50L, 1), (10L, 2)], (await Live(listId)).Select(x => (x.CurrentValue!.Value, x.Range)));
    }
}
