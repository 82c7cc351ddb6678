/*
 * Stand-in for the NsqSharp client library: one delivered message, which the handler finishes or
 * requeues.
 */
namespace NsqSharp;

public interface IMessage
{
    string Id { get; }
    byte[] Body { get; }
    int Attempts { get; }

    void Finish();

    void Requeue(TimeSpan? delay = null);
}
