using Core.Storage.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PublisherBackend.CustomerRating.Management.WinnersList;

namespace PublisherBackend.Storage.Models;

/// <summary>
/// A winners list: kept by hand or from customer balances; Properties holds the rule of its type as
/// JSON.
/// </summary>
public class DbWinnersList : ISoftDeletable
{
    public Guid Id { get; set; }

    public Guid PublisherId { get; set; }

    public string Name { get; set; } = null!;

    public CustomerIdentifierType CustomerIdentifier { get; set; }

    public string RegexMask { get; set; } = null!;

    public bool IsActive { get; set; }

    public string Type { get; set; } = null!;

    public string Properties { get; set; } = null!;

    public bool DisplayWinnerCurrentPosition { get; set; }

    public bool DisplayWinnerCurrentValue { get; set; }

    public bool DisplayWinnerPrizeName { get; set; }

    public bool DisplayWinnerPrizeDescription { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime UpdatedAt { get; set; }

    public DateTime? DeletedAt { get; set; }

    public ICollection<DbWinner> Winners { get; set; } = null!;

    /// <summary>
    /// Stores the rule in the shape of the list type; a manual list has no rule.
    /// </summary>
    public void SetProperties(string type, JObject properties)
    {
        Properties = type == WinnerListType.AutomaticBasedOnBalance
            ? JsonConvert.SerializeObject(properties.ToObject<AutomaticBasedOnBalanceProperties>())
            : "{}";
    }
}

/// <summary>
/// Rule of a list kept from customer balances: the balance currency.
/// </summary>
public class AutomaticBasedOnBalanceProperties
{
    public string Currency { get; set; } = null!;
}
