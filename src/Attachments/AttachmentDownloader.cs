/*
 * Downloads a file by URL as a base64 e-mail attachment and refuses any URL that is not absolute
 * HTTPS on a configured host. There are three outcomes. A populated attachment is returned on
 * success. Null is returned for a refused, unavailable or oversized file.
 * UpstreamProviderException is thrown for server errors, rate limits, time-outs and transport
 * failures.
 */
using Microsoft.Extensions.Options;
using VelnoFen.Worker.Attachments.Interfaces;
using VelnoFen.Worker.Entities.DTOs;
using VelnoFen.Worker.Exceptions;
using Serilog;
using System.Net;

namespace VelnoFen.Worker.Attachments;

public class AttachmentDownloader : IAttachmentDownloader
{
    private readonly HttpClient _httpClient;
    private readonly AttachmentOptionsDto _options;
    private readonly ILogger _logger;

    public AttachmentDownloader(
        HttpClient httpClient,
        IOptions<AttachmentOptionsDto> options,
        ILogger logger)
    {
        _httpClient = httpClient;
        _options = options.Value;
        _logger = logger;
    }

    public async Task<EmailAttachmentDto?> DownloadAsync(
        string url,
        string filename,
        CancellationToken cancellationToken = default)
    {
        // SSRF Protection
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
          || uri.Scheme != Uri.UriSchemeHttps
          || !_options.AllowedHosts.Contains(uri.Host, StringComparer.OrdinalIgnoreCase))
        {
            // uri is null when the string did not parse, hence the null-conditional access in the
            // log.
            _logger.Warning($"AttachmentDownloader: URL is not HTTPS on an allowed host. Host={uri?.Host}");
            return null;
        }

        // Path.GetFileName drops any directory part, so "../docs/a.pdf" becomes "a.pdf". A blank
        // filename falls back to the last segment of the URL path.
        var name = Path.GetFileName(string.IsNullOrWhiteSpace(filename) ? uri.LocalPath : filename);
        // The product is computed in long, so large settings cannot overflow int; 5 gives
        // 5,242,880 bytes.
        var limit = _options.MaxSizeMb * 1024L * 1024L;

        // The linked source cancels on either the caller's token or the time-out. Both surface as
        // OperationCanceledException and are wrapped below.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(_options.TimeoutSeconds));

            // ResponseHeadersRead returns once headers arrive, so status and declared length are
            // checked before any body is buffered.
            using var response = await _httpClient
                .GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, timeoutCts.Token)
                .ConfigureAwait(false);

            // Codes 5xx, 408 and 429 throw, while other non-success codes such as 404 return null.
            if (IsTemporary(response.StatusCode))
            {
                throw new UpstreamProviderException(
                $"AttachmentDownloader: Download of {name} failed. StatusCode={(int)response.StatusCode}");
            }

            if (!response.IsSuccessStatusCode)
            {
                _logger.Warning($"AttachmentDownloader: {name} is not available. StatusCode={(int)response.StatusCode}");
                return null;
            }

            // A missing Content-Length compares as false, so the body is still read, with
            // ReadUpToAsync enforcing the cap.
            byte[]? bytes = response.Content.Headers.ContentLength > limit
              ? null
              : await ReadUpToAsync(response.Content, limit, timeoutCts.Token).ConfigureAwait(false);

            if (bytes is null)
            {
                _logger.Warning($"AttachmentDownloader: {name} is larger than {_options.MaxSizeMb} MB");
                return null;
            }

            return new EmailAttachmentDto
            {
                Filename = name,
                Content = Convert.ToBase64String(bytes),
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException)
        {
            throw new UpstreamProviderException(
                $"AttachmentDownloader: Download of {name} failed. {ex.Message}", ex);
        }
    }

    private static bool IsTemporary(HttpStatusCode statusCode)
    {
        return (int)statusCode >= 500
          || statusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests;
    }

    /// <summary>
    /// Copies the body in 81,920-byte chunks and returns null as soon as the next chunk would pass
    /// the limit, so a body of exactly the limit is kept. With limit 100, 90 bytes held and a
    /// 20-byte read, it returns null.
    /// </summary>
    private static async Task<byte[]?> ReadUpToAsync(HttpContent content, long limit, CancellationToken cancellationToken)
    {
        using var source = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var file = new MemoryStream();

        var buffer = new byte[81920];
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            if (file.Length + read > limit)
            {
                return null; // Excede MaxSizeMb
            }
            file.Write(buffer, 0, read);
        }

        return file.ToArray();
    }
}
