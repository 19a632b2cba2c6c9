/*
 * Carries one rating edit, addressed by rating id and owning publisher id, as a MediatR request
 * answered with the updated Dto.Rating; the nested request holds the optional new values.
 */
using MediatR;
using PublisherBackend.CustomerRating.Dto;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerRating.Management.Rating.Edit;

public class Command : IRequest<Dto.Rating>
{
    public Guid Id { get; set; }
    public Guid PublisherId { get; set; }
    public EditRatingRequest EditData { get; set; }

    public Command(Guid id, Guid publisherId, EditRatingRequest editData)
    {
        Id = id;
        PublisherId = publisherId;
        EditData = editData;
    }

    public class EditRatingRequest
    {
        /// <summary>
        /// The handler treats this as the whole desired set of campaigns: saved campaign links
        /// missing from it are deleted, and ids not yet linked are added.
        /// </summary>
        public List<Guid> CampaignIds { get; set; } = new();

        public string? Name { get; set; }
        public int? NumberOfLinesToShow { get; set; }
        public int? NumberOfCalculatedRows { get; set; }
        public CustomerIdentifierType? CustomerIdentifier { get; set; }
        public string? RegexMask { get; set; }
        public VisibilityModifierType? VisibilityModifier { get; set; }
        public EntryDateType? EntryDate { get; set; }
        public bool? IsAverageRank { get; set; }

        public List<AcceptDate>? AcceptDates { get; set; }
    }
}
