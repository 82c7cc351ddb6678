/*
 * Replaces each {{key}} placeholder in a text with the value of that key.
 */
namespace VelnoFen.Worker.Utils;

public static class TemplateRenderer
{
    public static string ReplaceTemplateVariables(string text, Dictionary<string, string>? variables)
    {
        if (variables is null)
            return text;

        foreach (var (key, value) in variables)
            text = text.Replace("{{" + key + "}}", value);

        return text;
    }
}
