using Core.Exceptions;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.CustomerRating.Dto;
using PublisherBackend.Storage.Models;
using static PublisherBackend.CustomerRating.Tests.HostFixture;
using Create = PublisherBackend.CustomerRating.Management.Rating.Create;
using Delete = PublisherBackend.CustomerRating.Management.Rating.Delete;
using Edit = PublisherBackend.CustomerRating.Management.Rating.Edit;
using Get = PublisherBackend.CustomerRating.Rating.Get;

namespace PublisherBackend.CustomerRating.Tests;

[Collection(nameof(HostFixture))]
public class RatingTests(HostFixture host)
{
    private static Create.Command NewRating(Guid publisherId, List<Guid> campaignIds, params AcceptDate[] periods) =>
        new("Rating", publisherId, 5, 10, CustomerIdentifierType.Email, "^.{2}", VisibilityModifierType.All,
            EntryDateType.ScanDateTime, campaignIds, periods.ToList());

    private Task<DbRating> Stored(Guid ratingId) => host.Db(db => db.Ratings
        .Include(x => x.RatingAccepts).Include(x => x.RatingCampaigns).SingleAsync(x => x.Id == ratingId));

    [Fact]
    public async Task Create_StoresRatingWithCampaignLinksAndPeriods()
    {
        var publisherId = Guid.NewGuid();
        var campaignId = await host.Campaign();
        var period = new AcceptDate(DateTime.SpecifyKind(Time(-10), DateTimeKind.Unspecified), Time(-1));

        var rating = await host.Send(NewRating(publisherId, [campaignId], period));

        Assert.Equal(campaignId, Assert.Single(rating.Campaigns).Id);
        var stored = await Stored(rating.Id);
        Assert.Equal(("Rating", publisherId, 5, 10, true), (stored.Name, stored.PublisherId, stored.NumberOfLinesToShow,
            stored.NumberOfCalculatedRows, stored.IsAverageRank));
        Assert.Equal(campaignId, Assert.Single(stored.RatingCampaigns).CampaignId);
        var accept = Assert.Single(stored.RatingAccepts);
        Assert.Equal((period.StartedAt, period.FinishedAt), (accept.StartedAt, accept.FinishedAt));
    }

    [Fact]
    public async Task Create_RefusesInvalidInput()
    {
        var publisherId = Guid.NewGuid();
        var campaignId = await host.Campaign();
        var valid = NewRating(publisherId, [campaignId], new AcceptDate(Time(-10), Time(-1)));

        foreach (var command in new[]
                 {
                     valid with { Name = "" },
                     valid with { NumberOfLinesToShow = 1 },
                     valid with { NumberOfLinesToShow = 11 },
                     valid with { RegexMask = "(" },
                     valid with { CustomerIdentifier = CustomerIdentifierType.CustomerId, RegexMask = "^.{8}([1-]+)+z" },
                     valid with { CampaignIds = [Guid.NewGuid()] },
                     valid with { AcceptDates = [new AcceptDate(Time(-1), Time(-1))] }
                 })
        {
            await Assert.ThrowsAsync<ValidationException>(() => host.Send(command));
        }

        Assert.False(await host.Db(db => db.Ratings.AnyAsync(x => x.PublisherId == publisherId)));
    }

