/*
 * Recomputes the rank stored in the range column for every non-deleted winner in one winners list
 * of one publisher, using a single raw SQL statement.
 */
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Storage;

namespace PublisherBackend.CustomerRating.RecalculateWinners.BasedOnBalance;

public static class DbHelper
{
    public static Task RecalculateRanks(this PublisherBackendDbContext dbContext,
                                       Guid publisherId,
                                       Guid winnersListId)
    {
        // ROW_NUMBER gives every row a distinct 1-based rank, with the highest current_value first
        // and ties broken by the most recent updated_at. For example, values 50, 80 and 80 (second
        // 80 updated later) become ranks 3, 2 and 1. Deleted rows keep their old range.
        return dbContext.ExecuteRawSqlAsync($"""
                                             WITH ranked_winners AS (
                                                         SELECT 
                                                             id,
                                                             ROW_NUMBER() OVER (ORDER BY current_value DESC, updated_at DESC) AS new_rank
                                                         FROM winners
                                                         WHERE 
                                                             publisher_id = '{publisherId}'
                                                             AND winners_list_id = '{winnersListId}'
                                                             AND deleted_at IS NULL)
                                                        UPDATE winners
                                                        SET range = ranked_winners.new_rank
                                                        FROM ranked_winners
                                                        WHERE winners.id = ranked_winners.id
                                             """);
    }
}
