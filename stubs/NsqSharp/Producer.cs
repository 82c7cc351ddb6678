/*
 * Stand-in for the NsqSharp client library: publishes a message to a topic of the nsqd stand-in
 * (stubs/Nsqd) over its HTTP publish endpoint at the given address.
 */
namespace NsqSharp;

public class Producer
{
    internal static readonly HttpClient Http = new();

    private readonly string _nsqdAddress;

    public Producer(string nsqdAddress)
    {
        _nsqdAddress = nsqdAddress;
    }

    public async Task PublishAsync(string topic, byte[] message, CancellationToken cancellationToken = default)
    {
        using var response = await Http.PostAsync(
            $"http://{_nsqdAddress}/pub?topic={Uri.EscapeDataString(topic)}",
            new ByteArrayContent(message),
            cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }
}
