using Core.Contracts;
using PublisherBackend.CustomerRating.Dto;
using MediatR;

namespace PublisherBackend.CustomerRating.WinnersLists.GetPage
{
    /// <summary>
    /// Запрос для получения страницы любых списков победителей.
    /// </summary>
    public class Query : IPageableRequest, IRequest<PageableReadOnlyCollection<WinnersList>>
    {
        public Guid PublisherId { get; set; }

        /// <summary>
        /// All shows inactive lists as well; any other value shows active lists only.
        /// </summary>
        public Storage.Models.VisibilityModifierType VisibilityModifier { get; set; }

        public SortType SortBy { get; set; }

        public SortDirectionType SortDirection { get; set; }

        public uint Page { get; set; }

        public uint PageCount { get; set; }

        /// <summary>
        /// Field that orders the lists.
        /// </summary>
        public enum SortType
        {
            CreatedAt,
            UpdatedAt
        }

        /// <summary>
        /// Page size limits for winner lists: requests are bounded between 10 and 100 items, with
        /// 30 used when none is given.
        /// </summary>
        uint IPageableRequest.MinPageCount { get; } = 10;
        uint IPageableRequest.MaxPageCount { get; } = 100;
        uint IPageableRequest.DefaultPageCount { get; } = 30;
    }
}
