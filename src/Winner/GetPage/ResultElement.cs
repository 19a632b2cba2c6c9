/*
 * A page of items with TotalCount describing the whole result set, plus an optional CurrentWinner
 * returned alongside the page.
 */
using PublisherBackend.CustomerRating.Dto;
using PublisherBackend.CustomerRating.Winner.GetPage;
using Core.Contracts;

namespace PublisherBackend.CustomerRating.Winner.GetPage;

public class ResultElement<T> : IPageableReadOnlyCollection<T>, IReadOnlyCollectionDto<T>
{
    public uint TotalCount { get; set; }
    public IReadOnlyCollection<T> Items { get; set; } = null!;
    public PublisherBackend.CustomerRating.Dto.Winner? CurrentWinner { get; set; }
}
