/*
 * Flattens a stored campaign into a transfer object by copying each column one to one, without
 * changing any values. The copying constructor is the normal way to build it from storage, as the
 * rating mapping and the create handler both do. The empty constructor produces an instance with
 * default values. The type, object type and storage model come from other projects, and the class
 * copies them without interpreting them.
 */
using System.Diagnostics.CodeAnalysis;
using PublisherBackend.Platform.Contracts;
using contracts = PublisherBackend.Platform.Contracts;

namespace PublisherBackend.CustomerRating.Dto;

public class Campaign
{
    public Guid Id { get; set; }

    public contracts.Campaign.CampaignType Type { get; set; }

    public contracts.Campaign.CampaignObjectType ObjectType { get; set; }

    public string? Code { get; set; }

    public string Currency { get; set; }

    public string? OriginalCurrency { get; set; }

    public decimal ConversionRate { get; set; }

    public string? Description { get; set; }

    public string? ProductsTitle { get; set; }

    public string? ProductsDescription { get; set; }

    public string Name { get; set; }
    
    public string? MarkupTags { get; set; }
    
    public string? Mechanics { get; set; }
    
    public string? Images { get; set; }
    
    public string? ImagesForLocalization { get; set; }

    public DateTime? StartedAt { get; set; }

    public DateTime? FinishedAt { get; set; }

    public bool? IsAvailableForAll { get; set; }

    public uint SortOrder { get; set; }

    public Guid? BrandId { get; set; }

    public Guid? OwnerId { get; set; }

    public Guid? AcceptGroupId { get; set; }

    /// <summary>
    /// Starts as an empty array, so an instance built with the empty constructor never has null
    /// tags.
    /// </summary>
    public string[] Tags { get; set; } = Array.Empty<string>();

    /// <summary>
    /// [NotNull] is only a hint for static analysis and performs no runtime check, so a null
    /// argument fails with a NullReferenceException on the first property read.
    /// </summary>
    public Campaign([NotNull] Storage.Models.Campaign campaign)
    {
        Id = campaign.Id;
        Type = campaign.Type;
        ObjectType = campaign.ObjectType;
        Code = campaign.Code;
        Currency = campaign.Currency;
        OriginalCurrency = campaign.OriginalCurrency;
        ConversionRate = campaign.ConversionRate;
        Description = campaign.Description;
        ProductsTitle = campaign.ProductsTitle;
        ProductsDescription = campaign.ProductsDescription;
        Name = campaign.Name;
        MarkupTags = campaign.MarkupTags;
        Mechanics = campaign.Mechanics;
        Images = campaign.Images;
        ImagesForLocalization = campaign.ImagesForLocalization;
        StartedAt = campaign.StartedAt;
        FinishedAt = campaign.FinishedAt;
        IsAvailableForAll = campaign.IsAvailableForAll;
        SortOrder = campaign.SortOrder;
        BrandId = campaign.BrandId;
        OwnerId = campaign.OwnerId;
        AcceptGroupId = campaign.AcceptGroupId;
        // Arrays are reference types, so the DTO and the storage model share one tags array, and
        // changing an element in one changes it in the other.
        Tags = campaign.Tags;
    }

    /// <summary>
    /// Leaves every property at its default, so Currency and Name are null even though they are
    /// declared non-nullable, and Tags is the empty array.
    /// </summary>
    public Campaign()
    {
    }
}
