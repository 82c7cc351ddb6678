/*
 * Holds the provider id for the configuration section named by SectionName.
 */
namespace VelnoFen.Worker.Entities.DTOs.Channels.Push;

public class AwsSnsOptionsDto
{
    public const string SectionName = "Providers:Push:AwsSns";
    public int Id { get; set; }
}
