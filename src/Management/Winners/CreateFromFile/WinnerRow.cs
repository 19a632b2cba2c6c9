/*
 * Describes one row of the winners import sheet. Attributes bind its customer ID, prize name and
 * description to header columns, and the file import handler reads each row into this type.
 */
using Core.ExcelProcessing;
using Core.ExcelProcessing.Reading;

namespace PublisherBackend.CustomerRating.Management.Winners.CreateFromFile;

public class WinnerRow
{
    [ColumnName(name: "Идентификатор пользователя (customer_id)")]
    [DefaultTrimming]
    public string CustomerId { get; set; }

    [ColumnName(name: "Описание приза")]
    [DefaultTrimming]
    public string PrizeName { get; set; }
    
    [ColumnName(name: "Дополнительное описание (необзятельно)")]
    [DefaultTrimming]
    public string Description { get; set; }
}
