/*
 * Reads the response body as a string and deserializes it with Newtonsoft.Json, whatever the
 * status code.
 */
using Newtonsoft.Json;

namespace FENRENOR.Infrastructure.Extensions;

public static class HttpResponseMessageExtensions
{
    public static async Task<T?> DeserializeJsonResponseAsync<T>(this HttpResponseMessage response)
    {
        var json = await response.Content.ReadAsStringAsync();
        return JsonConvert.DeserializeObject<T>(json);
    }
}
