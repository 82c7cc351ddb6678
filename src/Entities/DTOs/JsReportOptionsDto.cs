/*
 * Endpoint, key and request timeout for the jsreport API; the timeout is 120 seconds unless
 * configured.
 */
namespace VelnoFen.Worker.Entities.DTOs;

public class JsReportOptionsDto
{
    public const string SectionName = "JsReport";

    public string ApiUrl { get; set; }
    public string ApiKey { get; set; }
    public int TimeoutSeconds { get; set; } = 120;
}
