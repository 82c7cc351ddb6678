/*
 * Contract for fetching an e-mail attachment from a URL; a null result means none was produced.
 */
using VelnoFen.Worker.Entities.DTOs;

namespace VelnoFen.Worker.Attachments.Interfaces
{
    public interface IAttachmentDownloader
    {
        Task<EmailAttachmentDto?> DownloadAsync(string url, string filename, CancellationToken cancellationToken = default);
    }
}
