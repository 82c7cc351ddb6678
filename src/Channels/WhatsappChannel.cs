/*
 * Sends a WhatsApp template message through an HTTP gateway to every recipient of a resolved
 * notification. SendAsync first checks the template's provider fields. It then builds the
 * positional body parameters and the API-key header once for the whole message. Next it starts one
 * POST per recipient concurrently and awaits them all together. A rejected or failed call shows up
 * as an exception, not a return value.
 */
using Newtonsoft.Json;
using VelnoFen.Worker.Channels.Interfaces;
using VelnoFen.Worker.Entities.DTOs;
using VelnoFen.Worker.Entities.DTOs.Channels.Whatsapp;
using VelnoFen.Worker.Entities.Enums;
using VelnoFen.Worker.Entities.Models;
using VelnoFen.Worker.Exceptions;
using VelnoFen.Worker.Utils;
using Serilog;
using System.Linq;
using Microsoft.Extensions.Options;

namespace VelnoFen.Worker.Channels;

public class WhatsappChannel : IChannelSender
{
    /// <summary>
    /// A template may separate its variables with commas, semicolons or a mix of both.
    /// </summary>
    private static readonly char[] VariableDelimiters = new[] { ',', ';' };

    private readonly ILogger _logger;
    private readonly HttpRequestHelper _httpRequestHelper;

    // DI - OPTIONS
    private readonly AlratecXOptionsDto _alratecX;
    private readonly Dialog360OptionsDto _dialog360;

    public WhatsappChannel(
        ILogger logger,
        HttpRequestHelper httpRequestHelper,
        IOptions<AlratecXOptionsDto> alratecX,
        IOptions<Dialog360OptionsDto> dialog360)
    {
        _logger = logger;
        _httpRequestHelper = httpRequestHelper;

        _alratecX = alratecX.Value;
        _dialog360 = dialog360.Value;
    }

    /// <summary>
    /// Returns true for Whatsapp alone, so any other channel value is refused.
    /// </summary>
    public bool CanHandle(NotificationChannel channel) => channel == NotificationChannel.Whatsapp;

    /// <summary>
    /// Validation runs before any request, so a template with a blank namespace or name fails the
    /// whole message with PermanentDispatchException, and no recipient is contacted.
    /// </summary>
    public async Task SendAsync(ResolvedMessageDto message)
    {
        var template = message.NotificationTemplate;

        _logger.Information($"WhatsappChannel: Preparing dispatch. " +
                            $"EntityType={template.EntityType}, " +
                            $"EventType={template.EventType}, " +
                            $"Recipients={message.Recipients.ToRecipients.Count}");

        ValidateTemplate(template);
        _logger.Information("WhatsappChannel: Template validation - DONE.");

        // Parameters and headers are built once and shared by all recipient requests; nothing
        // below changes them afterwards.
        var parameters = ResolveParameters(template, message.Metadata);
        _logger.Information("WhatsappChannel: Resolve parameters - DONE.");

        var headers = BuildHeaders();
        _logger.Information("WhatsappChannel: Sending to receivers - IN PROGRESS.");

        // Select is lazy, so the sends start when Task.WhenAll enumerates the sequence, and they
        // then run concurrently rather than one after another.
        var tasks = message.Recipients.ToRecipients.Select(recipient =>
            SendToRecipientAsync(recipient, template, parameters, headers));

        // If any send throws, awaiting WhenAll rethrows the first failure once all sends have
        // finished, so one bad number fails the call without stopping the others. An empty
        // recipient list completes at once.
        await Task.WhenAll(tasks).ConfigureAwait(false);
    }

    private async Task SendToRecipientAsync(
        string recipient,
        NotificationTemplatesDbo template,
        List<WhatsappParameterDto> parameters,
        Dictionary<string, string> headers)
    {
        var request = BuildRequest(recipient, template, parameters);

        _logger.Information($"WhatsappChannel: Sending to {recipient}. " +
                            $"Template={template.ProviderTemplateSid}, " +
                            $"Namespace={template.ProviderNamespace}");

        var payload = JsonConvert.SerializeObject(request);
        _logger.Information($"WhatsappChannel: Whatsapp payload {payload}.");

        try
        {
            using var response = await _httpRequestHelper.SendRequestAsync(
                    _alratecX.ApiUrl,
                    HttpMethod.Post,
                    headers,
                    request)
                .ConfigureAwait(false);

            if (response.IsSuccessStatusCode)
            {
                _logger.Information($"WhatsappChannel: Dispatched successfully to {recipient}. " +
                                    $"StatusCode={(int)response.StatusCode}");
                return;
            }

            // The body is read only on non-success, so it can be logged and carried in the
            // exception message.
            var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            _logger.Error($"WhatsappChannel: AlratecX rejected notification for {recipient}. " +
                          $"StatusCode={(int)response.StatusCode}, Response={responseBody}");
            // A non-2xx answer becomes UpstreamProviderException, which is a different type from
            // the PermanentDispatchException raised for template problems.
            throw new UpstreamProviderException(
                $"WhatsappChannel: AlratecX rejected notification for {recipient}. " +
                $"StatusCode={(int)response.StatusCode}, Response={responseBody}");
        }
        catch (HttpRequestException ex)
        {
            _logger.Error(ex, $"WhatsappChannel: HTTP failure dispatching to {recipient}");
            // A bare throw keeps the original exception and stack trace after the log records
            // which recipient failed.
            throw;
        }
    }

