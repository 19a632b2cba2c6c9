/*
 * Recalculates the winners of one rating period by building a single PostgreSQL script and running
 * it through the database context. The campaign filter, the ranking function and the period filter
 * for each source are chosen in C# and spliced into the script text. The script then sums cashback
 * per customer and ranks customers by that total. It works from two sources, QR scans and scans,
 * and writes the top rows of each into rating_accept_customers for the given rating accept and
 * publisher.
 */
using MediatR;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Extensions;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerRating.AcceptCustomerRating.Calculation
{
    /// <summary>
    /// Обработчик команды на расчёт пользователей (клиентов), для формирования победителей.
    /// </summary>
    public class CommandHandler : AsyncRequestHandler<Command>
    {
        /// <summary>
        /// Used only to send the raw script; no entities are loaded or tracked here.
        /// </summary>
        private readonly PublisherBackendDbContext _dbContext;

        /// <summary>
        /// .ctor.
        /// </summary>
        public CommandHandler(PublisherBackendDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        /// <inheritdoc />
        protected override async Task Handle(Command request, CancellationToken cancellationToken)
        {
            #region Условие по Акциям к запросу

            // Builds an OR chain such as "campaign_id='a' OR campaign_id='b'" for two ids. The
            // query wraps it in parentheses so the ORs do not bind with the surrounding ANDs. The
            // scheduled task publishes only ratings that have campaigns, so lists arriving from
            // that path are not empty.
            var whereCampaignIdSql = string.Join(" OR ", request.CampaignIds.Select(x => $"campaign_id='{x}'"));
            // For totals 50, 50 and 30, DENSE_RANK gives ranks 1, 1 and 2, while ROW_NUMBER gives
            // 1, 2 and 3 and orders the tie arbitrarily. LIMIT counts rows, not ranks, so tied
            // customers at the boundary can still be cut.
            var ranking = request.IsAverageRank ? "DENSE_RANK()" : "ROW_NUMBER()";

            #endregion
            #region Условие по сканам к запросу

            // These three fragments are set together in each branch and must stay consistent with
            // where the script places them.
            string entryDateColumn;
            string joinScansSql;
            string advertisingCampaignsCashbackWhereScansSql;
            // In receipt mode, QR scans are filtered by receipt_date. Scans are filtered by the
            // creation time of their document, so a scan whose document falls outside the period
            // is dropped by the inner join.
            if (request.EntryDate == EntryDateType.Receipt) // Только чеки
            {
                entryDateColumn = "receipt_date";
                joinScansSql = $@"INNER JOIN (
                SELECT id FROM documents 
                WHERE '{request.StartedAt:O}' < documents.created_at AND documents.created_at < '{request.FinishedAt:O}') 
                AS d ON d.id = s.document_id";
                // Left empty because the period filter already sits in the join, so the scans
                // WHERE starts directly with the publisher condition.
                advertisingCampaignsCashbackWhereScansSql = "";
            }
            else
            {
                entryDateColumn = "created_at";
                joinScansSql = "";
                // The trailing " AND " exists because this text is placed directly before the
                // publisher condition in the scans WHERE clause.
                advertisingCampaignsCashbackWhereScansSql = $"'{request.StartedAt:O}' < s.created_at AND s.created_at < '{request.FinishedAt:O}' AND ";
            }

            #endregion

            // The delete and both inserts run in one transaction, so a recalculation replaces the
            // stored winners of this rating period instead of adding duplicates. Period bounds are
            // exclusive on both ends. Track rows deleted after the period end still count, so
            // later deletions do not change a closed period. Each insert ranks its own source
            // separately and keeps at most NumberOfCalculatedRows rows, so a customer found in
            // both QR scans and scans can get two rows with independent ranks. Cashback is summed
            // per receipt before the joins, so a receipt with several track receipt and item rows
            // counts each row once. Times are written in the round-trip format, whatever the
            // culture.
            var query = $@"
                BEGIN;
                    DELETE FROM rating_accept_customers WHERE rating_accept_id='{request.RatingAcceptId}' AND publisher_id='{request.PublisherId}';

                    INSERT INTO rating_accept_customers (id, publisher_id, rating_accept_id, customer_id, range, amount, created_at)
                    SELECT
                        uuid_generate_v4() AS id,
                        qr.publisher_id,
                        '{request.RatingAcceptId}' AS rating_accept_id,
                        qr.customer_id,
                        {ranking} OVER(ORDER BY SUM(coalesce(tr_cashback, 0) + coalesce(tri_cashback, 0)) DESC) AS range,
                        SUM(coalesce(tr_cashback, 0) + coalesce(tri_cashback, 0)) AS amount,
                        current_timestamp AS created_at

                    FROM qr_scans qr
                        LEFT JOIN (
                            SELECT receipt_id, SUM(cashback) as tr_cashback
                            FROM track_receipts
                            INNER JOIN tracks ON tracks.id = track_receipts.track_id
                                AND tracks.publisher_id = track_receipts.publisher_id
                            WHERE (track_receipts.deleted_at is null OR '{request.FinishedAt:O}' < track_receipts.deleted_at)
                                AND ({whereCampaignIdSql})
                                AND track_receipts.publisher_id = '{request.PublisherId}'
                            GROUP BY receipt_id)
                        AS tr ON tr.receipt_id = qr.receipt_id

                        LEFT JOIN (
                            SELECT receipt_id, SUM(cashback) as tri_cashback
                            FROM track_receipt_items
                            INNER JOIN tracks ON tracks.id = track_receipt_items.track_id
                                AND tracks.publisher_id = track_receipt_items.publisher_id
                            WHERE (track_receipt_items.deleted_at is null OR '{request.FinishedAt:O}' < track_receipt_items.deleted_at)
                                AND ({whereCampaignIdSql})
                                AND track_receipt_items.publisher_id = '{request.PublisherId}'
                            GROUP BY receipt_id)
                        AS tri ON tri.receipt_id = qr.receipt_id

                        WHERE '{request.StartedAt:O}' < qr.{entryDateColumn}
                              AND qr.{entryDateColumn} < '{request.FinishedAt:O}'
                              AND qr.deleted_at is null
                              AND qr.publisher_id = '{request.PublisherId}'
                    GROUP BY qr.publisher_id, qr.customer_id
                    ORDER BY amount DESC
                    LIMIT {request.NumberOfCalculatedRows};

                    INSERT INTO rating_accept_customers (id, publisher_id, rating_accept_id, customer_id, range, amount, created_at)
                    SELECT
                        uuid_generate_v4() AS id,
                        s.publisher_id,
                        '{request.RatingAcceptId}' AS rating_accept_id,
                        s.customer_id,
                        {ranking} OVER(ORDER BY SUM(coalesce(tr_cashback, 0) + coalesce(tri_cashback, 0)) DESC) AS range,
                        SUM(coalesce(tr_cashback, 0) + coalesce(tri_cashback, 0)) AS amount,
                        current_timestamp AS created_at

                    FROM scans s
                        {joinScansSql}

                        LEFT JOIN (
                            SELECT receipt_id, SUM(cashback) as tr_cashback
                            FROM track_receipts
                            INNER JOIN tracks ON tracks.id = track_receipts.track_id
                                AND tracks.publisher_id = track_receipts.publisher_id
                            WHERE (track_receipts.deleted_at is null OR '{request.FinishedAt:O}' < track_receipts.deleted_at)
                                AND ({whereCampaignIdSql})
                                AND track_receipts.publisher_id = '{request.PublisherId}'
                            GROUP BY receipt_id)
                        AS tr ON tr.receipt_id = s.document_id

                        LEFT JOIN (
                            SELECT receipt_id, SUM(cashback) as tri_cashback
                            FROM track_receipt_items
                            INNER JOIN tracks ON tracks.id = track_receipt_items.track_id
                                AND tracks.publisher_id = track_receipt_items.publisher_id
                            WHERE (track_receipt_items.deleted_at is null OR '{request.FinishedAt:O}' < track_receipt_items.deleted_at)
                                AND ({whereCampaignIdSql})
                                AND track_receipt_items.publisher_id = '{request.PublisherId}'
                            GROUP BY receipt_id)
                        AS tri ON tri.receipt_id = s.document_id

                    WHERE {advertisingCampaignsCashbackWhereScansSql} s.publisher_id = '{request.PublisherId}'
                    GROUP BY s.publisher_id, s.customer_id
                    ORDER BY amount DESC
                    LIMIT {request.NumberOfCalculatedRows};

                COMMIT;";

            // The script carries its own BEGIN and COMMIT, so the database groups the delete and
            // both inserts without an EF transaction.
            await _dbContext.ExecuteRawSqlAsync(query);
        }
    }
}
