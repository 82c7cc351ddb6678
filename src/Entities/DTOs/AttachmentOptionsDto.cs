/*
 * Attachment limits bound from configuration; unless configured, there are no allowed hosts, a 15
 * MB size limit and a 60-second timeout.
 */
namespace VelnoFen.Worker.Entities.DTOs;

public class AttachmentOptionsDto
{
    public const string SectionName = "Attachments";

    public List<string> AllowedHosts { get; set; } = new();
    public int MaxSizeMb { get; set; } = 15;
    public int TimeoutSeconds { get; set; } = 60;
}