    /// <summary>
    /// The recipient is the only part that changes per call. The null-forgiving operators on
    /// namespace and name rely on ValidateTemplate having rejected blank values first.
    /// </summary>
    private AlratecXWhatsappRequestDto BuildRequest(
        string recipient,
        NotificationTemplatesDbo template,
        List<WhatsappParameterDto> parameters)
    {
        return new AlratecXWhatsappRequestDto
        {
            ProviderId = _dialog360.Id,
            Data = new WhatsappMessageDataDto
            {
                To = NormalizePhone(recipient),
                Type = "template",
                Template = new WhatsappTemplateDto
                {
                    Namespace = template.ProviderNamespace!,
                    Name = template.ProviderTemplateSid!,
                    Language = new WhatsappLanguageDto
                    {
                        Policy = "deterministic",
                        Code = _dialog360.LanguageCode
                    },
                    Components = new List<WhatsappComponentDto>
                    {
                        new()
                        {
                            Type = "body",
                            Parameters = parameters
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// Produces one parameter per declared key, in declaration order, because body parameters are
    /// positional. A non-blank metadata value passes through, while a blank value, an absent key or
    /// null metadata gives "N/A". Example: Variables "order; code,,date" with metadata {order:
    /// "A17", code: " "} splits into order, code and date, since the empty entry is dropped and
    /// spaces are trimmed. The texts are then A17, N/A, N/A. A repeated key yields a repeated
    /// parameter.
    /// </summary>
    private List<WhatsappParameterDto> ResolveParameters(
        NotificationTemplatesDbo template,
        Dictionary<string, string>? metadata)
    {
        // A template with no declared variables sends an empty parameter list.
        if (string.IsNullOrWhiteSpace(template.Variables))
        {
            return new List<WhatsappParameterDto>();
        }

        var declaredKeys = template.Variables
            .Split(VariableDelimiters, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        var parameters = new List<WhatsappParameterDto>(declaredKeys.Length);

        foreach (var key in declaredKeys)
        {
            if (metadata != null && metadata.TryGetValue(key, out var value))
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    parameters.Add(new WhatsappParameterDto
                    {
                        Text = "N/A",
                    });
                    continue;
                }

                parameters.Add(new WhatsappParameterDto { Text = value });
                continue;
            }

            _logger.Warning($"WhatsappChannel: Variable '{key}' declared in template " +
                            $"(Id={template.Id}) not found in metadata. Substituting empty string.");
            parameters.Add(new WhatsappParameterDto { Text = "N/A" });
        }

        return parameters;
    }

    /// <summary>
    /// A null ApiKey is still sent, as an empty header value.
    /// </summary>
    private Dictionary<string, string> BuildHeaders()
    {
        return new Dictionary<string, string>
        {
            ["x-api-key"] = _alratecX.ApiKey ?? ""
        };
    }

    /// <summary>
    /// Both checks treat null, empty and whitespace-only values alike.
    /// </summary>
    private static void ValidateTemplate(NotificationTemplatesDbo template)
    {
        if (string.IsNullOrWhiteSpace(template.ProviderNamespace))
        {
            throw new PermanentDispatchException(
                $"WhatsappChannel: ProviderNamespace is required on NotificationTemplate (Id={template.Id}).");
        }

        if (string.IsNullOrWhiteSpace(template.ProviderTemplateSid))
        {
            throw new PermanentDispatchException(
                $"WhatsappChannel: ProviderTemplateSid (template name) is required on NotificationTemplate (Id={template.Id}).");
        }
    }

    /// <summary>
    /// Keeps only digits, so "+12 (345) 678-90" becomes "1234567890", and input with no digits
    /// becomes empty. char.IsDigit also accepts non-ASCII Unicode decimal digits.
    /// </summary>
    private static string NormalizePhone(string phone)
    {
        return new string(phone.Where(char.IsDigit).ToArray());
    }
}
