/*
 * Switches a fixed set of HKCU visual-effect values on or off and can put back their earlier
 * state. Before the first Apply, Apply records each value's kind, data and whether it existed into
 * a JSON backup file. Restore reads that file and writes back the values that existed, and deletes
 * those that didn't. Because Restore never deletes the backup, later Apply calls keep reusing the
 * first recorded state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Microsoft.Win32;
using Optimizador.Core.Serialization;

namespace Optimizador.Core.Services;

/// <summary>Respaldo editable de los valores de efectos visuales antes de aplicar ON/OFF.</summary>
public sealed class VisualEffectsBackupEntry
{
    public string Path { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Stores the RegistryValueKind name as text. Missing values default to String, and Restore
    /// ignores Kind for them.
    /// </summary>
    public string Kind { get; set; } = nameof(RegistryValueKind.String);
    public bool Existed { get; set; }
    /// <summary>
    /// Holds the value converted with invariant culture, so a DWORD of 2 is stored as "2". It is
    /// null when the value didn't exist.
    /// </summary>
    public string? Data { get; set; }
}

public sealed class VisualEffectsBackup
{
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;
    public List<VisualEffectsBackupEntry> Entries { get; set; } = new();
}

public sealed class VisualEffectsResult
{
    public List<string> Changes { get; set; } = new();
    public List<string> Errors { get; set; } = new();
    public string? BackupPath { get; set; }
    /// <summary>
    /// True when a backup file was already present and was left untouched on this run.
    /// </summary>
    public bool BackupReused { get; set; }
}

/// <summary>
/// Turns the usual HKCU visual-effect values on or off, after saving their prior state to
/// AppPaths.VisualEffectsBackupFile, and puts the saved state back.
/// </summary>
public sealed class VisualEffectsService
{
    /// <summary>
    /// The single list that both the backup and the writes iterate. Kind decides whether a number
    /// is written as a DWORD or as digit text.
    /// </summary>
    private static readonly (string Path, string Name, RegistryValueKind Kind)[] Values =
    {
        (@"Software\Microsoft\Windows\CurrentVersion\Explorer\VisualEffects", "VisualFXSetting", RegistryValueKind.DWord),
        (@"Control Panel\Desktop", "DragFullWindows", RegistryValueKind.String),
        (@"Control Panel\Desktop\WindowMetrics", "MinAnimate", RegistryValueKind.String),
        (@"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "TaskbarAnimations", RegistryValueKind.DWord),
        (@"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "ListviewAlphaSelect", RegistryValueKind.DWord),
        (@"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "ListviewShadow", RegistryValueKind.DWord),
        (@"Software\Microsoft\Windows\DWM", "EnableAeroPeek", RegistryValueKind.DWord),
    };

    /// <summary>
    /// An existing backup is kept as it is, so repeated runs never overwrite the user's original values.
    /// </summary>
    public VisualEffectsResult Apply(bool enabled)
    {
        var result = new VisualEffectsResult { BackupPath = AppPaths.VisualEffectsBackupFile };
        result.BackupReused = File.Exists(result.BackupPath);
        if (!result.BackupReused)
        {
            var backup = new VisualEffectsBackup();
            foreach (var (path, name, _) in Values)
            {
                using var key = Registry.CurrentUser.OpenSubKey(path);
                // DoNotExpandEnvironmentNames keeps expandable strings in their raw form, so the
                // backup holds the text as stored.
                var data = key?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                backup.Entries.Add(new VisualEffectsBackupEntry
                {
                    Path = path,
                    Name = name,
                    Kind = data is null ? nameof(RegistryValueKind.String) : key!.GetValueKind(name).ToString(),
                    Existed = data is not null,
                    Data = data is null ? null : Convert.ToString(data, CultureInfo.InvariantCulture)
                });
            }

            AppPaths.EnsureCreated();
            File.WriteAllText(result.BackupPath, JsonSerializer.Serialize(backup, JsonDefaults.Pretty));
        }

        foreach (var (path, name, kind) in Values)
        {
            // VisualFXSetting: 1 = best appearance, 2 = best performance; the others are plain on/off.
            var number = name == "VisualFXSetting" ? (enabled ? 1 : 2) : (enabled ? 1 : 0);
            object data = kind == RegistryValueKind.DWord ? number : number.ToString(CultureInfo.InvariantCulture);
            // Each write failure is recorded in Errors and the loop continues, so a partial apply
            // is possible.
            Write(result, path, name, kind, data);
        }

        return result;
    }

    public VisualEffectsResult Restore()
    {
        var result = new VisualEffectsResult { BackupPath = AppPaths.VisualEffectsBackupFile };
        if (!File.Exists(result.BackupPath))
        {
            result.Errors.Add("No hay copia de seguridad de los efectos visuales que restaurar.");
            return result;
        }

        // Throws if the file can't be read or parsed.
        var backup = JsonSerializer.Deserialize<VisualEffectsBackup>(File.ReadAllText(result.BackupPath), JsonDefaults.Pretty)!;
        foreach (var entry in backup.Entries)
        {
            // Values that existed are written back with their saved kind. DWord data is parsed to
            // int, QWord data to long, and anything else is written as the saved text.
            if (entry.Existed)
            {
                var kind = Enum.Parse<RegistryValueKind>(entry.Kind);
                object data = kind switch
                {
                    RegistryValueKind.DWord => int.Parse(entry.Data!, CultureInfo.InvariantCulture),
                    RegistryValueKind.QWord => long.Parse(entry.Data!, CultureInfo.InvariantCulture),
                    _ => entry.Data ?? ""
                };
                Write(result, entry.Path, entry.Name, kind, data);
                continue;
            }

            // Values that were absent at backup time are deleted if they exist now. A missing key
            // or value means there is nothing to undo, so nothing is reported.
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(entry.Path, writable: true);
                if (key?.GetValue(entry.Name) is null) continue;
                key.DeleteValue(entry.Name);
                result.Changes.Add($@"HKCU\{entry.Path}\{entry.Name} eliminado");
            }
            catch (Exception ex)
            {
                result.Errors.Add($@"HKCU\{entry.Path}\{entry.Name}: {ex.Message}");
            }
        }

        return result;
    }

    /// <summary>
    /// CreateSubKey opens the key for writing and creates it if absent. Each attempt adds one line
    /// to either Changes or Errors.
    /// </summary>
    private static void Write(VisualEffectsResult result, string path, string name, RegistryValueKind kind, object data)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(path);
            key.SetValue(name, data, kind);
            result.Changes.Add($@"HKCU\{path}\{name} = {data}");
        }
        catch (Exception ex)
        {
            result.Errors.Add($@"HKCU\{path}\{name}: {ex.Message}");
        }
    }
}
