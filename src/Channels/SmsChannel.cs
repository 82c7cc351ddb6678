/*
 * Claims the Sms channel but only logs a fixed line and returns an already completed task. The
 * message argument is never read, and nothing is delivered.
 */
using VelnoFen.Worker.Channels.Interfaces;
using VelnoFen.Worker.Entities.DTOs;
using VelnoFen.Worker.Entities.Enums;
using Serilog;

namespace VelnoFen.Worker.Channels
{
    public class SmsChannel : IChannelSender
    {
        private readonly ILogger _logger;

        public SmsChannel(ILogger logger)
        {
            _logger = logger;
        }

        public bool CanHandle(NotificationChannel channel)
        {
            return channel == NotificationChannel.Sms;
        }

        public Task SendAsync(ResolvedMessageDto message)
        {
            _logger.Information("This is a message from sms channel");
            return Task.CompletedTask;
        }
    }
}
