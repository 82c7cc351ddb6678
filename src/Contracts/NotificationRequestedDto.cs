/*
 * Holds the fields of one notification request: template and event selection, channel, version,
 * subject, recipients, substitution variables, an optional attachment reference and push context.
 * Every property is nullable and set only at initialization.
 */
using System.Collections.Generic;
using VelnoFen.Worker.Entities.DTOs;
using VelnoFen.Worker.Entities.Enums;
using VelnoFen.Worker.Entities.DTOs.Channels.Push;

namespace VelnoFen.Worker.Contracts
{
    public record NotificationRequestedDto
    {
        public int? TemplateId { get; init; }
        public string? EventType { get; init; }
        public NotificationChannel? Channel { get; init; }
        public int? Version { get; init; }
        public string? Subject { get; init; }
        public NotificationRecipientDto? Recipients { get; init; }
        public Dictionary<string, string>? Variables { get; init; }
        public string? AttachmentUrl { get; init; }
        public string? AttachmentFilename { get; init; }
        public PushContextDto? Push { get; init; }
    }
}
