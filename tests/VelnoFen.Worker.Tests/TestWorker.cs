/*
 * Builds the worker's host as Program does, with the HTTP services answered by handlers in the
 * test, dead letters recorded, and the database pointed at a test database that is migrated once.
 */
using System.Net;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NsqSharp;
using VelnoFen.Worker.Attachments.Interfaces;
using VelnoFen.Worker.Contracts;
using VelnoFen.Worker.Data;
using VelnoFen.Worker.Entities.Enums;
using VelnoFen.Worker.Entities.Models;
using VelnoFen.Worker.Messaging;
using VelnoFen.Worker.Publishing.Interfaces;
using VelnoFen.Worker.Rendering.Interfaces;
using VelnoFen.Worker.Utils;

namespace VelnoFen.Worker.Tests;

/// <summary>
/// TestWorker builds the worker's host from Program.CreateHostBuilder and adds in-memory settings
/// on top. It swaps the primary handlers of the three typed HTTP clients for FakeHttp instances and
/// registers itself as the dead-letter publisher, so a test can script every outside reply and read
/// what was sent. FakeHttp records each request with its body before handing it to the replaceable
/// Respond delegate. FakeMessage records whether the handler finished or requeued it. The test
/// database is dropped and migrated once per process through a shared Lazy, then reused by every
/// TestWorker.
/// </summary>
public class FakeHttp : HttpMessageHandler
{
    /// <summary>
    /// Guarded by a lock on itself, here and in Bodies, so concurrent sends are all recorded.
    /// </summary>
    public List<(HttpRequestMessage Request, string Body)> Requests { get; } = new();
    /// <summary>
    /// Answers 202 unless a test replaces it.
    /// </summary>
    public Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> Respond { get; set; } =
        (_, _) => Task.FromResult(new HttpResponseMessage(HttpStatusCode.Accepted));

    /// <summary>
    /// A copy taken under the lock, so a test can enumerate it while requests still arrive.
    /// </summary>
    public List<string> Bodies { get { lock (Requests) return Requests.Select(r => r.Body).ToList(); } }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The body is read and recorded before Respond runs, so a request is logged even when
        // Respond never completes.
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
        lock (Requests)
            Requests.Add((request, body));
        return await Respond(request, cancellationToken);
    }
}

public class FakeMessage : IMessage
{
    public FakeMessage(string body, int attempts)
    {
        Body = System.Text.Encoding.UTF8.GetBytes(body);
        Attempts = attempts;
    }

    public string Id { get; } = Guid.NewGuid().ToString("N");
    public byte[] Body { get; }
    public int Attempts { get; }
    public bool Finished { get; private set; }
    public TimeSpan? RequeuedAfter { get; private set; }

    public void Finish() => Finished = true;

    public void Requeue(TimeSpan? delay = null) => RequeuedAfter = delay;
}

public class TestWorker : INsqDlqPublisher
{
    /// <summary>
    /// Lazy is thread-safe by default, so tests running in parallel still drop and migrate the
    /// database only once.
    /// </summary>
    private static readonly Lazy<string> Database = new(() =>
    {
        // The host comes from the environment variable or a local fallback, and the database name
        // is always replaced with a dedicated test database.
        var connection = new MySqlConnectionStringBuilder(
            Environment.GetEnvironmentVariable("ConnectionStrings__DBConnection")
            ?? "Server=127.0.0.1;Port=3306;Database=velnofen;User=velnofen;Password=velnofen")
        { Database = "velnofen_tests" }.ConnectionString;
        using var context = new DatabaseContext(new DbContextOptionsBuilder<DatabaseContext>()
            .UseMySql(connection, new MySqlServerVersion(new Version(8, 0, 36)), o => o.MigrationsHistoryTable("__notification_dispatcher_efmigrationshistory")).Options);
        // Dropping first removes rows left by earlier runs before migrating from scratch.
        context.Database.EnsureDeleted();
        context.Database.Migrate();
        return connection;
    });

    public FakeHttp Gateway { get; } = new();
    public FakeHttp JsReport { get; } = new();
    public FakeHttp Files { get; } = new();
    public List<DeadLetterEnvelopeDto> DeadLetters { get; } = new();
    public bool DlqUnreachable { get; set; }
    public IHost Host { get; }

    public TestWorker(params (string Key, string? Value)[] settings)
    {
        // Defaults; a setting passed to the constructor with the same key replaces them.
        var values = new Dictionary<string, string?>
        {
            ["ConnectionStrings:DBConnection"] = Database.Value,
            ["Attachments:AllowedHosts:0"] = "files.test",
            ["Attachments:TimeoutSeconds"] = "1",
        };
        foreach (var (key, value) in settings)
            values[key] = value;

        Host = Program.CreateHostBuilder([])
            .ConfigureAppConfiguration(c => c.AddInMemoryCollection(values))
            .ConfigureServices(services =>
            {
                // Each typed client keeps its registration but sends through a fake instead of the
                // network.
                services.AddHttpClient<HttpRequestHelper>().ConfigurePrimaryHttpMessageHandler(() => Gateway);
                services.AddHttpClient<IJsReportRenderer, Rendering.JsReportRenderer>().ConfigurePrimaryHttpMessageHandler(() => JsReport);
                services.AddHttpClient<IAttachmentDownloader, Attachments.AttachmentDownloader>().ConfigurePrimaryHttpMessageHandler(() => Files);
                // Registered last, so resolving INsqDlqPublisher returns this instance.
                services.AddSingleton<INsqDlqPublisher>(this);
            })
            .Build();
    }

    public T Get<T>() where T : notnull => Host.Services.GetRequiredService<T>();

    /// <summary>A request built from an anonymous object, with the fields of extra merged in.</summary>
    public static JObject Request(object request, object? extra = null)
    {
        var merged = JObject.FromObject(request);
        if (extra is not null)
            merged.Merge(JObject.FromObject(extra));
        return merged;
    }

    public FakeMessage Handle(object request, int attempts = 1)
    {
        var message = new FakeMessage(JsonConvert.SerializeObject(request), attempts);
        // The handler is called directly, with no NSQ connection, and the message is returned for
        // the test to inspect.
        Get<NotificationMessageHandler>().HandleMessage(message);
        return message;
    }

    /// <summary>Stores an active template under a fresh event type and returns it.</summary>
    public NotificationTemplatesDbo AddTemplate(NotificationChannel channel, string provider, Action<NotificationTemplatesDbo>? fill = null, string? eventType = null)
    {
        var template = new NotificationTemplatesDbo
        {
            EntityType = "user",
            EventType = eventType ?? Guid.NewGuid().ToString("N"),
            Channel = channel,
            Provider = provider,
            Version = 1,
            Status = RecordStatus.Active,
        };
        // fill runs after the defaults and before saving, so it can override any of them.
        fill?.Invoke(template);
        using var scope = Host.Services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<DatabaseContext>();
        context.Add(template);
        // The context is disposed with its scope once the row is saved, and the template is
        // returned with its generated Id.
        context.SaveChanges();
        return template;
    }

    public Task PublishAsync(DeadLetterEnvelopeDto envelope, CancellationToken ct = default)
    {
        // Throwing here stands for an unreachable dead-letter queue.
        if (DlqUnreachable)
            throw new HttpRequestException("Connection refused");
        lock (DeadLetters)
            DeadLetters.Add(envelope);
        return Task.CompletedTask;
    }
}
