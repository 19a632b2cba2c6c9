using Core.Exceptions;
using PublisherBackend.CustomerRating.Dto;
using PublisherBackend.Storage.Models;
using static PublisherBackend.CustomerRating.Tests.HostFixture;
using Create = PublisherBackend.CustomerRating.Management.Rating.Create;
using GetCustomer = PublisherBackend.CustomerRating.AcceptCustomerRating.GetCustomer;
using GetPage = PublisherBackend.CustomerRating.AcceptCustomerRating.GetPage;

namespace PublisherBackend.CustomerRating.Tests;

[Collection(nameof(HostFixture))]
public class AcceptCustomerRatingTests(HostFixture host)
{
    /// <summary>
    /// A finished period, out of the recalculation window, with stored results of three customers.
    /// </summary>
    private async Task<(Guid PublisherId, Guid RatingId, Guid AcceptId, Guid CampaignId, List<string> Customers)> RatingWithResults(
        VisibilityModifierType visibility)
    {
        var publisherId = Guid.NewGuid();
        var campaignId = await host.Campaign();
        var rating = await host.Send(new Create.Command("Rating", publisherId, 2, 10, CustomerIdentifierType.Email, "^.{2}",
            visibility, EntryDateType.ScanDateTime, [campaignId], [new AcceptDate(Time(-20), Time(-10))]));
        var acceptId = rating.AcceptDates[0].Id!.Value;
        var customers = new List<string>();
        foreach (var (email, amount) in new[] { ("ann@mail.ru", 300), ("bob@mail.ru", 200), ("eve@mail.ru", 100) })
        {
            customers.Add(await host.Customer(publisherId, "Customer", email));
            await host.Exec("INSERT INTO rating_accept_customers (id, publisher_id, rating_accept_id, customer_id, range, amount, created_at) VALUES ($1, $2, $3, $4, $5, $6, now())",
                Guid.NewGuid(), publisherId, acceptId, customers[^1], customers.Count, (long)amount);
        }

        return (publisherId, rating.Id, acceptId, campaignId, customers);
    }

    [Fact]
    public async Task GetPage_ShowsRankedMaskedRowsUpToTheLinesToShow()
    {
        var (publisherId, _, acceptId, _, _) = await RatingWithResults(VisibilityModifierType.All);

        var page = await host.Send(new GetPage.Query { RatingAcceptId = acceptId, PublisherId = publisherId });

        Assert.Equal(2u, page.TotalCount);
        Assert.Equal([("**n@mail.ru", 1, 300L), ("**b@mail.ru", 2, 200L)], page.Items.Select(x => (x.CustomerId, x.Range, x.Amount)));
    }

    [Fact]
    public async Task GetPage_HidesPrivateRatingsAndCreatedOnesFromOtherAudiences()
    {
        var hidden = await RatingWithResults(VisibilityModifierType.Private);
        var created = await RatingWithResults(VisibilityModifierType.Created);

        await Assert.ThrowsAsync<NotFoundException>(() => host.Send(new GetPage.Query
            { RatingAcceptId = hidden.AcceptId, PublisherId = hidden.PublisherId, VisibilityModifier = VisibilityModifierType.Created }));
        await Assert.ThrowsAsync<NotFoundException>(() => host.Send(new GetPage.Query
            { RatingAcceptId = created.AcceptId, PublisherId = created.PublisherId, VisibilityModifier = VisibilityModifierType.All }));
        var page = await host.Send(new GetPage.Query
            { RatingAcceptId = created.AcceptId, PublisherId = created.PublisherId, VisibilityModifier = VisibilityModifierType.Created });
        Assert.Equal(2, page.Items.Count);
    }

    [Fact]
    public async Task GetCustomer_GivesTheStoredRowOrTheCashbackOfThePeriod()
    {
        var (publisherId, _, acceptId, campaignId, customers) = await RatingWithResults(VisibilityModifierType.All);
        foreach (var (cashback, scannedAt) in new[] { (30L, Time(-15)), (12L, Time(-14)), (1000L, Time(-5)) })
        {
            var scanId = Guid.NewGuid();
            await host.Exec("INSERT INTO scans (id, publisher_id, customer_id, created_at) VALUES ($1, $2, 'someone', $3)", scanId, publisherId, scannedAt);
            await host.Exec("INSERT INTO documents_promo (id, campaign_id, scan_id, cashback) VALUES ($1, $2, $3, $4)", Guid.NewGuid(), campaignId, scanId, cashback);
        }

        var stored = await host.Send(new GetCustomer.Query(acceptId, publisherId, customers[2]));
        var unsaved = await host.Send(new GetCustomer.Query(acceptId, publisherId, "newcomer"));

        Assert.Equal(("**e@mail.ru", 3, 100L), (stored.CustomerId, stored.Range, stored.Amount));
        Assert.Equal((Guid.Empty, 0, 42L), (unsaved.Id, unsaved.Range, unsaved.Amount));
        await Assert.ThrowsAsync<NotFoundException>(() => host.Send(new GetCustomer.Query(Guid.NewGuid(), publisherId, customers[0])));
    }
}
