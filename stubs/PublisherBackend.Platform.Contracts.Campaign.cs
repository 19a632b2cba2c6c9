// Stand-in for the platform's campaign contracts, which no registry serves. The project only copies
// these values through, so they carry no named members here.
namespace PublisherBackend.Platform.Contracts.Campaign;

public enum CampaignType
{
}

public enum CampaignObjectType
{
}
