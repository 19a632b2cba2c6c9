// Stand-in for the config hub client: the config hub service is not available, so values are read
// from the settings, per publisher first (ConfigHub:<publisherId>:<name>), then for all
// (ConfigHub:<name>).
using Microsoft.Extensions.Configuration;

namespace PublisherBackend.ConfigHub.Client;

public interface IConfigHubClient
{
    /// <summary>
    /// The named value for the publisher; a missing value is default, or an error when required.
    /// </summary>
    Task<T> GetValue<T>(string name, Guid publisherId, bool required);
}

public class ConfigHubClient(IConfiguration configuration) : IConfigHubClient
{
    public Task<T> GetValue<T>(string name, Guid publisherId, bool required)
    {
        var section = configuration.GetSection($"ConfigHub:{publisherId}:{name}");
        if (!section.Exists())
        {
            section = configuration.GetSection($"ConfigHub:{name}");
        }

        if (!section.Exists() && required)
        {
            throw new KeyNotFoundException($"Config hub value {name} is not set");
        }

        return Task.FromResult(section.Get<T>()!);
    }
}
