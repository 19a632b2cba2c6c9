/*
 * Builds the outward view of one winner, and the parent winners list decides which fields are
 * revealed. Each display flag on the list either copies the winner's value or leaves it null. The
 * currency comes from the list's JSON properties, but only for balance-based lists that show
 * current values.
 */
using Newtonsoft.Json;
using PublisherBackend.CustomerRating.Management.WinnersList;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerRating.Dto;

public class Winner
{
    public Guid Id { get; set; }

    public int Range { get; set; }

    public long? CurrentValue { get; set; }

    public string CustomerId { get; set; }

    public string MaskedCustomerId { get; set; }

    public string FirstName { get; set; }
    
    public string PrizeName { get; set; }
    
    public string Description { get; set; }

    public string Currency { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime UpdatedAt { get; set; }

    /// <summary>
    /// includeCustomerId defaults to false, so callers that pass nothing get only the masked
    /// identifier. The first name is supplied by the caller instead of being read from the entity.
    /// </summary>
    public Winner(DbWinner entity, DbWinnersList list, string firstName, bool includeCustomerId = false)
    {
        Id = entity.Id;
        Range = entity.Range;
        // Hidden values become null, not zero or empty, so a client can tell a hidden value apart
        // from a real zero.
        CurrentValue = list.DisplayWinnerCurrentValue ? entity.CurrentValue : null;
        CustomerId = includeCustomerId ? entity.CustomerId : null;
        MaskedCustomerId = entity.MaskedCustomerId;
        FirstName = firstName;
        PrizeName = list.DisplayWinnerPrizeName ? entity.PrizeName : null;
        Description = list.DisplayWinnerPrizeDescription ? entity.Description : null;
        // Both conditions must hold. A balance-based list whose current values are hidden gets
        // null, and so does any other list type. If the properties JSON deserializes to null, the
        // currency is null as well.
        Currency = list.Type == WinnerListType.AutomaticBasedOnBalance && list.DisplayWinnerCurrentValue
            ? JsonConvert.DeserializeObject<AutomaticBasedOnBalanceProperties>(list.Properties)?.Currency
            : null;
        CreatedAt = entity.CreatedAt;
        UpdatedAt = entity.UpdatedAt;
    }

    public Winner()
    {
    }
}
