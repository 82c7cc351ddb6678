/*
 * The aps dictionary of an APNs payload; members that are null are left out of the JSON.
 */
using Newtonsoft.Json;
using VelnoFen.Worker.Entities.Enums;

namespace VelnoFen.Worker.Entities.DTOs.Channels.Push;

public class ApnsApsDto
{
    /// <summary>
    /// Typed as object so that it can hold either a plain string or an ApnsAlertDto.
    /// </summary>
    [JsonProperty("alert", NullValueHandling = NullValueHandling.Ignore)]
    public object Alert { get; set; }

    /// <summary>
    /// Sound is a non-nullable enum, so it is always written despite the null-handling setting.
    /// </summary>
    [JsonProperty("sound", NullValueHandling = NullValueHandling.Ignore)]
    public SoundType Sound { get; set; }

    [JsonProperty("content-available", NullValueHandling = NullValueHandling.Ignore)]
    public int? ContentAvailable { get; set; }

    [JsonProperty("mutable-content", NullValueHandling = NullValueHandling.Ignore)]
    public int? MutableContent { get; set; }

    [JsonProperty("category", NullValueHandling = NullValueHandling.Ignore)]
    public ApnsCategoryType? Category { get; set; } = ApnsCategoryType.DEFAULT;
}
