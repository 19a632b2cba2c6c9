namespace PublisherBackend.CustomerRating.Management.WinnersList;

/// <summary>
/// Types of winners lists: kept by hand, or kept from customer balances in one currency.
/// </summary>
public static class WinnerListType
{
    public const string Manual = "Manual";

    public const string AutomaticBasedOnBalance = "AutomaticBasedOnBalance";

    public static readonly IReadOnlyCollection<string> Types = new[] { Manual, AutomaticBasedOnBalance };
}
