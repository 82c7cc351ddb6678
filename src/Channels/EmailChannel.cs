/*
 * Sends an email notification with one HTTP POST. The subject comes from the message, or else from
 * the template subject with metadata variables substituted. The body comes from the jsreport
 * renderer when the template names a jsreport template, and otherwise from the template's inline
 * body or local file with variables substituted. The sender comes from configuration for the
 * template's provider, and an optional attachment is downloaded before the request is posted to
 * the configured API URL with an API key header. Missing content or configuration throws
 * PermanentDispatchException, a rejected request throws UpstreamProviderException, and render and
 * HTTP failures are logged and rethrown.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using VelnoFen.Worker.Attachments.Interfaces;
using VelnoFen.Worker.Channels.Interfaces;
using VelnoFen.Worker.Entities.DTOs;
using VelnoFen.Worker.Entities.Enums;
using VelnoFen.Worker.Exceptions;
using VelnoFen.Worker.Rendering.Interfaces;
using VelnoFen.Worker.Utils;
using Serilog;



namespace VelnoFen.Worker.Channels
{
    /// <summary>
    /// Every field is readonly and set in the constructor, and SendAsync works only on locals, so
    /// the instance keeps no per-message state between sends.
    /// </summary>
    public class EmailChannel : IChannelSender
    {
        private readonly ILogger _logger;
        private readonly IConfiguration _configuration;
        private readonly HttpRequestHelper _httpRequestHelper;
        private readonly IJsReportRenderer _jsReportRenderer;
        /// <summary>
        /// The options value is captured once in the constructor. It supplies the endpoint URL and
        /// the API key header for every send.
        /// </summary>
        private readonly AlratecXOptionsDto _alratecX;
        private readonly IAttachmentDownloader _attachmentDownloader;

        public EmailChannel(ILogger logger, IConfiguration configuration, HttpRequestHelper httpRequestHelper, IJsReportRenderer jsReportRenderer, IOptions<AlratecXOptionsDto> alratecX, IAttachmentDownloader attachmentDownloader)
        {
            _logger = logger;
            _configuration = configuration;
            _httpRequestHelper = httpRequestHelper;
            _jsReportRenderer = jsReportRenderer;
            _alratecX = alratecX.Value;
            _attachmentDownloader = attachmentDownloader;
        }

        public bool CanHandle(NotificationChannel channel)
        {
            return channel == NotificationChannel.Email;
        }

        public async Task SendAsync(ResolvedMessageDto message)
        {
            var template = message.NotificationTemplate;

            _logger.Information($"EmailChannel: Preparing dispatch. EntityType={template.EntityType}, EventType={template.EventType}");

            // Resolve the email subject from the message
            var renderedEmailSubject = !string.IsNullOrWhiteSpace(message.Subject)
                ? message.Subject
                : TemplateRenderer.ReplaceTemplateVariables(template.Subject ?? string.Empty, message.Metadata);

            // A non-blank message subject is used as is, without variable substitution, and is
            // preferred even when the template has a subject. A whitespace-only result counts as
            // missing: for example, message Subject " " with template Subject null gives an empty
            // string, so this throws.
            if (string.IsNullOrWhiteSpace(renderedEmailSubject))
                throw new PermanentDispatchException("EmailChannel: Unable to find a subject for the template");

            // Resolve the email body
            var usesJsReport = !string.IsNullOrWhiteSpace(template.JsReportTemplateId);
            // It is assigned on every branch that does not throw, which the compiler's
            // definite-assignment check relies on before the request is built.
            string renderedEmailBody;

            // When a jsreport id is present it takes precedence: the template's Body and
            // LocalFilePath are ignored, and the renderer receives the raw metadata instead of
            // using ReplaceTemplateVariables.
            if (usesJsReport)
            {
                _logger.Information(
                    $"EmailChannel: Rendering email using jsreport. TemplateId={template.JsReportTemplateId}, Version={template.JsReportTemplateVersion}, EventType={template.EventType}");

                try
                {
                    // The null-forgiving operator matches the usesJsReport check above, which
                    // guarantees the id is non-blank on this branch.
                    renderedEmailBody = await _jsReportRenderer.RenderAsync(
                        template.JsReportTemplateId!,
                        template.JsReportTemplateVersion,
                        message.Metadata).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex,
                        $"EmailChannel: Failed to render jsreport template. TemplateId={template.JsReportTemplateId}, EventType={template.EventType}");
                    // The renderer's exception is rethrown unchanged with its stack trace, not
                    // wrapped in PermanentDispatchException.
                    throw;
                }

                // An empty render is treated as a permanent failure, so no blank email is sent.
                if (string.IsNullOrWhiteSpace(renderedEmailBody))
                    throw new PermanentDispatchException(
                        $"EmailChannel: Failed to render jsreport template. TemplateId={template.JsReportTemplateId} produced an empty body");

                _logger.Information(
                    $"EmailChannel: jsreport rendered successfully. TemplateId={template.JsReportTemplateId}, EventType={template.EventType}");
            }
            else
            {
                _logger.Information($"EmailChannel: jsreport template not configured. Using legacy template rendering. EventType={template.EventType}");

                string emailBody;
                // The legacy source order is inline Body first, then LocalFilePath. When both are
                // set, the file is never read.
                if (!string.IsNullOrWhiteSpace(template.Body))
                {
                    emailBody = template.Body;
                }
                else if (!string.IsNullOrWhiteSpace(template.LocalFilePath))
                {
                    // Only a null result from the read is turned into a permanent failure here.
                    // Any exception thrown by the read propagates as it is.
                    var rawBody = await FileHandler.ReadFileAsync(template.LocalFilePath).ConfigureAwait(false);
                    emailBody = rawBody
                        ?? throw new PermanentDispatchException(
                            "EmailChannel: Unable to read the local file content for the template");
                }
                else
                {
                    throw new PermanentDispatchException(
                        "EmailChannel: Unable to find content for the template");
                }

                // Replace template variables in the email body
                renderedEmailBody = TemplateRenderer.ReplaceTemplateVariables(emailBody, message.Metadata);
            }


            // Resolve email sending provider
            var (providerId, providerEmail, providerSenderName) = ResolveEmailProvider(message.NotificationTemplate.Provider);

            // ResolveEmailProvider returns three nulls for any unrecognised provider name. This
            // check therefore rejects unknown providers as well as a missing Id setting.
            if (string.IsNullOrWhiteSpace(providerId))
                throw new PermanentDispatchException("EmailChannel: Unable to resolve the email provider");

            // A known provider can still lack a configured sender email.
            if (string.IsNullOrWhiteSpace(providerEmail))
                throw new PermanentDispatchException("EmailChannel: Unable to retrieve the email sender address");

            // Format sender name with email address
            var fromAddress = string.IsNullOrEmpty(providerSenderName)
                ? providerEmail
                : $"\"{providerSenderName}\" <{providerEmail}>";

            // The download runs only after all validation has passed, and only for a non-blank
            // URL. The filename is passed through unchecked, and an exception from the downloader
            // escapes before the try block, so it is not logged here.
            var attachment = string.IsNullOrWhiteSpace(message.AttachmentUrl)
                ? null
                : await _attachmentDownloader
                    .DownloadAsync(message.AttachmentUrl, message.AttachmentFilename)
                    .ConfigureAwait(false);

            // int.Parse throws FormatException for a non-integer configured Id, outside the try
            // block. Recipients are joined with commas, for example ["a@x","b@x"] becomes
            // "a@x,b@x". Cc is null when the list is null or empty, and attachments is either null
            // or a one-element array. The @ prefix allows the name from to be used as a property
            // name.
            var emailRequest = new
            {
                providerId = int.Parse(providerId),
                data = new
                {
                    @from = fromAddress,
                    to = string.Join(",", message.Recipients.ToRecipients),
                    cc = (message.Recipients.CcRecipients != null && message.Recipients.CcRecipients.Any()) ? string.Join(",", message.Recipients.CcRecipients) : null,
                    subject = renderedEmailSubject,
                    html = renderedEmailBody,
                    attachments = attachment is null ? null : new[] { attachment }
                }
            };

            // Build headers required by Alratec-X
            var headers = BuildHeaders();

            try
            {
                // The response is disposed when the try block ends, on both the success path and
                // the failure path.
                using var response = await _httpRequestHelper.SendRequestAsync(
                    _alratecX.ApiUrl,
                    HttpMethod.Post,
                    headers,
                    emailRequest,
                    true)
                    .ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    _logger.Information($"EmailChannel: Dispatched successfully for event type = ({template.EventType}). StatusCode={(int)response.StatusCode}");
                    return;
                }

                // The body is read only on failure, so the provider's error text can be logged and
                // included in the exception message.
                var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                _logger.Error($"EmailChannel: AlratecX rejected notification for event type = ({template.EventType}). StatusCode={(int)response.StatusCode}, Response={responseBody}");


                // This is thrown inside the try, so the catch below logs it a second time before
                // rethrowing.
                throw new UpstreamProviderException($"EmailChannel: AlratecX rejected notification for event type = ({template.EventType}). StatusCode={(int)response.StatusCode}, Response={responseBody}");
            }
            catch (Exception ex)
            {
                // The catch covers every exception type and rethrows each one unchanged. Its only
                // effect is the extra log entry.
                _logger.Error(ex, $"EmailChannel: HTTP failure dispatching for event type = ({template.EventType})");
                throw;
            }
        }

         /// <summary>
         /// The provider name is trimmed and lowercased before matching, so " MailGun " matches
         /// "mailgun", whose three values are read from the Providers:Email:Mailgun configuration
         /// section. Any other name returns (null, null, null). A null provider throws
         /// NullReferenceException at Trim.
         /// </summary>
         public (string Id, string Email, string SenderName) ResolveEmailProvider(string provider)
        {
                     var resolvedProvider = provider.Trim().ToLower();
                     switch (resolvedProvider)
                     {
                         case "mailgun":
                             var mailgunProviderId = _configuration["Providers:Email:Mailgun:Id"];
                             var mailgunSenderEmail = _configuration["Providers:Email:Mailgun:SenderEmail"];
                             var mailgunSenderName = _configuration["Providers:Email:Mailgun:SenderName"];
                             return (mailgunProviderId, mailgunSenderEmail, mailgunSenderName);
                         default:
                             return (null, null, null);
                     }
        }

        /// <summary>
        /// A new single-entry dictionary is built on each call, and a missing API key becomes an
        /// empty string rather than null.
        /// </summary>
        private Dictionary<string, string> BuildHeaders()
        {
            return new Dictionary<string, string>
            {
                ["x-api-key"] = _alratecX.ApiKey ?? "",
            };
        }
    }

}
