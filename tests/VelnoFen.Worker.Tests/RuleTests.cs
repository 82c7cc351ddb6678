/*
 * The rules, branches and error paths that the jobs rest on, grouped by the part that holds them:
 * the message handler, the dispatcher, the channels and the attachment download.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using VelnoFen.Worker.Entities.Enums;
using VelnoFen.Worker.Entities.Models;
using VelnoFen.Worker.Messaging;
using Xunit;

namespace VelnoFen.Worker.Tests;

/// <summary>
/// Each test drives requests through a TestWorker and judges the outcome mostly by the dead-letter
/// reasons and by whether any gateway request was made. Several requests are handled one after
/// another on the same worker, so each expected list pairs its entries with the requests in the
/// order they were handled. When a template lacks more than one thing, the reason it is
/// dead-lettered with shows which check its channel runs first. Reasons reads the dead letters in
/// publish order for these comparisons.
/// </summary>
public class RuleTests
{
    /// <summary>
    /// A request by template Id to one email address, with the fields of extra merged in.
    /// </summary>
    private static object ById(NotificationTemplatesDbo template, object? extra = null) =>
        TestWorker.Request(new { TemplateId = template.Id, Recipients = new { ToRecipients = new[] { "a@x.test" } } }, extra);

    /// <summary>
    /// A reply factory for FakeHttp that answers every request with the given status code and body
    /// text.
    /// </summary>
    private static Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> Status(HttpStatusCode code, string body = "") =>
        (_, _) => Task.FromResult(new HttpResponseMessage(code) { Content = new StringContent(body) });

    /// <summary>
    /// Dead-letter error messages in the order they were published.
    /// </summary>
    private static List<string?> Reasons(TestWorker worker) => worker.DeadLetters.Select(d => d.ErrorMessage).ToList();

    [Fact]
    public void Handler_retries_malformed_json_with_capped_backoff_and_dead_letters_a_null_body()
    {
        // Caps the requeue delay at 5 seconds.
        var worker = new TestWorker(("NSQ:Dlq:MaxBackoffSeconds", "5"));
        var handler = worker.Get<NotificationMessageHandler>();
        var malformed = new FakeMessage("{not json", 2);
        // "null" is valid JSON but holds no request.
        var empty = new FakeMessage("null", 1);

        handler.HandleMessage(malformed);
        handler.HandleMessage(empty);

        // The malformed body at attempt 2 is requeued, not dead-lettered, with its delay held at
        // the configured cap of 5 seconds.
        Assert.Equal(TimeSpan.FromSeconds(5), malformed.RequeuedAfter);
        Assert.True(empty.Finished);
        // The single dead letter is the null body's.
        Assert.Equal(["Invalid raw event JSON payload"], Reasons(worker));
    }

    [Fact]
    public void Dispatcher_dead_letters_requests_without_recipients_or_template_variables()
    {
        var worker = new TestWorker();
        // The variables are separated by a semicolon here, where JobTests uses commas; either way
        // the template needs name and code.
        var template = worker.AddTemplate(NotificationChannel.Email, "mailgun", t => { t.Subject = "S"; t.Body = "B"; t.Variables = "name;code"; });

        worker.Handle(new { TemplateId = template.Id, Recipients = new { ToRecipients = Array.Empty<string>() } });
        // No Variables field at all.
        worker.Handle(ById(template));
        // Only name is given, so code is reported missing.
        worker.Handle(ById(template, new { Variables = new { name = "Ann" } }));

        Assert.Equal(["Missing recipients", "Missing all template variables", "Missing variables: code"], Reasons(worker));
        // Each of the three checks stops the request before anything reaches the gateway.
        Assert.Empty(worker.Gateway.Requests);
    }

    [Fact]
    public void Without_a_version_the_newest_template_with_the_request_variable_count_is_chosen()
    {
        var worker = new TestWorker();
        var eventType = Guid.NewGuid().ToString("N");
        // Version 1 needs one variable; version 2 below needs two.
        worker.AddTemplate(NotificationChannel.Email, "mailgun", t => { t.Subject = "S"; t.Body = "v1 {{name}}"; t.Variables = "name"; }, eventType);
        worker.AddTemplate(NotificationChannel.Email, "mailgun", t => { t.Subject = "S"; t.Body = "v2"; t.Variables = "name,code"; t.Version = 2; }, eventType);

        // One variable, so version 1 is chosen and "v1 Ann" is sent.
        worker.Handle(JobTests.Request(eventType, "a@x.test", new { name = "Ann" }));
        // Two variables select version 2 by count although "other" is not one of its names, so it
        // fails on the missing code.
        worker.Handle(JobTests.Request(eventType, "a@x.test", new { name = "Ann", other = "1" }));
        // No template takes three variables, so none is found.
        worker.Handle(JobTests.Request(eventType, "a@x.test", new { a = "1", b = "2", c = "3" }));

        Assert.Equal("v1 Ann", (string?)JObject.Parse(Assert.Single(worker.Gateway.Bodies))["data"]!["html"]);
        Assert.Equal(["Missing variables: code", "Template not found"], Reasons(worker));
    }

    [Fact]
    public void Email_uses_the_message_subject_as_is_and_replaces_every_placeholder_in_the_body()
    {
        var worker = new TestWorker();
        var template = worker.AddTemplate(NotificationChannel.Email, "mailgun", t => { t.Subject = "T {{name}}"; t.Body = "{{name}} and {{name}}"; t.Variables = "name"; });

        // A Subject on the request replaces the template's subject.
        worker.Handle(ById(template, new { Subject = "Hi {{name}}", Variables = new { name = "Ann" } }));

        var sent = JObject.Parse(Assert.Single(worker.Gateway.Bodies))["data"]!;
        // The request's subject is sent as given, with its placeholder left in.
        Assert.Equal("Hi {{name}}", (string?)sent["subject"]);
        Assert.Equal("Ann and Ann", (string?)sent["html"]);
        // No settings are passed, so the sender name and address come from the worker's
        // configuration.
        Assert.Equal("\"VelnoFen\" <no-reply@velnofen.local>", (string?)sent["from"]);
    }

    [Fact]
    public void Email_without_subject_content_provider_sender_or_rendered_body_is_dead_lettered()
    {
        // Empties the sender address for every template on this worker.
        var worker = new TestWorker(("Providers:Email:Mailgun:SenderEmail", ""));
        // The renderer answers 200 with an empty body.
        worker.JsReport.Respond = Status(HttpStatusCode.OK);

        worker.Handle(ById(worker.AddTemplate(NotificationChannel.Email, "mailgun", t => t.Body = "B")));
        worker.Handle(ById(worker.AddTemplate(NotificationChannel.Email, "mailgun", t => t.Subject = "S")));
        // The file path does not exist, so the read fails.
        worker.Handle(ById(worker.AddTemplate(NotificationChannel.Email, "mailgun", t => { t.Subject = "S"; t.LocalFilePath = "/nonexistent/body.html"; })));
        worker.Handle(ById(worker.AddTemplate(NotificationChannel.Email, "mailgun", t => { t.Subject = "S"; t.JsReportTemplateId = "blank"; })));
        // The sender address is empty here too, yet the provider is reported, so the provider
        // check runs before the sender check.
        worker.Handle(ById(worker.AddTemplate(NotificationChannel.Email, "sendgrid", t => { t.Subject = "S"; t.Body = "B"; })));
        // This provider gets past provider resolution and fails only on the sender, so the name is
        // matched ignoring case and surrounding spaces.
        worker.Handle(ById(worker.AddTemplate(NotificationChannel.Email, " MailGun ", t => { t.Subject = "S"; t.Body = "B"; })));

        Assert.Equal([
            "EmailChannel: Unable to find a subject for the template",
            "EmailChannel: Unable to find content for the template",
            "EmailChannel: Unable to read the local file content for the template",
            "EmailChannel: Failed to render jsreport template. TemplateId=blank produced an empty body",
            "EmailChannel: Unable to resolve the email provider",
            "EmailChannel: Unable to retrieve the email sender address",
        ], Reasons(worker));
        Assert.Empty(worker.Gateway.Requests);
    }

    [Fact]
    public void Failed_renders_and_temporary_attachment_failures_are_requeued()
    {
        var worker = new TestWorker();
        worker.JsReport.Respond = Status(HttpStatusCode.InternalServerError, "boom");
        // The /slow path waits until the download is cancelled; every other path answers 503.
        worker.Files.Respond = async (request, ct) =>
        {
            if (request.RequestUri!.AbsolutePath == "/slow")
                await Task.Delay(Timeout.Infinite, ct);
            return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
        };
        var rendered = worker.AddTemplate(NotificationChannel.Email, "mailgun", t => { t.Subject = "S"; t.JsReportTemplateId = "welcome-email"; });
        var inline = worker.AddTemplate(NotificationChannel.Email, "mailgun", t => { t.Subject = "S"; t.Body = "B"; });

        var messages = new[]
        {
            worker.Handle(ById(rendered)),
            worker.Handle(ById(inline, new { AttachmentUrl = "https://files.test/busy.pdf" })),
            worker.Handle(ById(inline, new { AttachmentUrl = "https://files.test/slow" })),
        };

        // A failed render, a 503 and a timed-out download are all temporary: each is requeued
        // after 4 seconds at attempt 1, with nothing sent and nothing dead-lettered.
        Assert.All(messages, m => Assert.Equal(TimeSpan.FromSeconds(4), m.RequeuedAfter));
        Assert.Empty(worker.Gateway.Requests);
        Assert.Empty(worker.DeadLetters);
    }

    [Fact]
    public void Refused_missing_or_oversized_attachments_leave_the_email_without_one()
    {
        var worker = new TestWorker(("Attachments:MaxSizeMb", "1"));
        // /big.pdf is 1024 × 1024 + 1 bytes, one byte over the 1 MB limit set above; every other
        // path answers 404.
        worker.Files.Respond = (request, _) => Task.FromResult(request.RequestUri!.AbsolutePath == "/big.pdf"
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(new byte[1024 * 1024 + 1]) }
            : new HttpResponseMessage(HttpStatusCode.NotFound));
        var template = worker.AddTemplate(NotificationChannel.Email, "mailgun", t => { t.Subject = "S"; t.Body = "B"; });

        // In turn: an http URL, a host not allowed, a missing file, and an oversized file; each
        // email is still finished.
        foreach (var url in new[] { "http://files.test/a.pdf", "https://other.test/a.pdf", "https://files.test/gone.pdf", "https://files.test/big.pdf" })
            Assert.True(worker.Handle(ById(template, new { AttachmentUrl = url })).Finished);

        // The http and other.test URLs are refused before any download, so only the last two reach
        // the file server.
        Assert.Equal(["/gone.pdf", "/big.pdf"], worker.Files.Requests.Select(r => r.Request.RequestUri!.AbsolutePath));
        Assert.Equal(4, worker.Gateway.Bodies.Count);
        // All four emails are sent, none with an attachment.
        Assert.All(worker.Gateway.Bodies, b => Assert.False(JObject.Parse(b)["data"]!["attachments"]?.HasValues ?? false));
    }

    [Fact]
    public void Whatsapp_needs_namespace_and_name_and_sends_blank_variables_as_NA()
    {
        var worker = new TestWorker();
        var noNamespace = worker.AddTemplate(NotificationChannel.Whatsapp, "dialog360", t => t.ProviderTemplateSid = "x");
        var noName = worker.AddTemplate(NotificationChannel.Whatsapp, "dialog360", t => t.ProviderNamespace = "ns");
        var template = worker.AddTemplate(NotificationChannel.Whatsapp, "dialog360", t => { t.ProviderNamespace = "ns"; t.ProviderTemplateSid = "x"; t.Variables = "order;code"; });

        worker.Handle(ById(noNamespace));
        worker.Handle(ById(noName));
        // code is a single space.
        worker.Handle(ById(template, new { Variables = new { order = "A17", code = " " } }));

        Assert.Equal([
            $"WhatsappChannel: ProviderNamespace is required on NotificationTemplate (Id={noNamespace.Id}).",
            $"WhatsappChannel: ProviderTemplateSid (template name) is required on NotificationTemplate (Id={noName.Id}).",
        ], Reasons(worker));
        var parameters = JObject.Parse(Assert.Single(worker.Gateway.Bodies))["data"]!["template"]!["components"]![0]!["parameters"]!;
        // Parameters follow the template's variable order, and the blank value is sent as "N/A".
        Assert.Equal(["A17", "N/A"], parameters.Select(p => (string)p["text"]!));
    }

    [Fact]
    public void Whatsapp_number_rejected_by_the_gateway_requeues_the_message_after_the_others_are_sent()
    {
        var worker = new TestWorker();
        // The gateway answers 400 to a body with an empty "to" and 202 otherwise.
        worker.Gateway.Respond = async (request, ct) => new HttpResponseMessage(
            (await request.Content!.ReadAsStringAsync(ct)).Contains("\"to\":\"\"") ? HttpStatusCode.BadRequest : HttpStatusCode.Accepted);
        var template = worker.AddTemplate(NotificationChannel.Whatsapp, "dialog360", t => { t.ProviderNamespace = "ns"; t.ProviderTemplateSid = "x"; });

        // "no number" has no digits and normalizes to an empty string.
        var message = worker.Handle(new { TemplateId = template.Id, Recipients = new { ToRecipients = new[] { "no number", "+49-151" } } });

        // One rejected number is enough to requeue the whole message.
        Assert.Equal(TimeSpan.FromSeconds(4), message.RequeuedAfter);
        // Both recipients were sent, so the rejection did not stop the other send.
        Assert.Equal(["", "49151"], worker.Gateway.Bodies.Select(b => (string)JObject.Parse(b)["data"]!["to"]!).Order());
    }

    [Fact]
    public void Push_apns_payload_marks_the_image_as_mutable_content_and_keeps_IsActionable_a_bool()
    {
        var worker = new TestWorker();
        // Mixed-case provider name, resolved like "awssns".
        var template = worker.AddTemplate(NotificationChannel.Push, "AwsSns", t => { t.Subject = "T"; t.Body = "B"; });

        // IsActionable is given as a bool on the Push block, while Data holds orderId.
        worker.Handle(ById(template, new { Push = new { Platform = "APNS", ImageUrl = "https://img.test/p.png", IsActionable = true, Data = new { orderId = "A17" } } }));

        var sent = JObject.Parse(Assert.Single(worker.Gateway.Bodies))["data"]!["message"]!;
        var apns = JObject.Parse((string)sent["APNS"]!);
        // With the APNS platform the GCM entry is absent or null.
        Assert.Null(sent["GCM"]?.Value<string>());
        Assert.Equal("T", (string?)apns["aps"]!["alert"]!["title"]);
        // mutable-content is expected to be 1 when an image URL is given.
        Assert.Equal(1, (int)apns["aps"]!["mutable-content"]!);
        Assert.Equal("https://img.test/p.png", (string?)apns["imageUrl"]);
        // Data fields sit at the top level of the APNS payload, beside aps.
        Assert.Equal("A17", (string?)apns["orderId"]);
        // IsActionable stays a JSON boolean here, unlike the string it becomes in GCM data.
        Assert.Equal(JTokenType.Boolean, apns["IsActionable"]!.Type);
    }

    [Fact]
    public void Push_without_context_provider_title_or_body_is_dead_lettered()
    {
        var worker = new TestWorker();
        var push = new { Push = new { Platform = "GCM" } };
        var noContext = worker.AddTemplate(NotificationChannel.Push, "awssns", t => { t.Subject = "T"; t.Body = "B"; });
        var unknown = worker.AddTemplate(NotificationChannel.Push, "fcm", t => { t.Subject = "T"; t.Body = "B"; });
        var noTitle = worker.AddTemplate(NotificationChannel.Push, "awssns", t => t.Body = "B");
        var noBody = worker.AddTemplate(NotificationChannel.Push, "awssns", t => t.Subject = "T");

        // No Push block is sent for this one.
        worker.Handle(ById(noContext));
        worker.Handle(ById(unknown, push));
        worker.Handle(ById(noTitle, push));
        worker.Handle(ById(noBody, push));

        // Each message carries the template Id or provider name that caused it.
        Assert.Equal([
            $"PushChannel: PushContext is required on a push notification (TemplateId={noContext.Id}).",
            "PushChannel: Unable to resolve the push provider 'fcm'.",
            $"PushChannel: No title found. Set subject on NotificationTemplate (Id={noTitle.Id}).",
            $"PushChannel: No body found on NotificationTemplate (Id={noBody.Id}).",
        ], Reasons(worker));
        Assert.Empty(worker.Gateway.Requests);
    }
}
