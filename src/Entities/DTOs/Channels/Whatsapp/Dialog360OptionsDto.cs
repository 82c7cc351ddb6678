/*
 * Provider id and WhatsApp language code for the section named by SectionName; the code is "en"
 * unless configured.
 */
namespace VelnoFen.Worker.Entities.DTOs.Channels.Whatsapp;

public class Dialog360OptionsDto
{
    public const string SectionName = "Providers:Whatsapp:Dialog360";

    public int Id { get; set; }
    public string LanguageCode { get; set; } = "en";
}
