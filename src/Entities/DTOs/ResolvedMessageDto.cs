/*
 * Gathers what is needed to send one notification: the matched template, the recipients, a
 * subject, metadata, an optional attachment URL and file name, and push context.
 */
using VelnoFen.Worker.Entities.DTOs.Channels.Push;
using VelnoFen.Worker.Entities.Models;

namespace VelnoFen.Worker.Entities.DTOs;

public class ResolvedMessageDto
{
    public NotificationTemplatesDbo NotificationTemplate { get; set; }
    public NotificationRecipientDto Recipients { get; set; }
    public string Subject { get; set; }
    public Dictionary<string, string> Metadata { get; set; }
    public string AttachmentUrl { get; set; }
    public string AttachmentFilename { get; set; }
    public PushContextDto Push { get; set; }
}
