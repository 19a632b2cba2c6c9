using Microsoft.EntityFrameworkCore;

namespace PublisherBackend.Storage.Extensions;

public static class DbContextExtensions
{
    /// <summary>
    /// Runs the SQL as it is given, in the context's current transaction when there is one.
    /// </summary>
    public static Task ExecuteRawSqlAsync(this DbContext dbContext, string sql)
        => dbContext.Database.ExecuteSqlRawAsync(sql);
}
