/*
 * Projects a stored rating into a transfer object, copying its scalar settings and converting its
 * accept rows and campaign links into the accept-date and campaign DTOs. The create handler builds
 * it right after saving and may then replace Campaigns with separately loaded data.
 */
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerRating.Dto;

public class Rating
{
    public Guid Id { get; set; }

    public string Name { get; set; }

    public int NumberOfLinesToShow { get; set; }

    public int NumberOfCalculatedRows { get; set; }

    public CustomerIdentifierType CustomerIdentifier { get; set; }

    public string RegexMask { get; set; }

    public VisibilityModifierType VisibilityModifier { get; set; }

    public EntryDateType EntryDate { get; set; }

    public bool IsAverageRank { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime UpdatedAt { get; set; }

    public List<AcceptDate> AcceptDates { get; set; }

    public List<Campaign> Campaigns { get; set; }

    /// <summary>
    /// Copies the scalar columns directly, and only the two child collections need any conversion.
    /// </summary>
    public Rating(DbRating rating)
    {
        Id = rating.Id;
        Name = rating.Name;
        NumberOfLinesToShow = rating.NumberOfLinesToShow;
        NumberOfCalculatedRows = rating.NumberOfCalculatedRows;
        CustomerIdentifier = rating.CustomerIdentifier;
        RegexMask = rating.RegexMask;
        VisibilityModifier = rating.VisibilityModifier;
        EntryDate = rating.EntryDate;
        IsAverageRank = rating.IsAverageRank;
        CreatedAt = rating.CreatedAt;
        UpdatedAt = rating.UpdatedAt;
        // The null-conditional operator leaves AcceptDates null, not an empty list, when the
        // rating's accept collection is null.
        AcceptDates = rating.RatingAccepts?
            .Select(x => new AcceptDate(x.StartedAt, x.FinishedAt, x.Id))
            .ToList();
        // Links whose Campaign navigation is null are dropped, so a rating with three links and
        // one loaded campaign gets a one-element list.
        Campaigns = rating.RatingCampaigns?
            .Where(x => x.Campaign != null)
            .Select(x => new Campaign(x.Campaign))
            .ToList();
    }

    /// <summary>
    /// Both lists stay null here.
    /// </summary>
    public Rating()
    {
    }
}
