/*
 * Contract for dispatching one requested notification, identified by its message id.
 */
using VelnoFen.Worker.Contracts;

namespace VelnoFen.Worker.Dispatching.Interfaces;

public interface INotificationDispatcher
{
    Task DispatchAsync(string messageId, NotificationRequestedDto request);
}
