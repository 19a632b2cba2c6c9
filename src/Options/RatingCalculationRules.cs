namespace PublisherBackend.CustomerRating.Options;

/// <summary>
/// A publisher's rules of rating calculation, read from the config hub as ratingCalculationRules.
/// </summary>
public class RatingCalculationRules
{
    /// <summary>
    /// How many whole days after its end a period is still recalculated.
    /// </summary>
    public int DaysRatingIsRecalculatedAfterTheEnd { get; set; }
}
