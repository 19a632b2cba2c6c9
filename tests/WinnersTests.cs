/*
 * Tests winner management and the public winners page through the shared HostFixture. Helpers
 * build a manual list with winners in consecutive places, read a list's stored winners ordered by
 * place, and build an in-memory Excel workbook for import. The tests cover masking, refusal of
 * unknown customers and taken places, all-or-nothing file import, moving a winner to another's
 * place, bulk soft deletion with renumbering, and what the public query shows or hides.
 */
using ClosedXML.Excel;
using Core.Exceptions;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.CustomerRating.Winner.GetPage;
using PublisherBackend.Storage.Models;
using EditList = PublisherBackend.CustomerRating.Management.WinnersList.Edit;
using PublicPage = PublisherBackend.CustomerRating.Winner.GetPage;
using Winners = PublisherBackend.CustomerRating.Management.Winners;

namespace PublisherBackend.CustomerRating.Tests;

[Collection(nameof(HostFixture))]
public class WinnersTests(HostFixture host)
{
    /// <summary>
    /// A manual list masking the first two characters of e-mails, with one winner per name in
    /// places 1..n; the names are the customers' first names and e-mails.
    /// </summary>
    private async Task<(Guid PublisherId, Guid ListId, List<string> Customers)> ListWithWinners(params string[] names)
    {
        var publisherId = Guid.NewGuid();
        var list = await host.Send(WinnersListTests.NewList(publisherId));
        var customers = new List<string>();
        foreach (var name in names)
        {
            // Each customer's e-mail is the lower-cased name at mail.ru, and the id returned by
            // Customer is what winners reference.
            customers.Add(await host.Customer(publisherId, name, $"{name.ToLower()}@mail.ru"));
            // The place is the count so far and the value is ten times it, so Ann gets place 1
            // with 10 and Bob place 2 with 20.
            await host.Send(new Winners.Create.Command(publisherId, list.Id, customers[^1], customers.Count, 10L * customers.Count, $"Prize {name}", null!));
        }

        return (publisherId, list.Id, customers);
    }

    /// <summary>
    /// Ordering by Range puts the winner in place n at index n-1 while places are contiguous;
    /// soft-deleted rows are included.
    /// </summary>
    private Task<List<DbWinner>> Stored(Guid listId) =>
        host.Db(db => db.Winners.Where(x => x.WinnersListId == listId).OrderBy(x => x.Range).ToListAsync());

    private static MemoryStream Workbook(params string[][] rows)
    {
        using var book = new XLWorkbook();
        var sheet = book.AddWorksheet("Winners");
        string[] headers = ["Идентификатор пользователя (customer_id)", "Описание приза", "Дополнительное описание (необзятельно)"];
        // Prepending the header and numbering from 1 puts the header in sheet row 1 and data row k
        // in sheet row k+1; cells are 1-based, so column index 0 goes to column 1.
        foreach (var (row, number) in rows.Prepend(headers).Select((x, i) => (x, i + 1)))
        {
            for (var column = 0; column < row.Length; column++)
            {
                sheet.Cell(number, column + 1).Value = row[column];
            }
        }

        var stream = new MemoryStream();
        book.SaveAs(stream);
        // Rewinds the stream so the import reads from the start.
        stream.Position = 0;
        return stream;
    }

    [Fact]
    public async Task Create_AddsAMaskedWinnerAndRefusesUnknownCustomersAndTakenPlaces()
    {
        var (publisherId, listId, customers) = await ListWithWinners("Ann");

        var winner = Assert.Single(await Stored(listId));

        Assert.Equal((customers[0], 1, 10L, "**n@mail.ru", "Prize Ann"),
            (winner.CustomerId, winner.Range, winner.CurrentValue, winner.MaskedCustomerId, winner.PrizeName));
        var bob = await host.Customer(publisherId, "Bob", "bob@mail.ru");
        // A winner may be created without a current value.
        var created = await host.Send(new Winners.Create.Command(publisherId, listId, bob, 2, null, "Prize", "Description"));
        Assert.Equal(("Bob", bob, "**b@mail.ru"), (created.FirstName, created.CustomerId, created.MaskedCustomerId));
        // An unknown customer id is refused, and so is place 1, which Ann already holds.
        await Assert.ThrowsAsync<ValidationException>(() => host.Send(new Winners.Create.Command(publisherId, listId, "unknown", 3, null, "Prize", "")));
        await Assert.ThrowsAsync<ValidationException>(() => host.Send(new Winners.Create.Command(publisherId, listId, bob, 1, null, "Prize", "")));
    }

    [Fact]
    public async Task CreateFromFile_AppendsWinnersOrSavesNothingWhenARowIsInvalid()
    {
        var (publisherId, listId, _) = await ListWithWinners("Ann");
        var (bob, eve) = (await host.Customer(publisherId, "Bob", "bob@mail.ru"), await host.Customer(publisherId, "Eve", "eve@mail.ru"));

        // The spaces around Bob's id and "Car" are trimmed. Imported winners follow Ann in places
        // 2 and 3, and a missing third cell becomes an empty description.
        var imported = await host.Send(new Winners.CreateFromFile.Command(publisherId, listId, Workbook([$" {bob} ", " Car "], [eve, "Bike", "Red"])));
        // The unknown customer sits in the second data row, which is sheet row 3, hence the error
        // key 3. Bob's valid row is not saved either, so AffectedCount is 0 and the list still has
        // three winners.
        var refused = await host.Send(new Winners.CreateFromFile.Command(publisherId, listId, Workbook([bob, "Car"], ["unknown", "Bike"])));

        Assert.Equal((2u, 2u), (imported.TotalCount, imported.AffectedCount));
        var winners = await Stored(listId);
        Assert.Equal([(bob, 2, "**b@mail.ru", "Car", ""), (eve, 3, "**e@mail.ru", "Bike", "Red")],
            winners.Skip(1).Select(x => (x.CustomerId, x.Range, x.MaskedCustomerId, x.PrizeName, x.Description)));
        Assert.Equal(3, winners.Count);
        Assert.Equal((2u, 0u), (refused.TotalCount, refused.AffectedCount));
        Assert.Equal([3u], refused.Errors.Keys);
    }

