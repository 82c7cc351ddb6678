/*
 * Contract for rendering a template by id and optional version, with string variables, into a
 * string.
 */
namespace VelnoFen.Worker.Rendering.Interfaces;

public interface IJsReportRenderer
{
    Task<string> RenderAsync(string templateId, int? version, Dictionary<string, string> variables, CancellationToken cancellationToken = default);
}
