/*
 * Sends one HTTP request whose body is serialised with Newtonsoft.Json, in camelCase unless the
 * caller asks for the property names as declared, with the given headers added.
 */
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace VelnoFen.Worker.Utils;

public class HttpRequestHelper
{
    private readonly HttpClient _httpClient;

    public HttpRequestHelper(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<HttpResponseMessage> SendRequestAsync(string url, HttpMethod method, Dictionary<string, string> headers, object body, bool useCamelCase = true)
    {
        var settings = new JsonSerializerSettings();
        if (useCamelCase)
            settings.ContractResolver = new CamelCasePropertyNamesContractResolver();

        using var request = new HttpRequestMessage(method, url)
        {
            Content = new StringContent(JsonConvert.SerializeObject(body, settings), Encoding.UTF8, "application/json")
        };

        foreach (var (name, value) in headers)
            request.Headers.TryAddWithoutValidation(name, value);

        return await _httpClient.SendAsync(request).ConfigureAwait(false);
    }
}
