// Stand-in for the balance events of customer management, which no registry serves: the messages
// it sends on the bus.
namespace PublisherBackend.CustomerManagement.Events.Balance.CustomerBalanceUpdated
{
    /// <summary>
    /// A customer's balance in one currency changed.
    /// </summary>
    public sealed record EventIn(Guid PublisherId, string CustomerId, string Currency, long Value, DateTime UpdatedAt);
}

namespace PublisherBackend.CustomerManagement.Events.Balance.CustomersBalancesUpdated
{
    /// <summary>
    /// Many balances of the publisher changed at once.
    /// </summary>
    public sealed record EventIn(Guid PublisherId);
}
