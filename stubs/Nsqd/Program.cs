/*
 * Stand-in for nsqd and nsqlookupd, which no registry here serves: an in-memory queue on
 * 127.0.0.1 ports 4150, 4151 and 4161 (the addresses can be changed with --urls). POST /pub
 * publishes a raw body to a topic and copies it to every channel of that topic; GET /lookup names
 * this server as the topic's producer; POST /take hands out the next ready message of a channel,
 * counting its attempts; POST /fin finishes it and POST /req makes it ready again after timeout
 * milliseconds. A message that is neither finished nor requeued within a minute is handed out
 * again. Each step is written to the console.
 */
using System.Collections.Concurrent;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:4150;http://127.0.0.1:4151;http://127.0.0.1:4161");
var app = builder.Build();

var topics = new ConcurrentDictionary<string, Topic>();
Topic TopicNamed(string name) => topics.GetOrAdd(name, _ => new Topic());

app.MapPost("/pub", async (string topic, HttpRequest request) =>
{
    using var body = new MemoryStream();
    await request.Body.CopyToAsync(body);
    var message = TopicNamed(topic).Publish(body.ToArray());
    Console.WriteLine($"PUB {topic} {message.Id}: {System.Text.Encoding.UTF8.GetString(message.Body)}");
    return Results.Text("OK");
});

app.MapGet("/lookup", (string topic) => Results.Json(new
{
    producers = new[] { new { broadcast_address = "127.0.0.1", http_port = 4151 } }
}));

app.MapPost("/take", (string topic, string channel) =>
{
    var message = TopicNamed(topic).Take(channel);
    if (message is null)
        return Results.NoContent();
    Console.WriteLine($"DELIVER {topic}/{channel} {message.Id} attempt {message.Attempts}");
    return Results.Json(new { id = message.Id, attempts = message.Attempts, body = message.Body });
});

app.MapPost("/fin", (string topic, string channel, string id) =>
{
    var found = TopicNamed(topic).Finish(channel, id);
    Console.WriteLine($"FIN {topic}/{channel} {id}{(found ? "" : " (unknown)")}");
    return found ? Results.Text("OK") : Results.NotFound();
});

app.MapPost("/req", (string topic, string channel, string id, long timeout) =>
{
    var found = TopicNamed(topic).Requeue(channel, id, TimeSpan.FromMilliseconds(timeout));
    Console.WriteLine($"REQ {topic}/{channel} {id} in {timeout} ms{(found ? "" : " (unknown)")}");
    return found ? Results.Text("OK") : Results.NotFound();
});

app.Run();

class QueuedMessage
{
    public required string Id { get; init; }
    public required byte[] Body { get; init; }
    public int Attempts { get; set; }
    public DateTime ReadyAt { get; set; }
}

class Topic
{
    private static readonly TimeSpan InFlightTimeout = TimeSpan.FromMinutes(1);

    // Messages published before any channel exists wait here for the first channel.
    private readonly List<QueuedMessage> _waiting = new();
    private readonly Dictionary<string, List<QueuedMessage>> _channels = new();

    public QueuedMessage Publish(byte[] body)
    {
        lock (this)
        {
            var message = new QueuedMessage { Id = Guid.NewGuid().ToString("N")[..16], Body = body };
            if (_channels.Count == 0)
                _waiting.Add(message);
            foreach (var queue in _channels.Values)
                queue.Add(new QueuedMessage { Id = message.Id, Body = body });
            return message;
        }
    }

    public QueuedMessage? Take(string channel)
    {
        lock (this)
        {
            if (!_channels.TryGetValue(channel, out var queue))
            {
                _channels[channel] = queue = new List<QueuedMessage>(_waiting);
                _waiting.Clear();
            }
            var now = DateTime.UtcNow;
            var message = queue.FirstOrDefault(m => m.ReadyAt <= now);
            if (message is null)
                return null;
            message.Attempts++;
            message.ReadyAt = now + InFlightTimeout;
            return message;
        }
    }

    public bool Finish(string channel, string id)
    {
        lock (this)
            return _channels.TryGetValue(channel, out var queue) && queue.RemoveAll(m => m.Id == id) > 0;
    }

    public bool Requeue(string channel, string id, TimeSpan delay)
    {
        lock (this)
        {
            var message = _channels.TryGetValue(channel, out var queue) ? queue.Find(m => m.Id == id) : null;
            if (message is not null)
                message.ReadyAt = DateTime.UtcNow + delay;
            return message is not null;
        }
    }
}
