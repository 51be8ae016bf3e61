using System;
using System.Collections.Generic;
using System.IO;

namespace Optimizador.Core.Services;

/// <summary>
/// Resuelve dónde vive <b>toda</b> la información que genera Optimizador: diario de todo lo
/// aplicado, cuarentena y escudo de arranque, registro técnico, copias de seguridad y las reglas.
///
/// CÓMO ALGO PUEDE SER "PORTABLE" Y GUARDAR DATOS:
///   Los DATOS no van en AppData por defecto, sino junto al programa: la carpeta <c>Data\</c>
///   de al lado del .exe (si hay marcador), o la que <c>OPTIMIZADOR_DATA</c> indica. Eso sí se
///   lleva de una máquina a otra.
///
///   Si no se puede escribir ahí (p. ej. Program Files sin privilegios) o no hay marcador, se usa
///   %LOCALAPPDATA%\Optimizador.
/// </summary>
public static class AppPaths
{
    /// <summary>Si existe este archivo junto al .exe (o un nivel más arriba), se usa la carpeta Data\ de al lado.</summary>
    private const string PortableMarker = "Optimizador.portable";

    static AppPaths()
    {
        RulesFile = Path.Combine(AppContext.BaseDirectory, "Rules", "rules.json");
        // Resolved once per process; changing the variable or the marker afterwards has no effect
        // until restart.
        var resolved = Resolve();
        Root = resolved.Root;
        IsPortable = resolved.IsPortable;
    }

    /// <summary>Raíz donde se guardan todos los datos de la aplicación.</summary>
    public static string Root { get; }

    /// <summary>Si los datos van junto al programa y, por tanto, se los puede llevar a otra máquina.</summary>
    public static bool IsPortable { get; }

    /// <summary>
    /// Derived on every read from Root, which never changes after startup.
    /// </summary>
    public static string JournalFile => Path.Combine(Root, "journal.jsonl");
    public static string QuarantineDirectory => Path.Combine(Root, "Quarantine");
    public static string StartupQuarantineDirectory => Path.Combine(QuarantineDirectory, "Startup");
    public static string BrokerLogFile => Path.Combine(Root, "broker.log");
    public static string VisualEffectsBackupFile => Path.Combine(Root, "visual-effects-backup.json");

    /// <summary>Archivo de reglas, en la carpeta Rules\ junto al programa.</summary>
    public static string RulesFile { get; }

    /// <summary>
    /// Parents are created before children; Quarantine must exist before Startup.
    /// </summary>
    public static void EnsureCreated()
    {
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(QuarantineDirectory);
        Directory.CreateDirectory(StartupQuarantineDirectory);
    }

    private static (string Root, bool IsPortable) Resolve()
    {
        // 1) La variable gana a todo: útil para probar sin ensuciar la carpeta de datos real.
        var env = Environment.GetEnvironmentVariable("OPTIMIZADOR_DATA");
        if (!string.IsNullOrWhiteSpace(env))
        {
            var envPath = Path.GetFullPath(env);
            // A variable pointing to an unwritable folder is ignored and resolution falls through
            // to the marker, not to an error.
            if (IsWritable(envPath)) return (envPath, true);
        }

        // 2) Junto al programa (el marcador y Data\ pueden estar junto al .exe o un nivel más arriba).
        var baseDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var candidates = new List<string> { baseDir };

        var parent = Directory.GetParent(baseDir);
        if (parent != null) candidates.Add(parent.FullName);

        foreach (var candidate in candidates)
        {
            // The program folder is checked before its parent, so a marker beside the .exe takes
            // priority.
            if (!File.Exists(Path.Combine(candidate, PortableMarker))) continue;
            var data = Path.Combine(candidate, "Data");
            if (IsWritable(data)) return (data, true);
        }

        // 3) Instalado sin más: lo normal en un PC cliente.
        return (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Optimizador"), false);
    }

    private static bool IsWritable(string directory)
    {
        try
        {
            Directory.CreateDirectory(directory);
            var probe = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
            // The probe name is a fresh GUID, so it cannot overwrite an existing file, and writing
            // it proves real write access, which checking that the folder exists would not.
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
