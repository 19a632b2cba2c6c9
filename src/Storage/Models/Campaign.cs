/*
 * Campaign row as ratings read it, soft-deletable through DeletedAt and reached from ratings
 * through their campaign links.
 */
using Core.Storage.EntityFrameworkCore;
using PublisherBackend.Platform.Contracts.Campaign;

namespace PublisherBackend.Storage.Models;

/// <summary>
/// A publisher's campaign, as ratings read it.
/// </summary>
public class Campaign : ISoftDeletable
{
    public Guid Id { get; set; }

    public CampaignType Type { get; set; }

    public CampaignObjectType ObjectType { get; set; }

    public string? Code { get; set; }

    /// <summary>
    /// Declared non-null; null! only quiets the compiler until the value is set or loaded.
    /// </summary>
    public string Currency { get; set; } = null!;

    public string? OriginalCurrency { get; set; }

    public decimal ConversionRate { get; set; }

    public string? Description { get; set; }

    public string? ProductsTitle { get; set; }

    public string? ProductsDescription { get; set; }

    public string Name { get; set; } = null!;

    public string? MarkupTags { get; set; }

    public string? Mechanics { get; set; }

    public string? Images { get; set; }

    public string? ImagesForLocalization { get; set; }

    public DateTime? StartedAt { get; set; }

    public DateTime? FinishedAt { get; set; }

    public bool? IsAvailableForAll { get; set; }

    /// <summary>
    /// Stored as a 64-bit integer by the context's conversion, as PostgreSQL has no unsigned types;
    /// every uint value fits.
    /// </summary>
    public uint SortOrder { get; set; }

    public Guid? BrandId { get; set; }

    public Guid? OwnerId { get; set; }

    public Guid? AcceptGroupId { get; set; }

    /// <summary>
    /// Defaults to an empty array on a new instance.
    /// </summary>
    public string[] Tags { get; set; } = Array.Empty<string>();

    public DateTime? DeletedAt { get; set; }
}
