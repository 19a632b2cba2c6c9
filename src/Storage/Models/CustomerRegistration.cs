/*
 * Customer identifiers in customer_registrations, keyed by CustomerId; rating results join to it
 * optionally.
 */
namespace PublisherBackend.Storage.Models;

/// <summary>
/// A registered customer's identifiers.
/// </summary>
public class CustomerRegistration
{
    public string CustomerId { get; set; } = null!;

    public string? Email { get; set; }

    public string? PhoneCode { get; set; }

    public string? PhoneNumber { get; set; }
}
