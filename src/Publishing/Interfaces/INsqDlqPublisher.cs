/*
 * Contract for publishing a dead-letter envelope, with optional cancellation.
 */
using VelnoFen.Worker.Contracts;

namespace VelnoFen.Worker.Publishing.Interfaces;

public interface INsqDlqPublisher
{
    Task PublishAsync(DeadLetterEnvelopeDto envelope, CancellationToken ct = default);
}