    [Fact]
    public async Task Edit_ChangesValuesAndMovesTheWinner()
    {
        var (publisherId, listId, customers) = await ListWithWinners("Ann", "Bob", "Eve");
        var ids = (await Stored(listId)).Select(x => x.Id).ToList();

        // With only the fourth argument set to Ann's id, Eve moves to place 1 and takes value 7
        // and prize "Car", while Ann and Bob shift down to places 2 and 3.
        var edited = await host.Send(new Winners.Edit.Command(ids[2], publisherId, null, ids[0], 7, "Car", "Red"));

        Assert.Equal(("Eve", 1, 7L, "Car"), (edited.FirstName, edited.Range, edited.CurrentValue, edited.PrizeName));
        Assert.Equal([customers[2], customers[0], customers[1]], (await Stored(listId)).Select(x => x.CustomerId));
        // Setting both the third and fourth arguments is refused.
        await Assert.ThrowsAsync<ValidationException>(() => host.Send(new Winners.Edit.Command(ids[2], publisherId, ids[0], ids[1], 7, "Car", "Red")));
    }

    [Fact]
    public async Task DeleteBulk_SoftDeletesTheChosenAndRenumbersTheRest()
    {
        var (publisherId, listId, customers) = await ListWithWinners("Ann", "Bob", "Eve");
        var stored = await Stored(listId);

        // Removing Bob from place 2 soft-deletes his row and moves Eve up from 3 to 2.
        await host.Send(new Winners.DeleteBulk.Command(listId, [stored[1].Id], publisherId));

        var winners = await Stored(listId);
        Assert.NotNull(winners.Single(x => x.Id == stored[1].Id).DeletedAt);
        Assert.Equal([(customers[0], 1), (customers[2], 2)], winners.Where(x => x.DeletedAt == null).Select(x => (x.CustomerId, x.Range)));
        // An unknown list id gives NotFoundException even with no winner ids.
        await Assert.ThrowsAsync<NotFoundException>(() => host.Send(new Winners.DeleteBulk.Command(Guid.NewGuid(), [], publisherId)));
    }

    [Fact]
    public async Task ManagementGetPage_GivesWinnersByPlaceWithNamesAndRawIds()
    {
        var (publisherId, listId, customers) = await ListWithWinners("Ann", "Bob");

        // The management query returns the raw CustomerId and first name, ordered by place.
        var page = await host.Send(new Winners.GetPage.Query { WinnersListId = listId, PublisherId = publisherId });

        Assert.Equal(2u, page.TotalCount);
        Assert.Equal([("Ann", customers[0], 1), ("Bob", customers[1], 2)], page.Items.Select(x => (x.FirstName, x.CustomerId, x.Range)));
    }

    [Fact]
    public async Task PublicGetPage_SearchesShowsTheAskersPlaceAndHidesValues()
    {
        var (publisherId, listId, customers) = await ListWithWinners("Alice", "Bob");
        var carol = await host.Customer(publisherId, "Carol", "carol@mail.ru");
        // After the two ids the flags are IsActive, current position, current value and the two
        // prize flags, so only the current value is hidden.
        await host.Send(new EditList.Command(listId, publisherId, "List", true, true, false, true, true));

        // The search " ALI " still matches Alice, so surrounding spaces and letter case are
        // ignored. Bob is the asker.
        var found = await host.Send(new PublicPage.Query
            { WinnersListId = listId, PublisherId = publisherId, CustomerFirstNameOrCustomerIdContainsSubstring = " ALI ", CurrentCustomerId = customers[1] });
        // Carol holds no place, so her CurrentWinner is an EmptyWinner that still carries her
        // first name and masked e-mail.
        var placeholder = (await host.Send(new PublicPage.Query { WinnersListId = listId, PublisherId = publisherId, CurrentCustomerId = carol })).CurrentWinner;

        var alice = Assert.Single(found.Items);
        Assert.Equal(("Alice", 1, null, null, "**ice@mail.ru"), (alice.FirstName, alice.Range, alice.CurrentValue, alice.CustomerId, alice.MaskedCustomerId));
        Assert.Equal(("Bob", 2), (found.CurrentWinner!.FirstName, found.CurrentWinner.Range));
        Assert.IsType<EmptyWinner>(placeholder);
        Assert.Equal(("Carol", "**rol@mail.ru"), (placeholder.FirstName, placeholder.MaskedCustomerId));
        await host.Send(new Winners.DeleteBulk.Command(listId, [(await Stored(listId))[1].Id], publisherId));
        // After Bob's row is soft-deleted, the public page treats him as having no place.
        Assert.IsType<EmptyWinner>((await host.Send(new PublicPage.Query { WinnersListId = listId, PublisherId = publisherId, CurrentCustomerId = customers[1] })).CurrentWinner);
        await host.Send(new EditList.Command(listId, publisherId, "List", false, true, false, true, true));
        // Once the list is deactivated, the public query raises NotFoundException.
        await Assert.ThrowsAsync<NotFoundException>(() => host.Send(new PublicPage.Query { WinnersListId = listId, PublisherId = publisherId }));
    }
}
