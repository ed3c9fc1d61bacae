using System.Globalization;
using System.Text.Json;

namespace GamblingBlocker.Core;

/// <summary>
/// Oberflächentexte je Sprache (eingebettete JSON-Dateien unter Strings/). Eine nicht
/// unterstützte Sprache und ein fehlender Text fallen auf Englisch zurück.
/// </summary>
public static class Localization
{
    private const string Fallback = "en";
    /// <summary>
    /// Tables already loaded, one per language. Access is guarded by locking this dictionary in
    /// Load.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Strings = new();

    public static readonly string[] SupportedLanguages = { "de", "en" };

    public static readonly IReadOnlyDictionary<string, string> LanguageNames = new Dictionary<string, string>
    {
        ["de"] = "Deutsch",
        ["en"] = "English",
    };

    /// <summary>
    /// Translate does not read this property. Callers that pass an explicit language, such as the
    /// block page, are unaffected by it.
    /// </summary>
    public static string CurrentLanguage { get; private set; } = Fallback;

    public static void Initialize() => SetLanguage(ReadEffectiveLanguage());

    /// <summary>
    /// Null or unsupported values become English and are never stored as given.
    /// </summary>
    public static void SetLanguage(string? language) =>
        CurrentLanguage = IsSupported(language) ? language! : Fallback;

    public static string T(string key, params object[] args) => Translate(CurrentLanguage, key, args);

    /// <summary>Gespeicherte Sprache aus der Konfiguration, sonst die Systemsprache.</summary>
    public static string ReadEffectiveLanguage()
    {
        string? saved = ConfigStore.Load().Language;
        // Reads config.json on every call, so a changed setting applies on the next call.
        return IsSupported(saved) ? saved! : DetectSystemLanguage();
    }

    public static string DetectSystemLanguage()
    {
        string code = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        return IsSupported(code) ? code : Fallback;
    }

    internal static string Translate(string language, string key, params object[] args)
    {
        // Lookup order is requested language, then English, then the key itself. A missing text
        // therefore shows its key instead of throwing.
        string text = Load(language).TryGetValue(key, out var found) || Load(Fallback).TryGetValue(key, out found)
            ? found
            : key;
        // Without arguments the text is returned unformatted. With arguments, it must be a valid
        // format string, or string.Format throws.
        return args.Length == 0 ? text : string.Format(text, args);
    }

    private static bool IsSupported(string? language) => Array.IndexOf(SupportedLanguages, language) >= 0;

    private static Dictionary<string, string> Load(string language)
    {
        lock (Strings)
        {
            if (!Strings.TryGetValue(language, out var table))
            {
                // The resource name joins the namespace, folder and file, for example
                // GamblingBlocker.Core.Strings.de.json.
                using var stream = typeof(Localization).Assembly.GetManifestResourceStream($"GamblingBlocker.Core.Strings.{language}.json");
                // A missing resource caches an empty table, so later lookups fall through to
                // English without trying the resource again.
                table = stream is null
                    ? new Dictionary<string, string>()
                    : JsonSerializer.Deserialize<Dictionary<string, string>>(new StreamReader(stream).ReadToEnd())!;
                Strings[language] = table;
            }
            return table;
        }
    }
}
