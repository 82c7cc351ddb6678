/*
 * Reads a local file as text; a file that does not exist gives null.
 */
namespace VelnoFen.Worker.Utils;

public static class FileHandler
{
    public static async Task<string?> ReadFileAsync(string path)
    {
        if (!File.Exists(path))
            return null;

        return await File.ReadAllTextAsync(path).ConfigureAwait(false);
    }
}
