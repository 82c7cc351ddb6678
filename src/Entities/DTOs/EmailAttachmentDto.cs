/*
 * One email attachment, given as a file name paired with its content string.
 */
namespace VelnoFen.Worker.Entities.DTOs;

public class EmailAttachmentDto
{
    public string Filename { get; set; }
    public string Content { get; set; }
}
