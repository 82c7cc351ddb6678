/*
 * Sends one push notification to several device endpoints. It first requires a push context, maps
 * the template's provider name to a numeric provider id, renders the title and body with metadata
 * variables, and serializes one JSON payload in the FCM or APNs shape. For each recipient endpoint
 * it then wraps that payload in the SNS message field for the platform and posts it concurrently.
 * Validation failures throw PermanentDispatchException before any request is made, and a rejected
 * endpoint throws UpstreamProviderException.
 */
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using VelnoFen.Worker.Channels.Interfaces;
using VelnoFen.Worker.Entities.DTOs;
using VelnoFen.Worker.Entities.DTOs.Channels.Push;
using VelnoFen.Worker.Entities.Enums;
using VelnoFen.Worker.Entities.Models;
using VelnoFen.Worker.Exceptions;
using VelnoFen.Worker.Utils;
using Serilog;

namespace VelnoFen.Worker.Channels;

// Dispatches a push notification through Alratec-X. The platform payload (FCM or APNs)
// is built once and then sent to every device endpoint in Recipients.ToRecipients.
public class PushChannel : IChannelSender
{
    /// <summary>
    /// Null properties are left out of the serialized payload, so an unset Image, Icon, Sound or
    /// Category is absent from the JSON rather than written as null. The settings are static and
    /// shared by all instances.
    /// </summary>
    private static readonly JsonSerializerSettings PayloadJsonSettings = new()
    {
        NullValueHandling = NullValueHandling.Ignore
    };

    private readonly ILogger _logger;
    private readonly HttpRequestHelper _httpRequestHelper;
    private readonly AlratecXOptionsDto _alratecX;
    /// <summary>
    /// From these options, only Id is read, and it is returned as the provider id for the "awssns"
    /// provider name.
    /// </summary>
    private readonly AwsSnsOptionsDto _awsSns;
    /// <summary>
    /// This is compared with the trimmed, invariant-lowercased template provider, so "AwsSns" or "
    /// AWSSNS " both match.
    /// </summary>
    private const string AwsSnsProviderName = "awssns";

    public PushChannel(
        ILogger logger,
        HttpRequestHelper httpRequestHelper,
        IOptions<AlratecXOptionsDto> alratecX,
        IOptions<AwsSnsOptionsDto> awsSns)
    {
        _logger = logger;
        _httpRequestHelper = httpRequestHelper;
        _alratecX = alratecX.Value;
        _awsSns = awsSns.Value;
    }

    public bool CanHandle(NotificationChannel channel) => channel == NotificationChannel.Push;

    public async Task SendAsync(ResolvedMessageDto message)
    {
        NotificationTemplatesDbo template = message.NotificationTemplate;

        _logger.Information(
            $"PushChannel: Preparing dispatch. EntityType={template.EntityType}, EventType={template.EventType}, Recipients={message.Recipients.ToRecipients.Count}");

        // The push context is checked before provider resolution and rendering, so a missing
        // context fails first.
        var push = message.Push
            ?? throw new PermanentDispatchException($"PushChannel: PushContext is required on a push notification (TemplateId={template.Id}).");

        var providerId = ResolvePushProvider(template.Provider);
        var (title, body) = RenderContent(template, push, message.Metadata);

        _logger.Information($"PushChannel: Content rendered. Platform={push.Platform}, ProviderId={providerId}");

        // The payload is built once, and the same string is reused for every endpoint request.
        var platformPayload = BuildPlatformPayload(push, title, body);

        // A single headers dictionary is passed to every concurrent endpoint send.
        var headers = BuildHeaders();

        _logger.Information("PushChannel: Sending to endpoints - IN PROGRESS.");

        // Fan out one Send per endpoint.
        IEnumerable<Task> tasks = message.Recipients.ToRecipients
            .Select(endpointArn =>
                SendToEndpointAsync(endpointArn, template, push, providerId, platformPayload, headers));

        // Select is lazy, so WhenAll enumerates it here and starts every send at once with no
        // throttling. An empty recipient list completes without sending anything. If several sends
        // fail, all of them still run to completion, and await rethrows the first exception.
        await Task.WhenAll(tasks).ConfigureAwait(false);
    }

