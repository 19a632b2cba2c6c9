/*
 * Request to import winners into one publisher's list from an Excel stream.
 */
using Core.ExcelProcessing;
using MediatR;

namespace PublisherBackend.CustomerRating.Management.Winners.CreateFromFile;

public sealed record Command(Guid PublisherId, Guid WinnersListId, Stream Stream) : IRequest<ExcelImportResult>;
