namespace PublisherBackend.CustomerRating.Constants;

/// <summary>
/// Error codes of validation failures.
/// </summary>
public static class ErrorCodes
{
    public const string MissingField = "missing";

    public const string InvalidValue = "invalid";
}
