using System.Globalization;
using PublisherBackend.CustomerRating.Dto;
using PublisherBackend.Storage.Models;
using static PublisherBackend.CustomerRating.Tests.HostFixture;
using Calculation = PublisherBackend.CustomerRating.AcceptCustomerRating.Calculation;
using Create = PublisherBackend.CustomerRating.Management.Rating.Create;

namespace PublisherBackend.CustomerRating.Tests;

[Collection(nameof(HostFixture))]
public class CalculationTests(HostFixture host)
{
    [Fact]
    public async Task Scheduler_RanksCustomersOfPeriodsInTheRecalculationWindow()
    {
        var publisherId = Guid.NewGuid();
        var campaignId = await host.Campaign();
        var trackId = await host.Track(publisherId, campaignId);
        var (ann, bob, eve) = (await host.Customer(publisherId, "Ann"), await host.Customer(publisherId, "Bob"), await host.Customer(publisherId, "Eve"));
        await host.QrScan(publisherId, trackId, ann, Time(-1), 100);
        await host.QrScan(publisherId, trackId, bob, Time(-1), 40);
        await host.QrScan(publisherId, trackId, bob, Time(-1), 20);
        await host.Scan(publisherId, trackId, eve, Time(-1), 70, Time(-1));
        await host.QrScan(publisherId, trackId, ann, Time(-5.5), 10);
        var rating = await host.Send(new Create.Command("Rating", publisherId, 5, 10, CustomerIdentifierType.CustomerId, "^.{2}",
            VisibilityModifierType.All, EntryDateType.ScanDateTime, [campaignId],
            [new AcceptDate(Time(-2), Time(-0.5)), new AcceptDate(Time(-6), Time(-5))]));
        var (inWindow, tooOld) = (rating.AcceptDates[0].Id!.Value, rating.AcceptDates[1].Id!.Value);

        using (var service = host.BuildHost())
        {
            await service.StartAsync();
            await WaitFor(async () => (await host.Results(inWindow)).Count == 3);
            await service.StopAsync();
        }

        var results = await host.Results(inWindow);
        Assert.Equal((1, 100L), results[ann]);
        Assert.Equal((2, 60L), results[bob]);
        Assert.Equal((1, 70L), results[eve]);
        Assert.Empty(await host.Results(tooOld));
    }

    [Fact]
    public async Task Calculation_RanksTiesByTheRatingsRuleAndCountsTheChosenEntryDate()
    {
        var publisherId = Guid.NewGuid();
        var campaignId = await host.Campaign();
        var trackId = await host.Track(publisherId, campaignId);
        var (start, end) = (Time(-2), Time(-1));
        var customers = new List<string>();
        foreach (var (cashback, receiptDate) in new[] { (100L, start), (100L, start), (80L, start), (10L, Time(-3)) })
        {
            customers.Add(await host.Customer(publisherId, "Customer"));
            await host.QrScan(publisherId, trackId, customers[^1], Time(-1.5), cashback, receiptDate.AddHours(1));
        }
        // Matched by two track receipts and two track receipt items, each of cashback 1.
        var matchedTwice = await host.Customer(publisherId, "Customer");
        var receiptId = await host.QrScan(publisherId, trackId, matchedTwice, Time(-1.5), 1, Time(-3));
        foreach (var table in new[] { "track_receipts", "track_receipt_items", "track_receipt_items" })
        {
            await host.Exec($"INSERT INTO {table} (id, publisher_id, track_id, receipt_id, cashback) VALUES ($1, $2, $3, $4, 1)", Guid.NewGuid(), publisherId, trackId, receiptId);
        }
        var scanned = await host.Customer(publisherId, "Scanned");
        await host.Scan(publisherId, trackId, scanned, Time(-3), 50, Time(-1.5));
        var acceptId = Guid.NewGuid();
        Calculation.Command Calculate(EntryDateType entryDate, int rows, bool isAverageRank) =>
            new([campaignId], acceptId, publisherId, start, end, entryDate, rows, isAverageRank);

        await host.Send(Calculate(EntryDateType.ScanDateTime, 10, true));
        var results = await host.Results(acceptId);
        Assert.Equal([1, 1, 2, 3], customers.Select(x => results[x].Range));
        Assert.Equal((4, 4L), results[matchedTwice]);
        Assert.False(results.ContainsKey(scanned));

        await host.Send(Calculate(EntryDateType.ScanDateTime, 3, false));
        results = await host.Results(acceptId);
        Assert.Equal([1, 2, 3], customers.Take(3).Select(x => results[x].Range).Order());
        Assert.Equal((3, 3), (results.Count, results[customers[2]].Range));

        await host.Send(Calculate(EntryDateType.Receipt, 10, true));
        results = await host.Results(acceptId);
        Assert.Equal(customers.Take(3).Append(scanned).Order(), results.Keys.Order());
        Assert.Equal((1, 50L), results[scanned]);

        // Under a culture that writes the day first, on a day after the twelfth.
        var march = new DateTime(2025, 3, 20, 12, 0, 0, DateTimeKind.Utc);
        await host.QrScan(publisherId, trackId, scanned, march, 5);
        CultureInfo.CurrentCulture = new CultureInfo("en-GB");
        await host.Send(new Calculation.Command([campaignId], acceptId, publisherId, march.AddDays(-5), march.AddDays(5), EntryDateType.ScanDateTime, 10, true));
        Assert.Equal((1, 5L), Assert.Single(await host.Results(acceptId)).Value);
    }
}
