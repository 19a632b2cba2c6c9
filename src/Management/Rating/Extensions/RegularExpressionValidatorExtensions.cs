using System.Text.RegularExpressions;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerRating.Management.Rating.Extensions;

public static class RegularExpressionValidatorExtensions
{
    /// <summary>
    /// How long a mask may run on one value; a mask that takes longer fails.
    /// </summary>
    private static readonly TimeSpan MatchTimeout = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Replaces every match of the mask by as many asterisks, so the value keeps its length; a mask
    /// that runs past the match timeout throws.
    /// </summary>
    public static string Mask(this string value, string regexMask)
        => Regex.Replace(value, regexMask, m => new string('*', m.Length), RegexOptions.None, MatchTimeout);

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
                CustomerIdentifierType.Email => "mail@mail.ru".Mask(regexMask),
                CustomerIdentifierType.PhoneNumber => "9999999999".Mask(regexMask),
                CustomerIdentifierType.CustomerId => "11111111-1111-1111-1111-111111111111".Mask(regexMask),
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
