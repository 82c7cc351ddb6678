/*
 * Turns one queued notification request into a send on a delivery channel. DispatchAsync checks
 * the recipients, resolves a template through the repository, checks that the request supplies
 * every variable the template lists, copies the request and template into a ResolvedMessageDto,
 * and hands it to the first registered sender that accepts the template's channel. Each rejection
 * along the way is raised as a PermanentDispatchException, while repository and sender failures
 * pass through uncaught. No state is kept between calls beyond the injected dependencies.
 */
using VelnoFen.Worker.Channels.Interfaces;
using VelnoFen.Worker.Contracts;
using VelnoFen.Worker.Dispatching.Interfaces;
using VelnoFen.Worker.Entities.DTOs;
using VelnoFen.Worker.Entities.Enums;
using VelnoFen.Worker.Entities.Models;
using VelnoFen.Worker.Exceptions;
using VelnoFen.Worker.Repositories.Interfaces;
using Serilog;

namespace VelnoFen.Worker.Dispatching;

public class NotificationDispatcher : INotificationDispatcher
{
    private readonly ILogger _logger;
    private readonly INotificationTemplatesRepository _notificationTemplatesRepository;
    private readonly IEnumerable<IChannelSender> _channels;

    public NotificationDispatcher(
        ILogger logger, INotificationTemplatesRepository notificationTemplatesRepository, IEnumerable<IChannelSender> channels)
    {
        _logger = logger;
        _notificationTemplatesRepository = notificationTemplatesRepository;
        _channels = channels;
    }

    public async Task DispatchAsync(string messageId, NotificationRequestedDto request)
    {
        _logger.Information($"Started dispatching notification for message ID {messageId}");

        if (request.Recipients is null || request.Recipients.ToRecipients is null || !request.Recipients.ToRecipients.Any())
            throw new PermanentDispatchException("Missing recipients");

        _logger.Information($"Looking up template for message ID {messageId}");

        var template = await ResolveAndLookupTemplateAsync(request).ConfigureAwait(false)
            ?? throw new PermanentDispatchException("Template not found");
        _logger.Information($"Found template ID {template.Id} for message ID {messageId}");

        if (!string.IsNullOrWhiteSpace(template.Variables))
        {
            // Template variables are a comma- or semicolon-separated list that is not trimmed, so
            // "name;code" needs the keys "name" and "code", while "name, code" needs " code" with
            // its leading space.
            var requiredVars = template.Variables.Split([',', ';']).ToList();

            if (request.Variables is null || !request.Variables.Any())
                throw new PermanentDispatchException("Missing all template variables");

            var missing = requiredVars.Where(varName => !request.Variables.ContainsKey(varName)).ToArray();

            if (missing.Any())
                throw new PermanentDispatchException($"Missing variables: {string.Join(", ", missing)}");
        }

        var resolved = new ResolvedMessageDto()
        {
            NotificationTemplate = template,
            Recipients = request.Recipients,
            Subject = request.Subject,
            Metadata = request.Variables,
            AttachmentUrl = request.AttachmentUrl,
            AttachmentFilename = request.AttachmentFilename,
            Push = request.Push
        };

        _logger.Information($"Searching for sender for message ID {messageId}");
        // When several senders accept the same channel, their registration order decides which one
        // is used.
        var sender = _channels.FirstOrDefault(c => c.CanHandle(template.Channel))
            ?? throw new PermanentDispatchException($"No sender registered for channel: {template.Channel}");

        await sender.SendAsync(resolved).ConfigureAwait(false);
        _logger.Information($"Notification dispatched successfully for message ID {messageId}");
    }

    private async Task<NotificationTemplatesDbo?> ResolveAndLookupTemplateAsync(NotificationRequestedDto request)
    {
        // An explicit TemplateId takes precedence even when event type, channel and version are
        // also given; a request with no TemplateId and without both EventType and Channel resolves
        // to null.
        if (request.TemplateId.HasValue)
            return await _notificationTemplatesRepository.GetByTemplateIdAsync(request.TemplateId.Value).ConfigureAwait(false);

        if (!string.IsNullOrWhiteSpace(request.EventType) && request.Channel.HasValue && request.Version.HasValue)
            return await _notificationTemplatesRepository.GetByEventTypeAndChannelAsync(request.EventType, request.Channel.Value, request.Version.Value).ConfigureAwait(false);

        if (!string.IsNullOrWhiteSpace(request.EventType) && request.Channel.HasValue && !request.Version.HasValue)
        {
            var candidates = await _notificationTemplatesRepository.GetByEventTypeAndChannelAsync(request.EventType, request.Channel.Value).ConfigureAwait(false);

            // Without a version, candidates are tried in repository order: the first with no
            // variables wins, or else the first whose variable count equals the request's. For
            // example, "name,code" counts as 2, so any request with two variables matches even if
            // the keys differ, and DispatchAsync then rejects it for the missing keys.
            foreach (var template in candidates)
            {
                if (string.IsNullOrWhiteSpace(template.Variables))
                    return template;

                var templateVarCount = template.Variables.Split([',', ';']).Length;
                if (request.Variables != null && request.Variables.Count > 0 && request.Variables.Count == templateVarCount)
                    return template;
            }
        }

        return null;
    }
}
