// Stand-in for the scenarios events client: the event model and an HttpClient for the events API,
// whose base URL the config hub gives (eventsApiBaseUrl).
using Newtonsoft.Json.Linq;
using PublisherBackend.ConfigHub.Client;

namespace PublisherBackend.Scenarios.Events;

/// <summary>
/// An event posted to the events API.
/// </summary>
public class Event
{
    public string Id { get; set; } = null!;

    public Guid PublisherId { get; set; }

    public string Type { get; set; } = null!;

    public JObject Definition { get; set; } = null!;
}

public static class EventHttpClientExtensions
{
    /// <summary>
    /// A client whose base address is the publisher's events API.
    /// </summary>
    public static async Task<HttpClient> CreateEventHttpClient(this IHttpClientFactory factory, IConfigHubClient configHub, Guid publisherId)
    {
        var client = factory.CreateClient(nameof(Event));
        client.BaseAddress = new Uri(await configHub.GetValue<string>("eventsApiBaseUrl", publisherId, true));
        return client;
    }
}
