using System.IO;
using System.Text.Json;
using Optimizador.Core.Serialization;
using Optimizador.Core.Services;

namespace Optimizador.App.Services;

/// <summary>Preferencias persistidas (tema, valores por defecto). JSON en el directorio de datos.</summary>
public sealed class AppSettingsData
{
    /// <summary>system | light | dark</summary>
    public string Theme { get; set; } = "dark";

    /// <summary>Edad mínima (días) por defecto del Limpiador. 0 = todo.</summary>
    public int DefaultMinAgeDays { get; set; } = 7;
}

public static class AppSettings
{
    /// <summary>
    /// The path is fixed when the class first loads, using AppPaths.Root at that moment.
    /// </summary>
    private static readonly string FilePath = Path.Combine(AppPaths.Root, "settings.json");
    /// <summary>
    /// Loaded once on first access; later edits to the file on disk are not picked up.
    /// </summary>
    private static AppSettingsData _current = Load();

    /// <summary>Notifica cada guardado de las preferencias.</summary>
    public static event Action? Changed;

    public static AppSettingsData Current => _current;

    public static string SettingsPath => FilePath;

    /// <summary>
    /// Write errors are swallowed, so callers cannot tell whether the file was saved.
    /// </summary>
    public static void Save()
    {
        try
        {
            AppPaths.EnsureCreated();
            File.WriteAllText(FilePath, JsonSerializer.Serialize(_current, JsonDefaults.Pretty));
        }
        catch
        {
            // best effort
        }

        // Fires even when the write failed, because the in-memory values already changed.
        Changed?.Invoke();
    }

    private static AppSettingsData Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // A file containing only "null" deserializes to null and falls back to defaults.
                return JsonSerializer.Deserialize<AppSettingsData>(File.ReadAllText(FilePath), JsonDefaults.Pretty)
                       ?? new AppSettingsData();
            }
        }
        catch
        {
        }

        // A missing, unreadable or invalid file gives the defaults: dark theme and 7 days.
        return new AppSettingsData();
    }
}
