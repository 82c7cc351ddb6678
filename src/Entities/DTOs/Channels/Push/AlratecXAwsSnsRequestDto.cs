/*
 * Describes the request body for a push sent through an AWS SNS-style provider, plus a context
 * class that holds the push settings for one platform. The request names a provider ID and wraps a
 * destination with a message whose per-platform fields each carry a payload as a string.
 * PushContextDto has no JSON attributes and gathers the title, image, priorities, sound, color,
 * category and data for one target platform.
 */
using Newtonsoft.Json;
using VelnoFen.Worker.Entities.Enums;

namespace VelnoFen.Worker.Entities.DTOs.Channels.Push;

public class AlratecXAwsSnsRequestDto
{
    [JsonProperty("providerId")]
    public int ProviderId { get; set; }     

    [JsonProperty("data")]
    public AwsSnsDataDto Data { get; set; } = new();
}

public class AwsSnsDataDto
{
    [JsonProperty("target", NullValueHandling = NullValueHandling.Ignore)]
    public string? Target { get; set; } = null;

    /// <summary>
    /// Left out of the JSON when null, as Target is, so a request can carry either one.
    /// </summary>
    [JsonProperty("topicArn", NullValueHandling = NullValueHandling.Ignore)]
    public string? TopicArn { get; set; } = null;

    [JsonProperty("message")]
    public AwsSnsMessageDto Message { get; set; } = new();
}

public class AwsSnsMessageDto
{
    /// <summary>
    /// Each platform field is typed as a string rather than a nested object, so a payload such as
    /// FcmPayloadDto has to be serialized to JSON text before it is assigned here.
    /// </summary>
    [JsonProperty("default", NullValueHandling = NullValueHandling.Ignore)]
    public string? Default { get; set; } = null; // Fallback for any platform, Required

    [JsonProperty("GCM", NullValueHandling = NullValueHandling.Ignore)]
    public string? GCM { get; set; } = null; // FCM payload

    [JsonProperty("APNS", NullValueHandling = NullValueHandling.Ignore)]
    public string? APNS { get; set; } = null; // APNS payload

    [JsonProperty("APNS_SANDBOX", NullValueHandling = NullValueHandling.Ignore)]
    public string? APNS_SANDBOX { get; set; } = null; // APNS payload
}

public class PushContextDto
{
    public AwsSnsPlatform Platform { get; set; }

    // Notification
    public string Title { get; set; }

    // Image URL
    public string? ImageUrl { get; set; } = null;

    // Notification Priority
    public NotificationPriority NotificationPriority { get; set; } = NotificationPriority.DEFAULT;

    // Channel
    public ChannelType ChannelId { get; set; } = ChannelType.DEFAULT;

    public DeliveryPriority Priority { get; set; }

    public SoundType Sound { get; set; }

    // Notification Visibility Color
    public NotificationVisibilityColor Color { get; set; } = NotificationVisibilityColor.BLUE;

    // APNS
    public ApnsCategoryType Category { get; set; } = ApnsCategoryType.DEFAULT;

    public string? Icon { get; set; } = null;

    public bool IsActionable { get; set; } = false;

    public Dictionary<string, object>? Data { get; set; } = null;
}
