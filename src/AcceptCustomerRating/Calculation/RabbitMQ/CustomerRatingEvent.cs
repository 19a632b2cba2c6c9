using PublisherBackend.Storage.Models;
using System;
using System.Collections.Generic;

namespace PublisherBackend.CustomerRating.AcceptCustomerRating.Calculation.RabbitMQ
{
    /// <summary>
    /// Message carrying everything one rating period calculation needs, so the consumer does not
    /// read the rating again.
    /// </summary>
    public class CustomerRatingEvent
    {
        /// <summary>
        /// Идентификаторы Акции, по которым считать.
        /// </summary>
        public List<Guid> CampaignIds { get; set; }
        /// <summary>
        /// Идентификатор фиксации рейтинга.
        /// </summary>
        public Guid RatingAccepId { get; set; }
        /// <summary>
        /// Идентификатор партнёра.
        /// </summary>
        public Guid PublisherId { get; set; }
        /// <summary>
        /// Дата начала расчёта для фиксации рейтинга.
        /// </summary>
        public DateTime StartedAt { get; set; }
        /// <summary>
        /// Дата завершения расчёта для фиксации рейтинга.
        /// </summary>
        public DateTime FinishedAt { get; set; }
        /// <summary>
        /// Фильтр по месту ввода.
        /// </summary>
        public EntryDateType EntryDate { get; set; }
        /// <summary>
        /// Количество рассчитываемых строк для фиксации рейтинга.
        /// </summary>
        public int NumberOfCalculatedRows { get; set; }
        /// <summary>
        /// Способ подсчёта.
        /// </summary>
        public bool IsAverageRank { get; set; }


        /// <summary>
        /// All values come from the rating and its rating period at the time the job publishes;
        /// later changes to the rating are not reflected in an already queued event.
        /// </summary>
        public CustomerRatingEvent(List<Guid> campaignIds,
                                   Guid ratingAccepId,
                                   Guid publisherId,
                                   DateTime startedAt,
                                   DateTime finishedAt,
                                   EntryDateType entryDate,
                                   int numberOfCalculatedRows,
                                   bool isAverageRank)
        {
            CampaignIds = campaignIds;
            RatingAccepId = ratingAccepId;
            PublisherId = publisherId;
            StartedAt = startedAt;
            FinishedAt = finishedAt;
            EntryDate = entryDate;
            NumberOfCalculatedRows = numberOfCalculatedRows;
            IsAverageRank = isAverageRank;
        }
    }
}
