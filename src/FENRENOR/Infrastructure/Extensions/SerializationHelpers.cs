/*
 * Builds HTTP request bodies from objects, either as JSON text or as form-url-encoded fields. JSON
 * goes through Newtonsoft with null members left out. Form fields use each property's JsonProperty
 * name as the key, so the two formats share the same names.
 */
using Newtonsoft.Json;
using System.Net.Http;
using System.Reflection;
using System.Text;

namespace FENRENOR.Infrastructure.Extensions;

public static class SerializationHelpers
{
    /// <summary>
    /// Null-valued members are omitted from the JSON output.
    /// </summary>
    private static readonly JsonSerializerSettings JsonSerializerSettings = new () 
    {
        NullValueHandling = NullValueHandling.Ignore,
    };

    public static StringContent CreateJsonStringContent<T>(T data) where T : class
    {
        var json = Serialize(data);
        return new StringContent(json, Encoding.UTF8, "application/json");
    }

    internal static FormUrlEncodedContent CreateFormUrlEncodedContent<T>(T data)
        where T : class
    {
        // A property without a JsonProperty name gets an empty key and is dropped. So is any
        // property whose value is null or whose ToString text is empty.
        var keyValuePairs = typeof(T).GetProperties()
                                       .Select(x => new KeyValuePair<string, string?>(x.JsonPropertyName(), x.GetValue(data)?.ToString()))
                                       .Where(p => !string.IsNullOrEmpty(p.Key) && !string.IsNullOrEmpty(p.Value))
                                       .ToList();
        return new FormUrlEncodedContent(keyValuePairs);
    }

    private static string Serialize<T>(T obj)
        where T : class
    {
        return JsonConvert.SerializeObject(obj, JsonSerializerSettings);
    }

    private static string JsonPropertyName(this PropertyInfo property)
    {
        var attribute = property.GetCustomAttribute<JsonPropertyAttribute>();
        // Returns an empty string when the attribute is missing or sets no name.
        return attribute?.PropertyName ?? string.Empty;
    }
}
