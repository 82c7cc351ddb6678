/*
 * Publishes dead-letter envelopes as JSON to the configured NSQ dead-letter topic.
 */
using System.Text;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using NsqSharp;
using VelnoFen.Worker.Contracts;
using VelnoFen.Worker.Messaging;
using VelnoFen.Worker.Publishing.Interfaces;

namespace VelnoFen.Worker.Publishing;

public class NsqDlqPublisher : INsqDlqPublisher
{
    private readonly NsqDlqOptions _options;
    private readonly Producer _producer;

    public NsqDlqPublisher(IOptions<NsqOptions> options)
    {
        _options = options.Value.Dlq;
        // The producer is built once from the Dlq options, and every publish goes to that nsqd
        // address.
        _producer = new Producer(_options.ProducerNsqdTcpAddress);
    }

    public Task PublishAsync(DeadLetterEnvelopeDto envelope, CancellationToken ct = default)
    {
        // The envelope is serialised with Newtonsoft's default settings, so property names keep
        // their declared casing and null properties are written.
        var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(envelope));
        // The producer's task is returned unawaited, so a publish failure shows up only when the
        // caller awaits it.
        return _producer.PublishAsync(_options.DlqTopic, body, ct);
    }
}
