/*
 * Holds init-only To and Cc address lists that start empty rather than null.
 */
using System.Collections.Generic;

namespace VelnoFen.Worker.Entities.DTOs;

public record NotificationRecipientDto
{
    public List<string> ToRecipients { get; init; } = new();
    public List<string> CcRecipients { get; init; } = new();
}