    [Fact]
    public async Task Edit_ChangesFieldsRemovesLinksAndRecalculatesThroughTheBus()
    {
        var publisherId = Guid.NewGuid();
        var (kept, removed) = (await host.Campaign(), await host.Campaign());
        var customerId = await host.Customer(publisherId, "Ann", "ann@mail.ru");
        await host.QrScan(publisherId, await host.Track(publisherId, kept), customerId, Time(-1), 100);
        var rating = await host.Send(NewRating(publisherId, [kept, removed],
            new AcceptDate(Time(-2), Time(-0.5)), new AcceptDate(Time(-20), Time(-10))));
        var (live, gone) = (rating.AcceptDates[0], rating.AcceptDates[1]);
        await host.Exec("INSERT INTO rating_accept_customers (id, publisher_id, rating_accept_id, customer_id, range, amount, created_at) VALUES ($1, $2, $3, $4, 1, 5, now())",
            Guid.NewGuid(), publisherId, gone.Id, customerId);

        var edited = await host.Send(new Edit.Command(rating.Id, publisherId, new Edit.Command.EditRatingRequest
        {
            Name = "Renamed", CampaignIds = [kept], AcceptDates = [live], IsAverageRank = false
        }));

        Assert.Equal(("Renamed", false), (edited.Name, edited.IsAverageRank));
        Assert.Equal(kept, Assert.Single(edited.Campaigns).Id);
        Assert.Equal(live.Id, Assert.Single(edited.AcceptDates).Id);
        var stored = await Stored(rating.Id);
        Assert.NotNull(stored.RatingCampaigns.Single(x => x.CampaignId == removed).DeletedAt);
        Assert.NotNull(stored.RatingAccepts.Single(x => x.Id == gone.Id).DeletedAt);
        Assert.Empty(await host.Results(gone.Id!.Value));
        await WaitFor(async () => (await host.Results(live.Id!.Value)).ContainsKey(customerId));
        Assert.Equal((1, 100L), (await host.Results(live.Id!.Value))[customerId]);
        await Assert.ThrowsAsync<ValidationException>(() => host.Send(new Edit.Command(rating.Id, publisherId, new() { CampaignIds = null!, AcceptDates = [] })));
        await host.Send(new Delete.Command(rating.Id, publisherId));
        await Assert.ThrowsAsync<NotFoundException>(() => host.Send(new Edit.Command(rating.Id, publisherId, new() { AcceptDates = [] })));
    }

    [Fact]
    public async Task Delete_SoftDeletesRatingLinksAndPeriodsAndRemovesResults()
    {
        var publisherId = Guid.NewGuid();
        var rating = await host.Send(NewRating(publisherId, [await host.Campaign()], new AcceptDate(Time(-20), Time(-10))));
        var acceptId = rating.AcceptDates[0].Id!.Value;
        await host.Exec("INSERT INTO rating_accept_customers (id, publisher_id, rating_accept_id, customer_id, range, amount, created_at) VALUES ($1, $2, $3, 'someone', 1, 5, now())",
            Guid.NewGuid(), publisherId, acceptId);

        await host.Send(new Delete.Command(rating.Id, publisherId));

        var stored = await Stored(rating.Id);
        Assert.NotNull(stored.DeletedAt);
        Assert.All(stored.RatingCampaigns, x => Assert.Equal(stored.DeletedAt, x.DeletedAt));
        Assert.All(stored.RatingAccepts, x => Assert.Equal(stored.DeletedAt, x.DeletedAt));
        Assert.Empty(await host.Results(acceptId));
        await Assert.ThrowsAsync<NotFoundException>(() => host.Send(new Delete.Command(rating.Id, publisherId)));
    }

    [Fact]
    public async Task Get_ListsLiveRatingsOfThePublisherPaged()
    {
        var publisherId = Guid.NewGuid();
        var campaignId = await host.Campaign();
        var first = await host.Send(NewRating(publisherId, [campaignId], new AcceptDate(Time(-3), Time(-2))));
        var deleted = await host.Send(NewRating(publisherId, [campaignId], new AcceptDate(Time(-3), Time(-2))));
        var last = await host.Send(NewRating(publisherId, [], new AcceptDate(Time(-3), Time(-2))));
        await host.Send(NewRating(Guid.NewGuid(), [], new AcceptDate(Time(-3), Time(-2))));
        await host.Send(new Delete.Command(deleted.Id, publisherId));

        var page = await host.Send(new Get.Query { PublisherId = publisherId });

        Assert.Equal(2u, page.TotalCount);
        Assert.Equal([first.Id, last.Id], page.Items.Select(x => x.Id));
        Assert.Equal(campaignId, Assert.Single(page.Items.First().Campaigns).Id);
        Assert.All(page.Items, x => Assert.Single(x.AcceptDates));
        // A page size below the least of 10 is raised to 10, so the second page is empty.
        var next = await host.Send(new Get.Query { PublisherId = publisherId, Paging = { Page = 1, PageCount = 1 } });
        Assert.Equal(2u, next.TotalCount);
        Assert.Empty(next.Items);
    }
}
