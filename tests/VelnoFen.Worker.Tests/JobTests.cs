/*
 * One test for each job of the worker, from the NSQ message handler through the dispatcher, the
 * database and the channel to the gateway request.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using VelnoFen.Worker.Data;
using VelnoFen.Worker.Entities.Enums;
using Xunit;

namespace VelnoFen.Worker.Tests;

/// <summary>
/// Each test builds a fresh TestWorker and stores the templates it needs. It then feeds one
/// serialized request through the NotificationMessageHandler with Handle. Finally it checks the
/// FakeMessage to see whether it was finished or requeued, along with the requests the fake
/// gateway, renderer and file server recorded and the dead letters that were published. Templates
/// get a fresh event type unless one is passed, so tests sharing the migrated test database do not
/// see each other's rows. The repository and migration tests resolve services from a scope of the
/// worker's host instead.
/// </summary>
public class JobTests
{
    /// <summary>
    /// Builds an email request addressed by event type to one recipient, with the fields of extra
    /// merged in; RuleTests uses it too, so it is internal.
    /// </summary>
    internal static object Request(string eventType, string to, object variables, object? extra = null) =>
        TestWorker.Request(new { EventType = eventType, Channel = "Email", Recipients = new { ToRecipients = new[] { to } }, Variables = variables }, extra);

    [Fact]
    public void Email_with_inline_body_is_sent_by_event_type_channel_and_version()
    {
        var worker = new TestWorker();
        // Version 3 is stored here and asked for below, so the lookup by event type, channel and
        // version has to match this exact row.
        var template = worker.AddTemplate(NotificationChannel.Email, "mailgun", t =>
        {
            t.Subject = "Welcome {{name}}";
            t.Body = "<p>Hi {{name}}, code {{code}}</p>";
            t.Variables = "name,code";
            t.Version = 3;
        });

        // Two To addresses and one Cc address check that recipient lists go into one gateway body
        // rather than separate requests.
        var message = worker.Handle(new
        {
            template.EventType,
            Channel = NotificationChannel.Email,
            Version = 3,
            Recipients = new { ToRecipients = new[] { "a@x.test", "b@x.test" }, CcRecipients = new[] { "c@x.test" } },
            Variables = new { name = "Ann", code = "42" }
        });

        Assert.True(message.Finished);
        var sent = JObject.Parse(Assert.Single(worker.Gateway.Bodies));
        // The gateway body wraps the channel payload under "data" beside a providerId, which is
        // expected to be 1 for this mailgun template.
        Assert.Equal(1, (int)sent["providerId"]!);
        // No settings are passed to this worker, so the API key header carries the key from the
        // worker's own configuration.
        Assert.Equal("local-dev-key", worker.Gateway.Requests[0].Request.Headers.GetValues("x-api-key").Single());
        // Recipients are joined with commas and no spaces, in request order.
        Assert.Equal("a@x.test,b@x.test", (string?)sent["data"]!["to"]);
        Assert.Equal("c@x.test", (string?)sent["data"]!["cc"]);
        Assert.Equal("Welcome Ann", (string?)sent["data"]!["subject"]);
        // Both subject and body have {{name}} and {{code}} replaced from Variables.
        Assert.Equal("<p>Hi Ann, code 42</p>", (string?)sent["data"]!["html"]);
    }

    [Fact]
    public void Email_body_is_read_from_the_local_file_of_the_template_found_by_id()
    {
        var worker = new TestWorker();
        // A real temporary file, so the body comes from disk while the template's Body stays
        // unset.
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "Reset at {{link}}");
        var template = worker.AddTemplate(NotificationChannel.Email, "mailgun", t =>
        {
            t.Subject = "Reset";
            t.LocalFilePath = path;
            t.Variables = "link";
        });

        // The request names the template by Id only, with no event type or channel.
        worker.Handle(new { TemplateId = template.Id, Recipients = new { ToRecipients = new[] { "a@x.test" } }, Variables = new { link = "https://r" } });

        Assert.Equal("Reset at https://r", (string?)JObject.Parse(Assert.Single(worker.Gateway.Bodies))["data"]!["html"]);
    }

    [Fact]
    public void Email_body_is_rendered_by_jsreport()
    {
        var worker = new TestWorker();
        // The renderer's reply differs from the template's Body, so the test can tell rendered
        // output from inline content.
        worker.JsReport.Respond = (_, _) => Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent("<h1>Ann</h1>") });
        var template = worker.AddTemplate(NotificationChannel.Email, "mailgun", t =>
        {
            t.Subject = "Welcome";
            t.Body = "ignored";
            t.JsReportTemplateId = "welcome-email";
            t.Variables = "name";
        });

        worker.Handle(Request(template.EventType, "a@x.test", new { name = "Ann" }));

        var render = Assert.Single(worker.JsReport.Requests);
        // No setting is passed, so this renderer address comes from the worker's own
        // configuration.
        Assert.Equal("http://127.0.0.1:5488/api/report", render.Request.RequestUri!.ToString());
        // The render request names the template by shortid and passes the request's Variables
        // unchanged as data; the template's Body is not sent.
        Assert.Equal("{\"template\":{\"shortid\":\"welcome-email\"},\"data\":{\"name\":\"Ann\"}}", render.Body);
        Assert.Equal("<h1>Ann</h1>", (string?)JObject.Parse(Assert.Single(worker.Gateway.Bodies))["data"]!["html"]);
    }

    [Fact]
    public void Email_carries_the_downloaded_attachment()
    {
        var worker = new TestWorker();
        // Every file download answers with the bytes 1, 2, 3.
        worker.Files.Respond = (_, _) => Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new ByteArrayContent([1, 2, 3]) });
        var template = worker.AddTemplate(NotificationChannel.Email, "mailgun", t => { t.Subject = "Invoice"; t.Body = "See attached"; });

        // AttachmentUrl is merged at the top level of the request; files.test is the host
        // TestWorker allows for attachments.
        worker.Handle(Request(template.EventType, "a@x.test", new { }, new { AttachmentUrl = "https://files.test/docs/inv.pdf" }));

        var attachment = JObject.Parse(Assert.Single(worker.Gateway.Bodies))["data"]!["attachments"]![0]!;
        // The filename is the last segment of the URL path.
        Assert.Equal("inv.pdf", (string?)attachment["filename"]);
        // Base64 of the bytes 1, 2, 3 is "AQID", so the content is sent base64-encoded.
        Assert.Equal("AQID", (string?)attachment["content"]);
    }

    [Fact]
    public void Whatsapp_template_message_goes_to_each_recipient()
    {
        var worker = new TestWorker();
        var template = worker.AddTemplate(NotificationChannel.Whatsapp, "dialog360", t =>
        {
            t.ProviderNamespace = "ns";
            t.ProviderTemplateSid = "order_shipped";
            t.Variables = "order";
        });

        // Two numbers written with spaces, brackets and a plus sign, to test how they are
        // normalized.
        var message = worker.Handle(new
        {
            TemplateId = template.Id,
            Recipients = new { ToRecipients = new[] { "+49 (151) 123", "+44 77" } },
            Variables = new { order = "A17" }
        });

        Assert.True(message.Finished);
        // Each recipient gets its own gateway request; the bodies are sorted by number because
        // their send order is not asserted.
        var sent = worker.Gateway.Bodies.Select(JObject.Parse).OrderBy(b => (string?)b["data"]!["to"]).ToList();
        // Everything but digits is stripped: "+49 (151) 123" becomes "49151123" and "+44 77"
        // becomes "4477".
        Assert.Equal(["4477", "49151123"], sent.Select(b => (string)b["data"]!["to"]!));
        Assert.Equal(2, (int)sent[0]["providerId"]!);
        Assert.Equal("order_shipped", (string?)sent[0]["data"]!["template"]!["name"]);
        // The single variable becomes the text of the first parameter of the first component, in a
        // template named by ProviderTemplateSid.
        Assert.Equal("A17", (string?)sent[0]["data"]!["template"]!["components"]![0]!["parameters"]![0]!["text"]);
    }

    [Fact]
    public void Push_sends_the_gcm_payload_to_the_endpoint()
    {
        var worker = new TestWorker();
        // The provider is written in lower case here; RuleTests uses "AwsSns" for the same
        // channel.
        var template = worker.AddTemplate(NotificationChannel.Push, "awssns", t => { t.Subject = "Order {{order}}"; t.Body = "Ready"; t.Variables = "order"; });

        worker.Handle(new
        {
            TemplateId = template.Id,
            Recipients = new { ToRecipients = new[] { "arn:endpoint/1" } },
            Variables = new { order = "A17" },
            Push = new { Platform = "GCM", Data = new { IsActionable = "yes", orderId = "A17" } }
        });

        var sent = JObject.Parse(Assert.Single(worker.Gateway.Bodies));
        // An awssns template is expected to give providerId 3.
        Assert.Equal(3, (int)sent["providerId"]!);
        Assert.Equal("arn:endpoint/1", (string?)sent["data"]!["target"]);
        // The GCM payload is held as a JSON string inside the message, so it is parsed a second
        // time.
        var gcm = JObject.Parse((string)sent["data"]!["message"]!["GCM"]!);
        // The title is the template Subject with its placeholder filled.
        Assert.Equal("Order A17", (string?)gcm["notification"]!["title"]);
        // An IsActionable of "yes" arrives as "false", while the other data fields such as orderId
        // pass through unchanged.
        Assert.Equal("false", (string?)gcm["data"]!["IsActionable"]);
        Assert.Equal("A17", (string?)gcm["data"]!["orderId"]);
    }

    [Fact]
    public void Sms_is_finished_without_a_gateway_request()
    {
        var worker = new TestWorker();
        var template = worker.AddTemplate(NotificationChannel.Sms, "sms", t => t.Body = "Code");

        var message = worker.Handle(new { TemplateId = template.Id, Recipients = new { ToRecipients = new[] { "+49151" } } });

        Assert.True(message.Finished);
        // An SMS message is finished with neither a gateway request nor a dead letter.
        Assert.Empty(worker.Gateway.Requests);
        Assert.Empty(worker.DeadLetters);
    }

    [Fact]
    public async Task Templates_are_looked_up_active_only_and_newest_version_first()
    {
        var worker = new TestWorker();
        // One shared event type, so the four templates below compete in the same lookups.
        var eventType = Guid.NewGuid().ToString("N");
        var old = worker.AddTemplate(NotificationChannel.Email, "mailgun", t => t.Version = 1, eventType);
        var newest = worker.AddTemplate(NotificationChannel.Email, "mailgun", t => t.Version = 2, eventType);
        var inactive = worker.AddTemplate(NotificationChannel.Email, "mailgun", t => { t.Version = 3; t.Status = RecordStatus.Inactive; }, eventType);
        // Same event type and a higher version, but on the SMS channel, so email lookups must skip
        // it.
        worker.AddTemplate(NotificationChannel.Sms, "sms", t => t.Version = 4, eventType);
        using var scope = worker.Host.Services.CreateScope();
        var repository = scope.ServiceProvider.GetRequiredService<Repositories.Interfaces.INotificationTemplatesRepository>();

        Assert.Equal(old.Id, (await repository.GetByTemplateIdAsync(old.Id))!.Id);
        // The inactive template is not found even by its Id.
        Assert.Null(await repository.GetByTemplateIdAsync(inactive.Id));
        Assert.Equal(newest.Id, (await repository.GetByEventTypeAndChannelAsync(eventType, NotificationChannel.Email, 2))!.Id);
        // Version 3 exists only as an inactive row, so the versioned lookup returns null.
        Assert.Null(await repository.GetByEventTypeAndChannelAsync(eventType, NotificationChannel.Email, 3));
        // Without a version, every active email template of the event type is returned, version 2
        // before version 1; the inactive and SMS rows are left out.
        Assert.Equal([newest.Id, old.Id], (await repository.GetByEventTypeAndChannelAsync(eventType, NotificationChannel.Email)).Select(t => t.Id));
    }

    [Fact]
    public void Permanent_failure_is_dead_lettered_at_once()
    {
        var worker = new TestWorker();

        // No template has Id -1; this failure is dead-lettered on the first attempt rather than
        // requeued.
        var message = worker.Handle(new { TemplateId = -1, Recipients = new { ToRecipients = new[] { "a@x.test" } } });

        Assert.True(message.Finished);
        var letter = Assert.Single(worker.DeadLetters);
        Assert.Equal("Template not found", letter.ErrorMessage);
        Assert.Equal("notification-requested", letter.SourceTopic);
        // The envelope keeps the raw request body, serialized without spaces.
        Assert.Contains("\"TemplateId\":-1", letter.OriginalBody);

        // When publishing the dead letter fails, the message is requeued instead of finished, so
        // it stays in the queue.
        worker.DlqUnreachable = true;
        var unpublished = worker.Handle(new { TemplateId = -1, Recipients = new { ToRecipients = new[] { "a@x.test" } } });
        Assert.False(unpublished.Finished);
        // At attempt 1 the requeue delay is expected to be 4 seconds.
        Assert.Equal(TimeSpan.FromSeconds(4), unpublished.RequeuedAfter);
    }

    [Fact]
    public void Rejected_send_is_requeued_with_backoff_then_dead_lettered_at_max_attempts()
    {
        var worker = new TestWorker(("Osmox:ApiKey", "wrong"));
        // The gateway rejects every send with 401.
        worker.Gateway.Respond = (_, _) => Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.Unauthorized));
        var template = worker.AddTemplate(NotificationChannel.Email, "mailgun", t => { t.Subject = "S"; t.Body = "B"; });
        var request = new { TemplateId = template.Id, Recipients = new { ToRecipients = new[] { "a@x.test" } } };

        // At attempt 1 the rejected send counts as temporary: requeued after 4 seconds and not
        // dead-lettered.
        var first = worker.Handle(request, attempts: 1);
        Assert.False(first.Finished);
        Assert.Equal(TimeSpan.FromSeconds(4), first.RequeuedAfter);
        Assert.Empty(worker.DeadLetters);

        // At attempt 3 the same rejection is dead-lettered and the message finished without a
        // delay, so with the worker's settings attempt 3 is the last.
        var last = worker.Handle(request, attempts: 3);
        Assert.True(last.Finished);
        Assert.Null(last.RequeuedAfter);
        Assert.Equal(typeof(Exceptions.UpstreamProviderException).FullName, Assert.Single(worker.DeadLetters).ErrorType);
    }

    [Fact]
    public void Migrations_create_the_schema_the_model_expects()
    {
        using var scope = new TestWorker().Host.Services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<DatabaseContext>();

        // Every migration in the assembly is applied to the test database.
        Assert.Equal(context.Database.GetMigrations(), context.Database.GetAppliedMigrations());
        // The model has no change that a migration does not cover.
        Assert.False(context.Database.HasPendingModelChanges());
    }
}