    /// <summary>
    /// The catch below handles only HttpRequestException. Unlike the email path, the
    /// UpstreamProviderException thrown inside the try is therefore not caught and logged a second
    /// time.
    /// </summary>
    private async Task SendToEndpointAsync(string endpointArn, NotificationTemplatesDbo template, PushContextDto push, int providerId, string platformPayload, Dictionary<string, string> headers)
    {
        // This runs before the try, so a PermanentDispatchException for an unsupported platform
        // surfaces through this endpoint's task without being logged here.
        var request = BuildRequest(endpointArn, push.Platform, providerId, platformPayload);

        _logger.Information($"PushChannel: Sending to endpoint {endpointArn}. Platform={push.Platform}");

        try
        {
            using var response = await _httpRequestHelper.SendRequestAsync(
                    _alratecX.ApiUrl,
                    HttpMethod.Post,
                    headers,
                    request,
                    false)
                .ConfigureAwait(false);

            // On success the response is disposed and the method returns. A non-success status
            // falls through to read the body for the log entry and the exception message.
            if (response.IsSuccessStatusCode)
            {
                _logger.Information(
                    $"PushChannel: Dispatched successfully to {endpointArn}. StatusCode={(int)response.StatusCode}");
                return;
            }

            var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            _logger.Error(
                $"PushChannel: AlratecX rejected notification for {endpointArn}. StatusCode={(int)response.StatusCode}, Response={responseBody}");

            throw new UpstreamProviderException(
                $"PushChannel: AlratecX rejected notification for {endpointArn}. StatusCode={(int)response.StatusCode}, Response={responseBody}");
        }
        catch (HttpRequestException exception)
        {
            // Only transport failures are logged here. Other exceptions leave the method without a
            // log entry from this catch.
            _logger.Error(exception, $"PushChannel: HTTP failure dispatching to {endpointArn}");
            throw;
        }
    }

    /// <summary>
    /// Exactly one of the GCM, APNS or APNS_SANDBOX fields is set to the serialized payload, and
    /// the others are left at their defaults. For example, APNS_SANDBOX fills only
    /// message.APNS_SANDBOX. Any other platform value throws.
    /// </summary>
    private AlratecXAwsSnsRequestDto BuildRequest(
        string endpointArn,
        AwsSnsPlatform platform,
        int providerId,
        string platformPayload)
    {
        var message = new AwsSnsMessageDto();

        switch (platform)
        {
            case AwsSnsPlatform.GCM:
                message.GCM = platformPayload;
                break;
            case AwsSnsPlatform.APNS:
                message.APNS = platformPayload;
                break;
            case AwsSnsPlatform.APNS_SANDBOX:
                message.APNS_SANDBOX = platformPayload;
                break;
            default:
                throw new PermanentDispatchException($"PushChannel: Unsupported SNS platform {platform}.");
        }

        return new AlratecXAwsSnsRequestDto
        {
            ProviderId = providerId,
            Data = new AwsSnsDataDto
            {
                Target = endpointArn,
                Message = message
            }
        };
    }

