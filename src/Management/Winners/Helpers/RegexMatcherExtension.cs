/*
 * Replaces each capturing group of a regex match with asterisks, keeping the string's length and
 * the text outside the groups.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace PublisherBackend.CustomerRating.Management.Winners.Helpers;

internal static class RegexMatcherExtension
{
    internal static string MatchCustomerId(this string inputPublicCustomerId, string inputRegex)
    {
        var builder = new StringBuilder(inputPublicCustomerId);
        var regex = new Regex(inputRegex);
        var match = regex.Match(inputPublicCustomerId);
        // Group 0 is the whole match, so masking starts at group 1; for example, the pattern
        // ^\d{2}(\d{4})\d{2}$ turns 12345678 into 12****78.
        for (var counter = 1; counter < match.Groups.Count; counter++)
        {
            var group = match.Groups[counter];
            var index = group.Index;
            for (int length = group.Length, position = index; position < index + length; position++)
            {
                builder[position] = '*';
            }
        }

        return builder.ToString();
    }
}   
