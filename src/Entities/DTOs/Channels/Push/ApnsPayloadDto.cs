/*
 * The APNs payload: the aps dictionary plus custom keys, which JsonExtensionData writes as
 * top-level siblings of aps.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace VelnoFen.Worker.Entities.DTOs.Channels.Push;

public class ApnsPayloadDto
{
    [JsonProperty("aps")]
    public ApnsApsDto Aps { get; set; } = new ApnsApsDto();

    [JsonExtensionData]
    public Dictionary<string, object> CustomData { get; set; } = new Dictionary<string, object>();
}
