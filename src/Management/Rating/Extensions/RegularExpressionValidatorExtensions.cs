using System.Text.RegularExpressions;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerRating.Management.Rating.Extensions;

public static class RegularExpressionValidatorExtensions
{
    /// <summary>
    /// How long a mask may run on one value; a mask that takes longer fails.
    /// </summary>
    public static readonly TimeSpan MatchTimeout = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Runs the mask against a fixed sample for the identifier type; the mask passes only if
    /// replacing its matches still leaves a non-empty string within the match timeout.
    /// </summary>
    public static bool IsValid(this string regexMask, CustomerIdentifierType customerIdentifier)
    {
        try
        {
            // Unknown identifier types give null and therefore fail.
            var result = customerIdentifier switch
            {
                CustomerIdentifierType.Email => Regex.Replace(
                    "mail@mail.ru",
                    regexMask,
                    m => new string('*', m.Length),
                    RegexOptions.None,
                    MatchTimeout),
                CustomerIdentifierType.PhoneNumber => Regex.Replace(
                    "9999999999",
                    regexMask,
                    m => new string('*', m.Length),
                    RegexOptions.None,
                    MatchTimeout),
                CustomerIdentifierType.CustomerId => Regex.Replace(
                    "11111111-1111-1111-1111-111111111111",
                    regexMask,
                    m => new string('*', m.Length),
                    RegexOptions.None,
                    MatchTimeout),
                _ => null
            };

            return string.IsNullOrEmpty(result) == false;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
