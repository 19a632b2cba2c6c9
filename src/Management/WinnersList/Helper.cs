using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerRating.Management.WinnersList;

/// <summary>
/// Reads and checks the rule of a winners list in the shape of its type.
/// </summary>
public static class Helper
{
    /// <summary>
    /// A balance list needs a currency; a manual list takes any rule.
    /// </summary>
    public static bool CheckProperties(string type, JObject? properties) => type switch
    {
        WinnerListType.Manual => true,
        WinnerListType.AutomaticBasedOnBalance =>
            properties?[nameof(AutomaticBasedOnBalanceProperties.Currency)] is JValue { Type: JTokenType.String } currency
            && !string.IsNullOrWhiteSpace((string?)currency),
        _ => false
    };

    /// <summary>
    /// The stored rule as JSON; empty for a manual list.
    /// </summary>
    public static JObject RetrieveProperties(string type, string properties)
        => type == WinnerListType.AutomaticBasedOnBalance
            ? JObject.FromObject(JsonConvert.DeserializeObject<AutomaticBasedOnBalanceProperties>(properties)!)
            : new JObject();
}
