namespace PublisherBackend.Storage.Models;

/// <summary>
/// Which customer value a rating or winners list shows and masks.
/// </summary>
public enum CustomerIdentifierType
{
    CustomerId,
    Email,
    PhoneNumber,
    DeviceId,
    Phone = PhoneNumber
}

/// <summary>
/// Who may see a rating's results.
/// </summary>
public enum VisibilityModifierType
{
    Private,
    Created,
    All
}

/// <summary>
/// Which time places an entry in a rating period: the scan's own creation time or the document's
/// date.
/// </summary>
public enum EntryDateType
{
    ScanDateTime,
    Receipt,
    DocumentDateTime = Receipt
}
