using PublisherBackend.CustomerRating.Management.Rating.Extensions;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerRating.AcceptCustomerRating;

/// <summary>
/// Предварительный списков победителей
/// </summary>
public class CustomerRating
{
    public CustomerRating(DbRatingAcceptCustomer customer, string? customerId, string mask)
    {
        Id = customer.Id;
        RatingAcceptId = customer.RatingAcceptId;
        // Every match of the mask is replaced by the same number of asterisks, so the masked id
        // keeps its original length; for example, with mask \d{4}$, "79991234567" becomes
        // "7999123****". A null id stays null.
        CustomerId = customerId?.Mask(mask);
        Range = customer.Range;
        Amount = customer.Amount;
    }

    /// <summary>
    /// Builds an unsaved rating row, so Id and Range keep their defaults of an empty Guid and zero.
    /// </summary>
    public CustomerRating(Guid ratingAcceptId, string customerId, long amount, string mask)
    {
        RatingAcceptId = ratingAcceptId;
        CustomerId = customerId?.Mask(mask);
        Amount = amount;
    }

    /// <summary>
    /// Id
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// Идентификатор предварительного рейтинга
    /// </summary>
    public Guid RatingAcceptId { get; set; }
    
    /// <summary>
    /// Идентификатор покупателя
    /// </summary>
    public string? CustomerId { get; set; }

    /// <summary>
    /// Ранг покупателя (только при расчетах типа "Средний ранг клиента, пары значений")
    /// </summary>
    public int Range { get; set; }

    /// <summary>
    /// Сумма, по которой составляется рейтинг
    /// </summary>
    public long Amount { get; set; }
}
