// Stand-in for the Core.Extensions library (collection helpers), which no registry serves.
namespace Core.Extensions;

public static class EnumerableExtensions
{
    /// <summary>
    /// Pairs the items of both sequences by key; an item without a partner is paired with default.
    /// </summary>
    public static IEnumerable<TResult> FullOuterJoin<TLeft, TRight, TKey, TResult>(
        this IEnumerable<TLeft> left,
        IEnumerable<TRight> right,
        Func<TLeft, TKey> leftKey,
        Func<TRight, TKey> rightKey,
        Func<TLeft?, TRight?, TKey, TResult> result)
        where TKey : notnull
    {
        var leftByKey = left.ToLookup(leftKey);
        var rightByKey = right.ToLookup(rightKey);
        foreach (var key in leftByKey.Select(x => x.Key).Union(rightByKey.Select(x => x.Key)))
        {
            foreach (var leftItem in leftByKey[key].DefaultIfEmpty())
            {
                foreach (var rightItem in rightByKey[key].DefaultIfEmpty())
                {
                    yield return result(leftItem, rightItem, key);
                }
            }
        }
    }

    /// <summary>
    /// True when the sequence is there and holds at least one item.
    /// </summary>
    public static bool NotEmpty<T>(this IEnumerable<T>? source) => source != null && source.Any();
}
