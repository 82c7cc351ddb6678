/*
 * Handles each NSQ message by decoding its body, resolving a notification dispatcher from a fresh
 * DI scope, parsing the JSON into a NotificationRequestedDto and running the dispatch to
 * completion. On success the message is finished. A PermanentDispatchException dead-letters it at
 * once. Any other exception requeues it with exponential backoff until the attempt limit is
 * reached, and then dead-letters it. LogFailedMessage is NsqSharp's callback for messages it gives
 * up on, and it dead-letters them too.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using NsqSharp;
using VelnoFen.Worker.Contracts;
using VelnoFen.Worker.Dispatching.Interfaces;
using VelnoFen.Worker.Exceptions;
using VelnoFen.Worker.Policies;
using VelnoFen.Worker.Publishing.Interfaces;
using Serilog;
using System.Text;

namespace VelnoFen.Worker.Messaging
{
    public class NotificationMessageHandler : IHandler
    {
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly ILogger _logger;
        private readonly INsqDlqPublisher _dlq;
        private readonly NsqOptions _options;

        public NotificationMessageHandler(IServiceScopeFactory scopeFactory, ILogger logger, INsqDlqPublisher dlq, IOptions<NsqOptions> options)
        {
            _scopeFactory = scopeFactory;
            _logger = logger;
            _dlq = dlq;
            _options = options.Value;
        }

        public void HandleMessage(IMessage message)
        {
            // The body is decoded before the try so that every catch branch can forward the raw
            // text; on .NET Core, Encoding.Default is UTF-8.
            string nsqMessage = Encoding.Default.GetString(message.Body);

            try
            {
                _logger.Information($"Notification event with message ID {message.Id} received: {nsqMessage}");

                // A scope per message keeps scoped services from being shared between messages and
                // disposes them when handling ends.
                using var scope = _scopeFactory.CreateScope();
                var dispatcher = scope.ServiceProvider.GetRequiredService<INotificationDispatcher>();

                // Only a null result, such as the literal JSON null, counts as permanent;
                // malformed JSON throws a serializer exception that reaches the general catch and
                // is retried.
                var payload = JsonConvert.DeserializeObject<NotificationRequestedDto>(nsqMessage) ?? throw new PermanentDispatchException("Invalid raw event JSON payload");
                // Blocks on the async dispatch because HandleMessage is synchronous, so Finish
                // runs only after the dispatch completes.
                dispatcher.DispatchAsync(message.Id, payload).GetAwaiter().GetResult();

                message.Finish();
            }
            catch (PermanentDispatchException ex)
            {
                SendToDlqAndFinish(message, nsqMessage, ex);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Dispatch failed for message ID {message.Id} at attempt {message.Attempts} and exception: {ex.Message}");

                // Attempts counts deliveries including this one, so with MaxAttempts of 3 the
                // third failed delivery is dead-lettered instead of requeued.
                if (message.Attempts >= _options.Dlq.MaxAttempts)
                {
                    SendToDlqAndFinish(message, nsqMessage, ex);
                    return;
                }

                RequeueWithBackoff(message);
                _logger.Information($"Requeued message ID {message.Id}");
            }
        }

        private void RequeueWithBackoff(IMessage message)
        {
            // The delay is computed for the attempt that the requeue will produce, so a first
            // failure asks for the delay of attempt 2.
            var nextAttempt = message.Attempts + 1;
            var delay = NsqEventRetryPolicy.ExponentialBackoff(
                nextAttempt,
                _options.Dlq.BaseBackoffSeconds,
                _options.Dlq.MaxBackoffSeconds
            );

            message.Requeue(delay);
        }

        public void LogFailedMessage(IMessage message)
        {
            try
            {
                _logger.Error($"Handling failed for message ID {message.Id}");

                string raw = Encoding.Default.GetString(message.Body);
                SendToDlqAndFinish(message, raw);
            }
            catch (Exception ex)
            {
                _logger.Fatal(ex, $"Unexpected error occurred: {ex.Message}");
            }
        }

        /// <summary>
        /// Finishes the message only after the dead-letter publish succeeds; if publishing throws,
        /// the error is logged and the message is requeued with backoff, so that it is not lost.
        /// </summary>
        private void SendToDlqAndFinish(IMessage message, string raw, Exception? ex = null)
        {
            try
            {
                _logger.Information($"Sending message ID {message.Id} to DLQ");

                var envelope = new DeadLetterEnvelopeDto
                {
                    SourceTopic = _options.Topic,
                    SourceChannel = _options.Channel,
                    FailedAtUtc = DateTime.UtcNow,
                    Attempts = message.Attempts,
                    ErrorType = ex?.GetType().FullName ?? ex?.GetType().Name,
                    ErrorMessage = ex?.Message,
                    StackTrace = ex?.StackTrace,
                    OriginalBody = raw
                };

                _dlq.PublishAsync(envelope).GetAwaiter().GetResult();

                _logger.Information($"Sent message ID {message.Id} to DLQ");
                message.Finish();
            }
            catch (Exception exc)
            {
                _logger.Fatal(exc, $"Unexpected error occurred: {exc.Message}");
                RequeueWithBackoff(message);
            }
        }
    }
}
