using Core.Storage.EntityFrameworkCore;

namespace PublisherBackend.Storage.Models;

/// <summary>
/// One period of a rating whose results are calculated and kept.
/// </summary>
public class DbRatingAccept : ISoftDeletable
{
    public Guid Id { get; set; }

    public Guid PublisherId { get; set; }

    public Guid RatingId { get; set; }

    public DateTime StartedAt { get; set; }

    public DateTime FinishedAt { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime? UpdatedAt { get; set; }

    public DateTime? DeletedAt { get; set; }

    public DbRating Rating { get; set; } = null!;
}
