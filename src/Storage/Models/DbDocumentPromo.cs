namespace PublisherBackend.Storage.Models;

/// <summary>
/// Cashback that a scanned document earned in a campaign.
/// </summary>
public class DbDocumentPromo
{
    public Guid Id { get; set; }

    public Guid CampaignId { get; set; }

    public Guid ScanId { get; set; }

    public long Cashback { get; set; }

    public DbScan Scan { get; set; } = null!;
}

/// <summary>
/// A customer's scan of a document.
/// </summary>
public class DbScan
{
    public Guid Id { get; set; }

    public DateTime? ExpectedDocumentDate { get; set; }

    public DateTime CreatedAt { get; set; }
}
