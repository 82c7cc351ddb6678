/*
 * Stand-in for the NsqSharp client library. The consumer asks each lookupd for the nsqd producers
 * of its topic and takes messages of its channel from them over HTTP (stubs/Nsqd). A handler that
 * returns without answering finishes the message, one that throws requeues it, and a message
 * delivered more than MaxAttempts times goes to LogFailedMessage and is then finished.
 */
using System.Text.Json;

namespace NsqSharp;

public class Consumer
{
    /// <summary>
    /// Fixed here, whereas NsqSharp takes the attempt limit from Config.MaxAttempts, whose default
    /// is 5.
    /// </summary>
    private const int MaxAttempts = 5;
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

    private readonly string _topic;
    private readonly string _channel;
    private readonly Config _config;
    private readonly List<string> _lookupdAddresses = new();
    private readonly List<Task> _workers = new();
    private readonly CancellationTokenSource _stopping = new();
    private IHandler? _handler;
    private int _concurrency = 1;

    public Consumer(string topic, string channel, Config config)
    {
        _topic = topic;
        _channel = channel;
        _config = config;
    }

    public void AddHandler(IHandler handler, int concurrency = 1)
    {
        _handler = handler;
        _concurrency = concurrency;
    }

    public void ConnectToNsqLookupd(string[] addresses)
    {
        lock (_lookupdAddresses)
        {
            foreach (var address in addresses)
                Console.WriteLine($"Consumer: connecting to nsqlookupd at {address} for {_topic}/{_channel} (max in flight {_config.MaxInFlight})");
            _lookupdAddresses.AddRange(addresses);

            if (_workers.Count == 0)
            {
                for (var i = 0; i < _concurrency; i++)
                    _workers.Add(Task.Run(() => PollAsync(_stopping.Token)));
            }
        }
    }

    public void Stop()
    {
        _stopping.Cancel();
        Task.WaitAll(_workers.ToArray(), TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Messages are polled over HTTP, waiting half a second when none came. NsqSharp instead holds
    /// TCP connections to each nsqd, which pushes messages to it.
    /// </summary>
    private async Task PollAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            var handled = false;
            try
            {
                foreach (var producer in await LookupProducersAsync(token))
                    handled |= await TakeAndHandleAsync(producer, token);
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException)
            {
                Console.WriteLine($"Consumer: {ex.Message}");
            }
            catch (OperationCanceledException)
            {
                return;
            }

            if (!handled)
                await Task.Delay(PollInterval, token).ContinueWith(_ => { });
        }
    }

    private async Task<List<string>> LookupProducersAsync(CancellationToken token)
    {
        string[] lookupds;
        lock (_lookupdAddresses)
            lookupds = _lookupdAddresses.ToArray();

        var producers = new List<string>();
        foreach (var lookupd in lookupds)
        {
            using var document = JsonDocument.Parse(
                await Producer.Http.GetStringAsync($"http://{lookupd}/lookup?topic={Uri.EscapeDataString(_topic)}", token));
            foreach (var producer in document.RootElement.GetProperty("producers").EnumerateArray())
            {
                var address = $"{producer.GetProperty("broadcast_address").GetString()}:{producer.GetProperty("http_port").GetInt32()}";
                if (!producers.Contains(address))
                    producers.Add(address);
            }
        }
        return producers;
    }

    private async Task<bool> TakeAndHandleAsync(string producer, CancellationToken token)
    {
        var query = $"topic={Uri.EscapeDataString(_topic)}&channel={Uri.EscapeDataString(_channel)}";
        using var response = await Producer.Http.PostAsync($"http://{producer}/take?{query}", null, token);
        response.EnsureSuccessStatusCode();
        if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
            return false;

        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
        var root = document.RootElement;
        var message = new Message(
            $"http://{producer}", query,
            root.GetProperty("id").GetString()!,
            root.GetProperty("body").GetBytesFromBase64(),
            root.GetProperty("attempts").GetInt32());

        if (message.Attempts > MaxAttempts)
        {
            _handler!.LogFailedMessage(message);
            message.FinishIfOpen();
            return true;
        }

        try
        {
            _handler!.HandleMessage(message);
            message.FinishIfOpen();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Consumer: handler failed for message {message.Id}: {ex.Message}");
            if (!message.Answered)
                message.Requeue();
        }
        return true;
    }

    private class Message : IMessage
    {
        private readonly string _nsqdUrl;
        private readonly string _query;

        public Message(string nsqdUrl, string query, string id, byte[] body, int attempts)
        {
            _nsqdUrl = nsqdUrl;
            _query = query;
            Id = id;
            Body = body;
            Attempts = attempts;
        }

        public string Id { get; }
        public byte[] Body { get; }
        public int Attempts { get; }
        public bool Answered { get; private set; }

        public void Finish()
        {
            Answer($"fin?{_query}&id={Id}");
        }

        public void Requeue(TimeSpan? delay = null)
        {
            Answer($"req?{_query}&id={Id}&timeout={(long)(delay ?? TimeSpan.Zero).TotalMilliseconds}");
        }

        public void FinishIfOpen()
        {
            if (!Answered)
                Finish();
        }

        private void Answer(string pathAndQuery)
        {
            Answered = true;
            using var response = Producer.Http.PostAsync($"{_nsqdUrl}/{pathAndQuery}", null).GetAwaiter().GetResult();
            response.EnsureSuccessStatusCode();
        }
    }
}
