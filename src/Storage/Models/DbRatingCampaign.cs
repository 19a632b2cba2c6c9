using Core.Storage.EntityFrameworkCore;

namespace PublisherBackend.Storage.Models;

/// <summary>
/// Link of a rating to a campaign whose cashback it counts.
/// </summary>
public class DbRatingCampaign : ISoftDeletable
{
    public Guid Id { get; set; }

    public Guid PublisherId { get; set; }

    public Guid RatingId { get; set; }

    public Guid CampaignId { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime? DeletedAt { get; set; }

    public Campaign Campaign { get; set; } = null!;
}