    /// <summary>
    /// Builds the serialized platform payload: an FCM payload (notification block, priority
    /// and data map) for GCM, otherwise an APNs payload (aps alert plus custom data).
    /// </summary>
    private static string BuildPlatformPayload(PushContextDto push, string title, string body)
    {
        // Only GCM gets the FCM shape. Every other platform falls through to the APNs shape, and
        // BuildRequest later rejects platforms that are not APNs.
        if (push.Platform == AwsSnsPlatform.GCM)
        {
            var fcmPayload = new FcmPayloadDto
            {
                Notification = new FcmNotificationDto
                {
                    Title = title,
                    Body = body,
                    Image = string.IsNullOrWhiteSpace(push.ImageUrl) ? null : push.ImageUrl,
                    ChannelId = push.ChannelId,
                    Sound = push.Sound,
                    Color = push.Color,
                    Icon = string.IsNullOrWhiteSpace(push.Icon) ? null : push.Icon
                },
                Priority = push.Priority
            };

            if (push.Data is not null)
            {
                // Caller data entries are copied into the FCM data map before IsActionable is
                // written.
                foreach (var (key, value) in push.Data)
                    fcmPayload.Data[key] = value;
            }

            // This is written after the copy, so it replaces any "IsActionable" key from
            // push.Data. It is stored as lowercase text, for example true becomes "true".
            fcmPayload.Data["IsActionable"] = push.IsActionable.ToString().ToLowerInvariant();

            return JsonConvert.SerializeObject(fcmPayload, PayloadJsonSettings);
        }

        var payload = new ApnsPayloadDto
        {
            Aps = new ApnsApsDto
            {
                Alert = new ApnsAlertDto { Title = title, Body = body },
                Sound = push.Sound,
                Category = push.Category
            }
        };

        if (!string.IsNullOrWhiteSpace(push.ImageUrl))
        {
            // When an image URL is present, MutableContent is set to 1 and the URL is stored under
            // "imageUrl". Data entries are copied afterwards, so a Data key named "imageUrl"
            // overwrites it.
            payload.Aps.MutableContent = 1;
            payload.CustomData["imageUrl"] = push.ImageUrl!;
        }

        if (push.Data is not null)
        {
            foreach (var (key, value) in push.Data)
                payload.CustomData[key] = value;
        }

        // This is added last, so it overrides any Data key with the same name. Unlike the FCM
        // branch, the value is stored without converting it to lowercase text.
        payload.CustomData["IsActionable"] = push.IsActionable;

        return JsonConvert.SerializeObject(payload, PayloadJsonSettings);
    }

    // Title prefers the template subject (matching the email path's subject resolution);
    // the body always comes from the template body.
    private static (string Title, string Body) RenderContent(
        NotificationTemplatesDbo template,
        PushContextDto push,
        Dictionary<string, string> metadata)
    {
        // Title prefers the template subject; falls back to PushContext.Title.
        var rawTitle = string.IsNullOrWhiteSpace(template.Subject)
            ? push.Title ?? string.Empty
            : template.Subject!;

        // For example, a blank Subject with a null push Title yields "" and throws. The check runs
        // before substitution, so a title that renders to empty text still passes.
        if (string.IsNullOrWhiteSpace(rawTitle))
            throw new PermanentDispatchException(
                $"PushChannel: No title found. Set subject on NotificationTemplate (Id={template.Id}).");

        // There is no push-context fallback for the body, so a blank template body always fails
        // permanently.
        if (string.IsNullOrWhiteSpace(template.Body))
            throw new PermanentDispatchException(
                $"PushChannel: No body found on NotificationTemplate (Id={template.Id}).");

        // Title and body are substituted from the same metadata dictionary.
        return (
            TemplateRenderer.ReplaceTemplateVariables(rawTitle, metadata),
            TemplateRenderer.ReplaceTemplateVariables(template.Body, metadata)
        );
    }

    /// <summary>
    /// Resolves the configured Alratec-X provider id the push channel routes through.
    /// </summary>
    private int ResolvePushProvider(string provider)
    {
        // The input is trimmed and invariant-lowercased, so " AWSSNS " resolves to _awsSns.Id. Any
        // other name throws PermanentDispatchException, and a null provider throws
        // NullReferenceException at Trim.
        var resolvedProvider = provider.Trim().ToLowerInvariant();

        return resolvedProvider switch
        {
            AwsSnsProviderName => _awsSns.Id,
            _ => throw new PermanentDispatchException($"PushChannel: Unable to resolve the push provider '{provider}'.")
        };
    }

    /// <summary>
    /// A new single-entry dictionary is built on each call, and a missing API key becomes an empty
    /// string rather than null.
    /// </summary>
    private Dictionary<string, string> BuildHeaders()
    {
        return new Dictionary<string, string>
        {
            ["x-api-key"] = _alratecX.ApiKey ?? "",
        };
    }
}
