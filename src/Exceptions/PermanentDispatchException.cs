/*
 * Marks a failure that retrying cannot fix; the message handler dead-letters it at once instead of
 * requeueing it.
 */
namespace VelnoFen.Worker.Exceptions;

public class PermanentDispatchException : Exception
{
    public PermanentDispatchException() { }
    public PermanentDispatchException(string message) : base(message) { }
    public PermanentDispatchException(string message, Exception innerException) : base(message, innerException) { }
}
