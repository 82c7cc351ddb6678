/*
 * Contract for reading notification templates by id or by event type and channel.
 */
using VelnoFen.Worker.Entities.Enums;
using VelnoFen.Worker.Entities.Models;

namespace VelnoFen.Worker.Repositories.Interfaces;

public interface INotificationTemplatesRepository
{
    Task<NotificationTemplatesDbo?> GetByTemplateIdAsync(int id);

    /// <summary>
    /// Two overloads share this name: passing a version returns a single template or null, while
    /// omitting it returns a list.
    /// </summary>
    Task<NotificationTemplatesDbo?> GetByEventTypeAndChannelAsync(
        string eventType,
        NotificationChannel channel,
        int version);

    Task<List<NotificationTemplatesDbo>> GetByEventTypeAndChannelAsync(
        string eventType,
        NotificationChannel channel);
}
