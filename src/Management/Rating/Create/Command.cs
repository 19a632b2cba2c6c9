/*
 * Request record carrying the settings for a new rating, sent through MediatR and answered with a
 * rating DTO; average ranking is on unless set to false.
 */
using MediatR;
using PublisherBackend.CustomerRating.Dto;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerRating.Management.Rating.Create;


public sealed record Command(string? Name, Guid PublisherId, int NumberOfLinesToShow, int NumberOfCalculatedRows,
    CustomerIdentifierType CustomerIdentifier, string? RegexMask,
    VisibilityModifierType VisibilityModifier, EntryDateType EntryDate,
    List<Guid> CampaignIds, List<AcceptDate> AcceptDates, bool IsAverageRank = true) : IRequest<Dto.Rating>;
