// Stand-in for the Core.Storage.EntityFrameworkCore library (soft delete), which no registry serves.
namespace Core.Storage.EntityFrameworkCore;

/// <summary>
/// An entity that is soft-deleted by setting DeletedAt.
/// </summary>
public interface ISoftDeletable
{
    DateTime? DeletedAt { get; set; }
}

public static class SoftDeleteExtensions
{
    /// <summary>
    /// Leaves out soft-deleted entities.
    /// </summary>
    public static IQueryable<T> NotDeleted<T>(this IQueryable<T> query) where T : ISoftDeletable
        => query.Where(x => x.DeletedAt == null);
}
