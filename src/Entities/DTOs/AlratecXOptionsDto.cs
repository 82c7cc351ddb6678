/*
 * API URL and key, bound from the configuration section named by SectionName.
 */
namespace VelnoFen.Worker.Entities.DTOs;

public class AlratecXOptionsDto
{
    public const string SectionName = "Osmox";

    public string ApiUrl { get; set; }
    public string ApiKey { get; set; }
}
