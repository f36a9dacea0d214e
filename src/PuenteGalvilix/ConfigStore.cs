using System.Text.Json;

namespace PuenteGalvilix;

/// config.json y la carpeta de logs, en la carpeta del programa.
internal static class ConfigStore
{
    public static string Dir => AppDomain.CurrentDomain.BaseDirectory;
    public static string LogsDir => Path.Combine(Dir, "logs");
    private static string FilePath => Path.Combine(Dir, "config.json");

    /// Sin archivo o ilegible → valores por defecto.
    public static AppConfig Load()
    {
        try { return JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(FilePath)) ?? new AppConfig(); }
        catch { return new AppConfig(); }
    }

    public static void Save(AppConfig cfg)
        => File.WriteAllText(FilePath, JsonSerializer.Serialize(cfg, new JsonSerializerOptions { WriteIndented = true }));
}
