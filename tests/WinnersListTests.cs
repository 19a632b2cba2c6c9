/*
 * Exercises winners-list management through the shared HostFixture, which sends commands and
 * queries and reads the database directly. Each test uses a fresh publisher id, so lists made by
 * other tests in the collection don't change counts or ordering. The tests cover the creation
 * rules per list type and currency, overwriting fields on edit, soft deletion that reaches the
 * list's winners, and the active-or-all query with sorting and paging.
 */
using Core.Contracts;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using PublisherBackend.Storage.Models;
using Create = PublisherBackend.CustomerRating.Management.WinnersList.Create;
using Delete = PublisherBackend.CustomerRating.Management.WinnersList.Delete;
using Edit = PublisherBackend.CustomerRating.Management.WinnersList.Edit;
using GetPage = PublisherBackend.CustomerRating.WinnersLists.GetPage;
using Winners = PublisherBackend.CustomerRating.Management.Winners;

namespace PublisherBackend.CustomerRating.Tests;

[Collection(nameof(HostFixture))]
public class WinnersListTests(HostFixture host)
{
    /// <summary>
    /// Builds a create command for an e-mail-identified list with mask pattern "^(.{2})" and all
    /// four display flags on; a given currency goes into Properties under "Currency", otherwise
    /// Properties is an empty object. WinnersTests reuses it and shows the pattern replacing the
    /// first two characters with "**".
    /// </summary>
    public static Create.Command NewList(Guid publisherId, string type = "Manual", string? currency = null, bool isActive = true) =>
        new(publisherId, "List", CustomerIdentifierType.Email, "^(.{2})", isActive, type,
            currency == null ? new JObject() : new JObject { ["Currency"] = currency }, true, true, true, true);

    [Fact]
    public async Task Create_StoresListsAndRefusesASecondBalanceListInOneCurrency()
    {
        var publisherId = Guid.NewGuid();

        var manual = await host.Send(NewList(publisherId));
        // A balance-based list carries its currency in Properties, which the result echoes back.
        var balance = await host.Send(NewList(publisherId, "AutomaticBasedOnBalance", "RUB"));

        Assert.Equal("RUB", balance.Properties["Currency"]!.Value<string>());
        var stored = await host.Db(db => db.WinnersLists.Where(x => x.PublisherId == publisherId).ToListAsync());
        Assert.Equal(["AutomaticBasedOnBalance", "Manual"], stored.Select(x => x.Type).Order());
        Assert.Equal(manual.Id, stored.Single(x => x.Type == "Manual").Id);
        // A second balance-based list in the same currency for the same publisher is refused.
        await Assert.ThrowsAsync<ValidationException>(() => host.Send(NewList(publisherId, "AutomaticBasedOnBalance", "RUB")));
        // A balance-based list without a currency is refused, as is an unknown type.
        await Assert.ThrowsAsync<ValidationException>(() => host.Send(NewList(publisherId, "AutomaticBasedOnBalance")));
        await Assert.ThrowsAsync<ValidationException>(() => host.Send(NewList(publisherId, "Unknown")));
        // A balance-based list in another currency is accepted, so the limit of one applies per
        // currency.
        await host.Send(NewList(publisherId, "AutomaticBasedOnBalance", "USD"));
    }

    [Fact]
    public async Task Edit_OverwritesTheFields()
    {
        var publisherId = Guid.NewGuid();
        var list = await host.Send(NewList(publisherId));

        // After the two ids the arguments are Name, IsActive and the four display flags, in the
        // order checked against the stored row.
        var edited = await host.Send(new Edit.Command(list.Id, publisherId, "Renamed", false, false, true, false, true));

        var stored = await host.Db(db => db.WinnersLists.SingleAsync(x => x.Id == list.Id));
        Assert.Equal(("Renamed", false, false, true, false, true), (stored.Name, stored.IsActive, stored.DisplayWinnerCurrentPosition,
            stored.DisplayWinnerCurrentValue, stored.DisplayWinnerPrizeName, stored.DisplayWinnerPrizeDescription));
        Assert.Equal("Renamed", edited.Name);
        // Editing must move UpdatedAt forward.
        Assert.True(stored.UpdatedAt > list.UpdatedAt);
    }

    [Fact]
    public async Task Delete_SoftDeletesTheListAndItsWinners()
    {
        var publisherId = Guid.NewGuid();
        var list = await host.Send(NewList(publisherId));
        var customerId = await host.Customer(publisherId, "Ann", "ann@mail.ru");
        await host.Send(new Winners.Create.Command(publisherId, list.Id, customerId, 1, 10, "Prize", "Description"));

        await host.Send(new Delete.Command(list.Id, publisherId));

        // The soft-deleted list is still found here, and Include loads its winners so their
        // deletion time can be compared.
        var stored = await host.Db(db => db.WinnersLists.Include(x => x.Winners).SingleAsync(x => x.Id == list.Id));
        Assert.NotNull(stored.DeletedAt);
        // The list and its single winner carry the same DeletedAt value.
        Assert.Equal(stored.DeletedAt, Assert.Single(stored.Winners).DeletedAt);
    }

    [Fact]
    public async Task GetPage_ListsActiveListsOrAllSortedAndPaged()
    {
        var publisherId = Guid.NewGuid();
        var first = await host.Send(NewList(publisherId));
        var inactive = await host.Send(NewList(publisherId, isActive: false));
        var last = await host.Send(NewList(publisherId));
        // Editing the first list makes its UpdatedAt the most recent of the three.
        await host.Send(new Edit.Command(first.Id, publisherId, "Renamed", true, true, true, true, true));

        // The default query returns only active lists, and with the default sort first comes
        // before last.
        var active = await host.Send(new GetPage.Query { PublisherId = publisherId });
        var all = await host.Send(new GetPage.Query
        {
            PublisherId = publisherId, VisibilityModifier = VisibilityModifierType.All,
            SortBy = GetPage.Query.SortType.UpdatedAt, SortDirection = SortDirectionType.Desc
        });

        Assert.Equal(2u, active.TotalCount);
        Assert.Equal([first.Id, last.Id], active.Items.Select(x => x.Id));
        // Sorted by UpdatedAt descending, the edited first list leads, then last and then
        // inactive, which was created before last.
        Assert.Equal([first.Id, last.Id, inactive.Id], all.Items.Select(x => x.Id));
        // Page 1 with 200 per page skips the first 200 matches, so pages are counted from 0 and
        // the two lists fall on page 0. TotalCount still counts every match, not just the page.
        var beyond = await host.Send(new GetPage.Query { PublisherId = publisherId, Page = 1, PageCount = 200 });
        Assert.Equal(2u, beyond.TotalCount);
        Assert.Empty(beyond.Items);
    }
}
