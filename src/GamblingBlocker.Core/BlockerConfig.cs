namespace GamblingBlocker.Core;

/// <summary>
/// Stored in config.json as a number, because no enum converter is configured. Reordering or
/// inserting members changes the meaning of saved files and of IPC messages.
/// </summary>
public enum LockMode
{
    None,
    Password,
    Permanent,
}

/// <summary>Gespeicherte Einstellungen (config.json), geschrieben nur vom Hauptdienst.</summary>
public class BlockerConfig
{
    /// <summary>null = automatisch (Systemsprache).</summary>
    public string? Language { get; set; }
    public LockMode LockMode { get; set; }
    public string? TrustedContactEmail { get; set; }
    /// <summary>PBKDF2-Hash des Passworts und sein Salz (Base64), nie das Passwort selbst.</summary>
    public string? PasswordHash { get; set; }
    public string? PasswordSalt { get; set; }
    /// <summary>
    /// PipeServer adds these entries already trimmed and lowercased.
    /// </summary>
    public List<string> CustomDomains { get; set; } = new();
}

public static class ConfigStore
{
    /// <summary>Fehlende oder unlesbare Datei: Standardwerte.</summary>
    public static BlockerConfig Load() => JsonFile.TryRead<BlockerConfig>(Paths.ConfigFile) ?? new BlockerConfig();

    public static void Save(BlockerConfig config) => JsonFile.Write(Paths.ConfigFile, config);
}
