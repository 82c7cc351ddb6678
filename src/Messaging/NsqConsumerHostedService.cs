/*
 * Starts an NSQ consumer on the configured topic and channel when the host starts, attaches the
 * shared message handler and connects the consumer to each configured lookupd address. Stopping
 * the host stops the consumer.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using NsqSharp;
using Serilog;

namespace VelnoFen.Worker.Messaging
{
    public class NsqConsumerHostedService : IHostedService
    {
        private readonly NsqOptions _options;
        private Consumer? _consumer;
        private readonly ILogger _logger;
        private readonly NotificationMessageHandler _handler;

        public NsqConsumerHostedService(IOptions<NsqOptions> options, ILogger logger, NotificationMessageHandler handler)
        {
            _options = options.Value;
            _logger = logger;
            _handler = handler;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            try
            {
                var config = new Config
                {
                    MaxInFlight = _options.MaxInFlight
                };

                _consumer = new Consumer(_options.Topic, _options.Channel, config);
                // With concurrency 1, messages are handled one at a time, even though MaxInFlight
                // lets several be delivered ahead.
                _consumer.AddHandler(_handler, concurrency: 1);

                foreach (var addr in _options.LookupdHttpAddresses)
                {
                    _consumer.ConnectToNsqLookupd(new[] { addr });
                }

                _logger.Information("Started the consumer service and handler for NSQ");
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {

                // Startup errors are logged and rethrown, so the host fails to start instead of
                // running without consuming.
                _logger.Fatal(ex, $"Unexpected error occurred in hosted service: {ex.Message}");
                throw;
            }
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // The null check covers the case where StartAsync failed before the consumer was
            // created.
            _consumer?.Stop();
            return Task.CompletedTask;
        }
    }
}
