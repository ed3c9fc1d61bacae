using System.Text.Json;

namespace GamblingBlocker.Core;

/// <summary>Liest und schreibt die JSON-Dateien im Datenverzeichnis.</summary>
internal static class JsonFile
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>Fehlende oder unlesbare Datei: null.</summary>
    public static T? TryRead<T>(string path) where T : class
    {
        try
        {
            // Invalid JSON or a locked file is caught and read as null, exactly like a missing
            // file.
            return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static void Write<T>(string path, T value)
    {
        // Creates the data directory on the first write. The ! relies on every path having a
        // directory part.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The file is rewritten in place, so a TryRead running at the same moment can see partial
        // text and return null.
        File.WriteAllText(path, JsonSerializer.Serialize(value, Options));
    }
}
