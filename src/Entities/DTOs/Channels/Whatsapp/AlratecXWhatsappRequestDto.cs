/*
 * Request body that pairs a provider id with a WhatsApp message.
 */
namespace VelnoFen.Worker.Entities.DTOs.Channels.Whatsapp;

public class AlratecXWhatsappRequestDto
{
    public int ProviderId { get; set; }
    public WhatsappMessageDataDto Data { get; set; }
}
