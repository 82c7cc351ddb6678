/*
 * The message handler does not catch this separately, so it takes the general path: it is requeued
 * with backoff until the attempt limit.
 */
namespace VelnoFen.Worker.Exceptions;

public class UpstreamProviderException : Exception
{
    public UpstreamProviderException() { }
    public UpstreamProviderException(string message) : base(message) { }
    public UpstreamProviderException(string message, Exception innerException) : base(message, innerException) { }
}
