/*
 * Title and body of an APNs alert; both are empty rather than null by default.
 */
using Newtonsoft.Json;

namespace VelnoFen.Worker.Entities.DTOs.Channels.Push;

public class ApnsAlertDto
{
    [JsonProperty("title")]
    public string Title { get; set; } = string.Empty;

    [JsonProperty("body")]
    public string Body { get; set; } = string.Empty;
}
