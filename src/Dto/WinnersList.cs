using System;
using Newtonsoft.Json.Linq;
using PublisherBackend.CustomerRating.Management.WinnersList;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerRating.Dto;

/// <summary>
/// Списки победителей сбережений / расходов
/// </summary>
public class WinnersList
{
    /// <summary>
    /// Builds the DTO from the stored entity; every field is copied one-to-one except Properties,
    /// which is parsed according to Type.
    /// </summary>
    public WinnersList(DbWinnersList entity)
    {
        Id = entity.Id;
        Name = entity.Name;
        CustomerIdentifier = entity.CustomerIdentifier;
        RegexMask = entity.RegexMask;
        IsActive = entity.IsActive;
        Type = entity.Type;
        // Type is passed with the raw properties so the rule is read in the shape of that list
        // type; changing Type without matching Properties changes how the rule is parsed.
        Properties = Helper.RetrieveProperties(entity.Type, entity.Properties);
        // The Display flags only decide what is shown to a winner; they do not change how the list
        // is formed.
        DisplayWinnerCurrentPosition = entity.DisplayWinnerCurrentPosition;
        DisplayWinnerCurrentValue = entity.DisplayWinnerCurrentValue;
        DisplayWinnerPrizeName = entity.DisplayWinnerPrizeName;
        DisplayWinnerPrizeDescription = entity.DisplayWinnerPrizeDescription;
        CreatedAt = entity.CreatedAt;
        UpdatedAt = entity.UpdatedAt;
    }
    
    /// <summary>
    /// Id
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// Название списка победителей
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Идентификатор покупателя
    /// </summary>
    public CustomerIdentifierType CustomerIdentifier { get; set; }

    /// <summary>
    /// Regex-маска
    /// </summary>
    public string RegexMask { get; set; }

    /// <summary>
    /// Статус действия списка победителей
    /// </summary>
    public bool IsActive { get; set; }

    /// <summary>
    /// Тип список победителей
    /// </summary>
    public string Type { get; set; }

    /// <summary>
    /// Правило формирования списка победителей
    /// </summary>
    public JObject Properties { get; set; }

    /// <summary>
    /// Выводить позицию победителя
    /// </summary>
    public bool DisplayWinnerCurrentPosition { get; set; }

    /// <summary>
    /// Выводить сумму победителя
    /// </summary>
    public bool DisplayWinnerCurrentValue { get; set; }

    /// <summary>
    /// Выводить информацию о призе
    /// </summary>
    public bool DisplayWinnerPrizeName { get; set; }

    /// <summary>
    /// Выводить описание приза
    /// </summary>
    public bool DisplayWinnerPrizeDescription { get; set; }

    /// <summary>
    /// Дата создания списка победителей
    /// </summary>
    public DateTime CreatedAt { get; set; }
    
    /// <summary>
    /// Дата обновления списка победителей
    /// </summary>
    public DateTime UpdatedAt { get; set; }
}
