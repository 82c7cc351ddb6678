/*
 * Shapes the push payload that Newtonsoft.Json turns into a cloud messaging message: an optional
 * notification block with title, body and display settings, a delivery priority, and a free-form
 * data map. Properties marked to ignore nulls are left out of the JSON when null, so a null
 * Notification drops the whole notification key.
 */
using Newtonsoft.Json;
using VelnoFen.Worker.Entities.Enums;

namespace VelnoFen.Worker.Entities.DTOs.Channels.Push;

public class FcmPayloadDto
{
    [JsonProperty("notification", NullValueHandling = NullValueHandling.Ignore)]
    public FcmNotificationDto? Notification { get; set; } = null;

    [JsonProperty("priority", NullValueHandling = NullValueHandling.Ignore)]
    public DeliveryPriority Priority { get; set; }

    /// <summary>
    /// Starts as an empty dictionary, so unless it is set to null it is written as an empty object
    /// rather than left out.
    /// </summary>
    [JsonProperty("data", NullValueHandling = NullValueHandling.Ignore)]
    public Dictionary<string, object> Data { get; set; } = [];
}

public class FcmNotificationDto
{
    [JsonProperty("title")]
    public string Title { get; set; } = string.Empty;  // Required

    [JsonProperty("body")]
    public string Body { get; set; } = string.Empty;   // Required

    [JsonProperty("image", NullValueHandling = NullValueHandling.Ignore)]
    public string? Image { get; set; } = null;

    [JsonProperty("sound", NullValueHandling = NullValueHandling.Ignore)]
    public SoundType Sound { get; set; }

    [JsonProperty("icon", NullValueHandling = NullValueHandling.Ignore)]
    public string? Icon { get; set; } = null;

    [JsonProperty("android_channel_id", NullValueHandling = NullValueHandling.Ignore)]
    public ChannelType ChannelId { get; set; } = ChannelType.DEFAULT;

    [JsonProperty("color", NullValueHandling = NullValueHandling.Ignore)]
    public NotificationVisibilityColor Color { get; set; } = NotificationVisibilityColor.BLUE;
}
