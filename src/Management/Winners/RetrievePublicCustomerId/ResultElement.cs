/*
 * Result of resolving a public customer identifier: a success flag and the value.
 */
namespace PublisherBackend.CustomerRating.Management.Winners.RetrievePublicCustomerId;

public sealed record ResultElement(bool IsSuccess, string Value);
