/*
 * Lists and toggles the programs that start at sign-in, from the user and machine Run keys and
 * from the user and common Startup folders. GetItems first collects the live entries as enabled,
 * then adds everything found in the quarantine directory as disabled. SetEnabled moves one item
 * between its live place and its quarantine subfolder, writes a journal entry and returns the item
 * rebuilt in its new state. For a registry value the quarantine holds a JSON record of the item
 * and its value kind; for a folder entry it holds the file itself.
 */
using System.Text.Json;
using Microsoft.Win32;
using Optimizador.Core.Models;
using Optimizador.Core.Serialization;

namespace Optimizador.Core.Services;

/// <summary>
/// Programas de inicio de sesión: los valores de las claves Run y los archivos de las carpetas
/// Inicio. Deshabilitar uno lo aparta a la cuarentena, una subcarpeta por origen: el archivo
/// mismo, o un JSON con el valor del registro (su tipo y sus datos sin expandir).
/// </summary>
public sealed class StartupService
{
    /// <summary>
    /// The same subkey path serves HKCU and HKLM; Hive picks which one.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private readonly JournalService _journal;
    /// <summary>
    /// Root of the quarantine; each source gets a subfolder named after its enum member.
    /// </summary>
    private readonly string _quarantineDirectory;

    /// <summary>
    /// A null for either argument falls back to a new JournalService or to
    /// AppPaths.StartupQuarantineDirectory.
    /// </summary>
    public StartupService(JournalService? journal = null, string? quarantineDirectory = null)
    {
        _journal = journal ?? new JournalService();
        _quarantineDirectory = quarantineDirectory ?? AppPaths.StartupQuarantineDirectory;
    }

    public IReadOnlyList<StartupItem> GetItems()
    {
        var items = new List<StartupItem>();
        foreach (var source in Enum.GetValues<StartupSource>())
        {
            if (IsRegistry(source))
            {
                using var key = Hive(source).OpenSubKey(RunKey);
                // When the Run key is absent, the empty collection runs the loop zero times, so
                // key! below is only reached with an open key. A value whose data reads as null is
                // listed with an empty command.
                foreach (var name in key?.GetValueNames() ?? [])
                {
                    items.Add(Create(source, name, ReadValue(key!, name).Data ?? "", true));
                }
            }
            else if (Directory.Exists(Folder(source)))
            {
                foreach (var file in Directory.GetFiles(Folder(source)))
                {
                    var name = Path.GetFileName(file);
                    // desktop.ini is skipped; every other file in the folder, of any extension,
                    // counts as an entry.
                    if (!name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) items.Add(Create(source, name, file, true));
                }
            }
        }

        // Second pass: whatever sits in quarantine is reported as disabled. A registry record
        // carries its saved item, while a folder file is rebuilt with the command it would have
        // once it is moved back into the Startup folder.
        foreach (var source in Enum.GetValues<StartupSource>())
        {
            var directory = QuarantineFolder(source);
            if (!Directory.Exists(directory)) continue;
            foreach (var file in Directory.GetFiles(directory))
            {
                items.Add(IsRegistry(source)
                    ? ReadRecord(file).Item
                    : Create(source, Path.GetFileName(file), Path.Combine(Folder(source), Path.GetFileName(file)), false));
            }
        }

        return items;
    }

    public StartupItem SetEnabled(StartupItem item, bool enabled)
    {
        var source = item.Source;
        var quarantined = QuarantinePath(source, item.Key);
        // Only enabling needs the quarantine copy; disabling goes on to create that copy itself.
        if (enabled && !File.Exists(quarantined))
            throw new InvalidOperationException($"No se encontró la copia en cuarentena de {item.Name}.");

        string command;

        if (IsRegistry(source))
        {
            if (enabled)
            {
                var record = ReadRecord(quarantined);
                // CreateSubKey opens the Run key or creates it if it is missing. The value is
                // written with its saved kind, so an ExpandString comes back as ExpandString with
                // its raw text.
                using var key = Hive(source).CreateSubKey(RunKey);
                key.SetValue(item.Key, record.Item.Command, record.Kind);
                // The record is deleted only after SetValue succeeded; if writing throws, the item
                // stays in quarantine.
                File.Delete(quarantined);
                command = record.Item.Command;
            }
            else
            {
                using var key = Hive(source).OpenSubKey(RunKey, writable: true);
                // A missing Run key is treated like a missing value: both end in the exception
                // below.
                var (kind, data) = key is null ? (RegistryValueKind.None, null) : ReadValue(key, item.Key);
                if (data is null) throw new InvalidOperationException($"No se encontró {item.Name} en {Label(source)}.");
                Directory.CreateDirectory(QuarantineFolder(source));
                var record = new QuarantinedValue { Item = Create(source, item.Key, data, false), Kind = kind };
                // The record is written before DeleteValue, so the value leaves the registry only
                // once its copy is on disk.
                File.WriteAllText(quarantined, JsonSerializer.Serialize(record, JsonDefaults.Pretty));
                key!.DeleteValue(item.Key);
                command = data;
            }
        }
        else
        {
            // For folder sources the Key is the file name, so the reported command is the file's
            // full path in the Startup folder.
            command = Path.Combine(Folder(source), item.Key);
            if (enabled)
            {
                // Folder uses DoNotVerify, so the Startup folder may not exist; it is created
                // before the file moves back.
                Directory.CreateDirectory(Folder(source));
                File.Move(quarantined, command);
            }
            else
            {
                if (!File.Exists(command)) throw new InvalidOperationException($"No se encontró {item.Name} en {Label(source)}.");
                Directory.CreateDirectory(QuarantineFolder(source));
                File.Move(command, quarantined);
            }
        }

        // Journaled only after the move succeeded; any exception above leaves no entry.
        _journal.Append(new JournalEntry
        {
            Action = enabled ? JournalAction.StartupEnable : JournalAction.StartupDisable,
            Summary = (enabled ? "Inicio habilitado: " : "Inicio deshabilitado: ") + item.Name,
            Elevated = Elevation.IsElevated,
            User = Environment.UserName,
            Machine = Environment.MachineName,
            Details = new List<string> { $"{Label(source)}: {command}" }
        });
        return Create(source, item.Key, command, enabled);
    }

