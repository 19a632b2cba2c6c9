// Stand-in for the Core.Contracts library (paging and sorting contracts), which no registry
// serves; written from how the project calls it.
namespace Core.Contracts;

/// <summary>
/// A request for one zero-based page; each request type states its own page size bounds.
/// </summary>
public interface IPageableRequest
{
    uint Page { get; }

    uint PageCount { get; }

    uint MinPageCount { get; }

    uint MaxPageCount { get; }

    uint DefaultPageCount { get; }
}

public static class PageableRequestExtensions
{
    /// <summary>
    /// The page as given and the page size: the default when none is given, then held within the
    /// request's bounds.
    /// </summary>
    public static (uint Page, uint PageCount) GetNormalizedValues(this IPageableRequest request)
    {
        var pageCount = request.PageCount == 0 ? request.DefaultPageCount : request.PageCount;
        return (request.Page, Math.Clamp(pageCount, request.MinPageCount, request.MaxPageCount));
    }
}

public interface IReadOnlyCollectionDto<T>
{
    IReadOnlyCollection<T> Items { get; }
}

public interface IPageableReadOnlyCollection<T> : IReadOnlyCollectionDto<T>
{
    uint TotalCount { get; }
}

/// <summary>
/// One page of items with the number of items on all pages.
/// </summary>
public class PageableReadOnlyCollection<T> : IPageableReadOnlyCollection<T>
{
    public uint TotalCount { get; set; }

    public IReadOnlyCollection<T> Items { get; set; } = Array.Empty<T>();

    public PageableReadOnlyCollection()
    {
    }

    public PageableReadOnlyCollection(long totalCount, IReadOnlyCollection<T> items)
    {
        TotalCount = (uint)totalCount;
        Items = items;
    }
}

public enum SortDirectionType
{
    Asc,
    Desc
}
