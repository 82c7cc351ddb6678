/*
 * Contract for a channel sender: CanHandle selects senders by channel and SendAsync delivers one
 * resolved message.
 */
using VelnoFen.Worker.Entities.DTOs;
using VelnoFen.Worker.Entities.Enums;

namespace VelnoFen.Worker.Channels.Interfaces;

public interface IChannelSender
{
    bool CanHandle(NotificationChannel channel);

    Task SendAsync(ResolvedMessageDto message);
}
