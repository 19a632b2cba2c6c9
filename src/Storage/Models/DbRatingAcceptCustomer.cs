namespace PublisherBackend.Storage.Models;

/// <summary>
/// A customer's calculated place and cashback in one rating period.
/// </summary>
public class DbRatingAcceptCustomer
{
    public Guid Id { get; set; }

    public Guid PublisherId { get; set; }

    public Guid RatingAcceptId { get; set; }

    public string CustomerId { get; set; } = null!;

    public int Range { get; set; }

    public long Amount { get; set; }

    public DateTime CreatedAt { get; set; }

    public CustomerRegistration? CustomerRegistration { get; set; }

    public DbRatingAccept Accept { get; set; } = null!;
}
