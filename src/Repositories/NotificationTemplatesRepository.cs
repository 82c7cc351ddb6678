/*
 * Reads active notification templates from the database, by id or by event type and channel.
 */
using Microsoft.EntityFrameworkCore;
using VelnoFen.Worker.Data;
using VelnoFen.Worker.Entities.Enums;
using VelnoFen.Worker.Entities.Models;
using VelnoFen.Worker.Repositories.Interfaces;

namespace VelnoFen.Worker.Repositories;

public class NotificationTemplatesRepository : INotificationTemplatesRepository
{
    private readonly DatabaseContext _context;

    public NotificationTemplatesRepository(DatabaseContext context)
    {
        _context = context;
    }

    public Task<NotificationTemplatesDbo?> GetByTemplateIdAsync(int id)
    {
        // Because of AsNoTracking, the returned entity is not tracked, and changes to it are not
        // saved by SaveChanges. The result is null when the id is missing or the row is not
        // active.
        return ActiveTemplates().FirstOrDefaultAsync(t => t.Id == id);
    }

    public Task<NotificationTemplatesDbo?> GetByEventTypeAndChannelAsync(string eventType, NotificationChannel channel, int version)
    {
        // No order is applied, so if several active rows share event type, channel and version,
        // which one is returned is up to the database.
        return ActiveTemplates(eventType, channel).FirstOrDefaultAsync(t => t.Version == version);
    }

    public Task<List<NotificationTemplatesDbo>> GetByEventTypeAndChannelAsync(string eventType, NotificationChannel channel)
    {
        // The highest version comes first; the list is empty when no active template matches.
        return ActiveTemplates(eventType, channel).OrderByDescending(t => t.Version).ToListAsync();
    }

    private IQueryable<NotificationTemplatesDbo> ActiveTemplates()
    {
        // Every lookup starts here, so rows with any other status are never returned.
        return _context.NotificationTemplates.AsNoTracking().Where(t => t.Status == RecordStatus.Active);
    }

    private IQueryable<NotificationTemplatesDbo> ActiveTemplates(string eventType, NotificationChannel channel)
    {
        return ActiveTemplates().Where(t => t.EventType == eventType && t.Channel == channel);
    }
}
