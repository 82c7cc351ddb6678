/*
 * Builds the JSON body of a WhatsApp template message: the recipient, the template namespace and
 * name, the language, and components whose text parameters fill the template's variables. The
 * defaults produce a template-type message with one body component of text parameters.
 */
using Newtonsoft.Json;

namespace VelnoFen.Worker.Entities.DTOs.Channels.Whatsapp;

public class WhatsappMessageDataDto
{
    public string To { get; set; }
    public string Type { get; set; } = "template";

    /// <summary>
    /// Serialized under an explicit snake_case name; the other properties keep their C# names
    /// unless serializer settings change them.
    /// </summary>
    [JsonProperty("messaging_product")]
    public string MessagingProduct { get; set; } = "whatsapp";

    public WhatsappTemplateDto Template { get; set; }
}

public class WhatsappTemplateDto
{
    public string Namespace { get; set; }
    public string Name { get; set; }
    public WhatsappLanguageDto Language { get; set; }
    public List<WhatsappComponentDto> Components { get; set; } = new();
}

public class WhatsappLanguageDto
{
    public string Policy { get; set; } = "deterministic";
    public string Code { get; set; } = "en";
}

public class WhatsappComponentDto
{
    public string Type { get; set; } = "body";
    public List<WhatsappParameterDto> Parameters { get; set; } = new();
}

public class WhatsappParameterDto
{
    public string Type { get; set; } = "text";
    public string Text { get; set; }
}
