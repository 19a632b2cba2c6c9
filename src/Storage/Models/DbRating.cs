/*
 * Rating row whose accepts and campaign links load as child collections; the page query filters
 * out deleted children itself.
 */
using Core.Storage.EntityFrameworkCore;

namespace PublisherBackend.Storage.Models;

/// <summary>
/// A customer rating of a publisher, with its accept periods and campaign links.
/// </summary>
public class DbRating : ISoftDeletable
{
    public Guid Id { get; set; }

    public Guid PublisherId { get; set; }

    public string Name { get; set; } = null!;

    public int NumberOfLinesToShow { get; set; }

    public int NumberOfCalculatedRows { get; set; }

    public CustomerIdentifierType CustomerIdentifier { get; set; }

    public string RegexMask { get; set; } = null!;

    public VisibilityModifierType VisibilityModifier { get; set; }

    public EntryDateType EntryDate { get; set; }

    public bool IsAverageRank { get; set; }

    /// <summary>
    /// Orders ratings when they are paged.
    /// </summary>
    public DateTime CreatedAt { get; set; }

    public DateTime UpdatedAt { get; set; }

    public DateTime? DeletedAt { get; set; }

    /// <summary>
    /// Not initialized; read it only after loading it, as the page query does with Include.
    /// </summary>
    public ICollection<DbRatingAccept> RatingAccepts { get; set; } = null!;

    public ICollection<DbRatingCampaign> RatingCampaigns { get; set; } = null!;
}
