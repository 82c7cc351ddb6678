/*
 * Stand-in for the NsqSharp client library, which no registry here serves: the handler contract
 * that the consumer calls for each message, and for a message it gives up on.
 */
namespace NsqSharp;

public interface IHandler
{
    void HandleMessage(IMessage message);

    void LogFailedMessage(IMessage message);
}
