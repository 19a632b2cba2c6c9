/*
 * One customer's row in a winners list, linked through WinnersListId and soft-deleted through
 * DeletedAt, with optional masked identifier, prize and current value.
 */
using Core.Storage.EntityFrameworkCore;

namespace PublisherBackend.Storage.Models;

/// <summary>
/// A customer's place in a winners list.
/// </summary>
public class DbWinner : ISoftDeletable
{
    public Guid Id { get; set; }

    public Guid PublisherId { get; set; }

    public Guid WinnersListId { get; set; }

    public string CustomerId { get; set; } = null!;

    public int Range { get; set; }

    /// <summary>
    /// Nullable, so a winner may have no current value.
    /// </summary>
    public long? CurrentValue { get; set; }

    public string? MaskedCustomerId { get; set; }

    public string? PrizeName { get; set; }

    public string? Description { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime UpdatedAt { get; set; }

    public DateTime? DeletedAt { get; set; }

    public DbWinnersList WinnersList { get; set; } = null!;
}
