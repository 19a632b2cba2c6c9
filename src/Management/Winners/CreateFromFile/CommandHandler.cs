/*
 * Imports winners from the first worksheet of an uploaded Excel file into a manual winners list.
 * Handle reads the list settings, rejects non-manual lists and finds the list's current highest
 * Range. ParseExcel then builds one winner per row, numbering ranges after that maximum and
 * recording an error for each row whose customer does not exist. If any row failed or no rows were
 * read, nothing is saved. Otherwise SetMaskedCustomerId fills the masked identifiers and every row
 * is added in a single SaveChangesAsync.
 */
using Core.ExcelProcessing;
using Core.ExcelProcessing.Reading;
using Core.Exceptions;
using Core.Storage.EntityFrameworkCore;
using PublisherBackend.CustomerManagement.Contracts.GetCustomers;
using PublisherBackend.CustomerRating.Management.Winners.Helpers;
using PublisherBackend.CustomerRating.Management.WinnersList;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;
using FluentValidation;
using FluentValidation.Results;
using PublisherBackend.CustomerManagement.Contracts.CheckCustomersExist;
using MediatR;
using Microsoft.EntityFrameworkCore;
using OfficeOpenXml;
using Query = PublisherBackend.CustomerManagement.Contracts.GetCustomers.Query;

namespace PublisherBackend.CustomerRating.Management.Winners.CreateFromFile;

public sealed class CommandHandler : IRequestHandler<Command, ExcelImportResult>
{
    private readonly PublisherBackendDbContext _dbContext;
    private readonly IMediator _mediator;

    public CommandHandler(PublisherBackendDbContext dbContext, IMediator mediator)
    {
        _dbContext      = dbContext;
        _mediator       = mediator;
    }

    public async Task<ExcelImportResult> Handle(Command request, CancellationToken cancellationToken)
    {
        // The list is only read here, so it is loaded untracked, and soft-deleted lists count as
        // missing.
        var winnersListSettings = await _dbContext.WinnersLists
            .NotDeleted()
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.PublisherId == request.PublisherId && x.Id == request.WinnersListId, cancellationToken)
            ?? throw new NotFoundException();

        if (winnersListSettings.Type != WinnerListType.Manual)
        {
            throw new ValidationException(new List<ValidationFailure> { new("@", "isBlocked") });
        }

        // Casting to int? makes MaxAsync yield null for a list with no winners, which becomes 0.
        // For example, existing ranges 1 to 5 give a start value of 5.
        var startRangeValue = await _dbContext
            .Winners
            .Where(x => x.PublisherId == request.PublisherId && x.WinnersListId == request.WinnersListId)
            .MaxAsync(x => (int?)x.Range, cancellationToken) ?? 0;

        var (importResult, newWinners) = await ParseExcel(request, startRangeValue, cancellationToken);
        // The import is all or nothing: one bad row stops the save. TotalCount and Errors are
        // still returned, and AffectedCount keeps its default.
        if (importResult.Errors.Any() || !newWinners.Any())
        {
            return importResult;
        }

        await SetMaskedCustomerId(newWinners, winnersListSettings, cancellationToken);

        _dbContext.Winners.AddRange(newWinners);
        await _dbContext.SaveChangesAsync(cancellationToken);
        
        // AffectedCount is set only after the save has succeeded.
        importResult.AffectedCount = (uint)newWinners.Count;
        return importResult;
    }

    private async Task SetMaskedCustomerId(List<DbWinner> newWinners, DbWinnersList settings, CancellationToken ct)
    {
        // For DeviceId lists the stored CustomerId is masked directly, with no customer lookup.
        if (settings.CustomerIdentifier == CustomerIdentifierType.DeviceId)
        {
            newWinners.ForEach(x => x.MaskedCustomerId = x.CustomerId.MatchCustomerId(settings.RegexMask));
            return;
        }

        // All customer IDs are fetched in one batch query.
        var customersInfos = await _mediator.Send(new Query(settings.PublisherId, newWinners.Select(x => x.CustomerId), null), ct);
        
        // Only Email and Phone are handled here. Any other identifier kind leaves MaskedCustomerId
        // null, as ParseExcel set it.
        switch (settings.CustomerIdentifier)
        {
            case CustomerIdentifierType.Email:
            {
                newWinners.ForEach(x =>
                {
                    // A customer who is not found, or who has no email, ends up with a null masked
                    // ID.
                    var matchedEmail = customersInfos.FirstOrDefault(c => c.CustomerId == x.CustomerId)?.Email;
                    x.MaskedCustomerId = matchedEmail?.MatchCustomerId(settings.RegexMask);
                });
                
                break;
            }
            case CustomerIdentifierType.Phone:
            {
                newWinners.ForEach(x =>
                {
                    var matchedCustomerInfo = customersInfos.FirstOrDefault(c => c.CustomerId == x.CustomerId);
                    // The number is normalised to a single leading plus. For example, PhoneCode
                    // "+44" or "44" with PhoneNumber "123" both give "+44123" before masking. If
                    // either part is missing, the result is null.
                    x.MaskedCustomerId = matchedCustomerInfo is not { PhoneCode: not null, PhoneNumber: not null }
                        ? null
                        : $"+{matchedCustomerInfo.PhoneCode.TrimStart('+')}{matchedCustomerInfo.PhoneNumber}"
                            .MatchCustomerId(settings.RegexMask);
                });
                
                break;
            }
        }
    }

    private async Task<(ExcelImportResult, List<DbWinner>)> ParseExcel(Command request, int startRangeValue, CancellationToken cancellationToken)
    {
        using var package = new ExcelPackage(request.Stream);
        ExcelPackage.LicenseContext = LicenseContext.Commercial;
        // Only the first worksheet is read. An empty workbook returns an empty result with
        // TotalCount 0, which Handle returns without saving.
        var worksheet = package.Workbook.Worksheets.FirstOrDefault();
        var result = new ExcelImportResult();
        if (worksheet == null)
        {
            return (result, Enumerable.Empty<DbWinner>().ToList());
        }

        var newWinners = new List<DbWinner>();
        var resultTotalCount = 0u;
        // Rows are mapped to WinnerRow by the header names declared on its properties.
        foreach (var (rowIndex, row) in worksheet.EnumerateRows<WinnerRow>())
        {
            // The existence check is one query per row. A missing customer records an error under
            // that row index, but the row is still built and counted.
            if (!await _mediator.Send(new PublisherBackend.CustomerManagement.Contracts.CheckCustomersExist.Query(new List<string> {row.CustomerId}, request.PublisherId), cancellationToken))
            {
                result.Errors.Add(rowIndex, new Dictionary<string, string[]>{{ "CustomerId", new [] {Constants.ErrorCodes.InvalidValue} }});
            }
            resultTotalCount++;
            var now = DateTime.UtcNow;
            newWinners.Add(new DbWinner
            {
                Id = Guid.NewGuid(),
                PublisherId = request.PublisherId,
                WinnersListId = request.WinnersListId,
                Range = (int)rowIndex - 1 + startRangeValue,
                CustomerId = row.CustomerId,
                MaskedCustomerId = null,
                PrizeName = row.PrizeName,
                Description = row.Description,
                CreatedAt = now,
                UpdatedAt = now
            });
        }

        result.TotalCount = resultTotalCount;
        return (result, newWinners);
    }
}
