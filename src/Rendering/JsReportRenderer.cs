/*
 * Renders a jsreport template through the jsreport HTTP API and returns the rendered text. A
 * rejected request throws UpstreamProviderException with the status and the response body.
 */
using System.Text;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using VelnoFen.Worker.Entities.DTOs;
using VelnoFen.Worker.Exceptions;
using VelnoFen.Worker.Rendering.Interfaces;

namespace VelnoFen.Worker.Rendering;

public class JsReportRenderer : IJsReportRenderer
{
    /// <summary>
    /// Ignoring nulls leaves a null version out of the template object, and a null variables
    /// dictionary out as data, rather than sending them as null.
    /// </summary>
    private static readonly JsonSerializerSettings RequestJsonSettings = new()
    {
        NullValueHandling = NullValueHandling.Ignore
    };

    private readonly HttpClient _httpClient;
    private readonly JsReportOptionsDto _options;

    public JsReportRenderer(HttpClient httpClient, IOptions<JsReportOptionsDto> options)
    {
        _httpClient = httpClient;
        _options = options.Value;
        // The timeout applies to every request made through this client. A TimeoutSeconds of 0 or
        // less makes the HttpClient.Timeout setter throw ArgumentOutOfRangeException.
        _httpClient.Timeout = TimeSpan.FromSeconds(_options.TimeoutSeconds);
    }

    public async Task<string> RenderAsync(string templateId, int? version, Dictionary<string, string> variables, CancellationToken cancellationToken = default)
    {
        // For example, template "abc", version 2 and variables {name: Ann} serialise to
        // {"template":{"shortid":"abc","version":2},"data":{"name":"Ann"}}.
        var body = new
        {
            template = new { shortid = templateId, version },
            data = variables
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, $"{_options.ApiUrl.TrimEnd('/')}/api/report")
        {
            Content = new StringContent(JsonConvert.SerializeObject(body, RequestJsonSettings), Encoding.UTF8, "application/json")
        };

        if (!string.IsNullOrWhiteSpace(_options.ApiKey))
            request.Headers.Add("x-api-key", _options.ApiKey);

        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so that a failure message can include it.
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
            throw new UpstreamProviderException(
                $"JsReportRenderer: Rendering of template {templateId} failed. StatusCode={(int)response.StatusCode}, Response={responseBody}");

        return responseBody;
    }
}