    /// <summary>
    /// Folder files lose their extension in Name, e.g. key "Tool.lnk" gives Name "Tool", while
    /// registry items keep the value name. Machine-wide sources are flagged as needing elevation.
    /// </summary>
    private static StartupItem Create(StartupSource source, string key, string command, bool enabled) => new()
    {
        Name = IsRegistry(source) ? key : Path.GetFileNameWithoutExtension(key),
        Key = key,
        Source = source,
        SourceLabel = Label(source),
        Command = command,
        RequiresElevation = source is StartupSource.MachineRun or StartupSource.MachineStartupFolder,
        Enabled = enabled
    };

    /// <summary>
    /// The default arm covers MachineStartupFolder.
    /// </summary>
    private static string Label(StartupSource source) => source switch
    {
        StartupSource.UserRun => "Registro (usuario)",
        StartupSource.MachineRun => "Registro (equipo)",
        StartupSource.UserStartupFolder => "Carpeta Inicio (usuario)",
        _ => "Carpeta Inicio (todos)"
    };

    private static bool IsRegistry(StartupSource source) => source is StartupSource.UserRun or StartupSource.MachineRun;

    /// <summary>
    /// Only called for registry sources, so any source other than UserRun here is MachineRun.
    /// </summary>
    private static RegistryKey Hive(StartupSource source) => source == StartupSource.UserRun ? Registry.CurrentUser : Registry.LocalMachine;

    /// <summary>
    /// UserStartupFolder maps to the user's Startup folder and every other source to CommonStartup.
    /// DoNotVerify returns the path even when the folder does not exist, which GetItems then
    /// checks.
    /// </summary>
    private static string Folder(StartupSource source) => Environment.GetFolderPath(
        source == StartupSource.UserStartupFolder ? Environment.SpecialFolder.Startup : Environment.SpecialFolder.CommonStartup,
        Environment.SpecialFolderOption.DoNotVerify);

    /// <summary>Unexpanded, so an ExpandString value goes back exactly as it was.</summary>
    private static (RegistryValueKind Kind, string? Data) ReadValue(RegistryKey key, string name)
        => (key.GetValueKind(name), key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString());

    /// <summary>
    /// For example, UserRun items go under the quarantine root's "UserRun" subfolder.
    /// </summary>
    private string QuarantineFolder(StartupSource source) => Path.Combine(_quarantineDirectory, source.ToString());

    /// <summary>A value name may hold characters a file name cannot, so it is escaped.</summary>
    private string QuarantinePath(StartupSource source, string key)
        => Path.Combine(QuarantineFolder(source), IsRegistry(source) ? Uri.EscapeDataString(key) + ".json" : key);

    /// <summary>
    /// A file that does not parse makes JsonException propagate out of GetItems or SetEnabled.
    /// </summary>
    private static QuarantinedValue ReadRecord(string path)
        => JsonSerializer.Deserialize<QuarantinedValue>(File.ReadAllText(path), JsonDefaults.Pretty)!;

    /// <summary>
    /// Disk form of a quarantined registry value: the item as it was listed, saved with Enabled
    /// false, plus the registry kind needed to write it back.
    /// </summary>
    private sealed class QuarantinedValue
    {
        public StartupItem Item { get; set; } = new();
        public RegistryValueKind Kind { get; set; }
    }
}
