/*
 * A variant of the winner DTO whose Id, Range, CreatedAt and UpdatedAt hide the base members as
 * nullable properties, each serialized through EmptyValueConverter.
 */
using Core.Converters;
using PublisherBackend.CustomerRating.Winner.GetPage;
using Newtonsoft.Json;

namespace PublisherBackend.CustomerRating.Winner.GetPage;

public class EmptyWinner : PublisherBackend.CustomerRating.Dto.Winner
{
    [JsonConverter(typeof(EmptyValueConverter))]
    public new Guid? Id { get; set; }

    [JsonConverter(typeof(EmptyValueConverter))]
    public new int? Range { get; set; }

    [JsonConverter(typeof(EmptyValueConverter))]
    public new DateTime? CreatedAt { get; set; }

    [JsonConverter(typeof(EmptyValueConverter))]
    public new DateTime? UpdatedAt { get; set; }
}
