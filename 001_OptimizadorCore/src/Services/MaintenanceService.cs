/*
 * Lists five fixed Rendimiento actions and runs one by id. RunAsync looks the id up in a freshly
 * built catalog and reports "start". It then either hands a visual action to VisualEffectsService
 * and folds that service's changes and errors into the result, or starts sfc or DISM as a hidden
 * child process whose output lines become progress reports. A run that returns a result always
 * sends "done" and appends one journal entry; a cancelled run throws before either.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Optimizador.Core.Models;

namespace Optimizador.Core.Services;

/// <summary>
/// Catálogo y ejecución de las acciones de Rendimiento: efectos visuales (HKCU) y las herramientas
/// de reparación de Windows (sfc, DISM), cuya salida se envía línea a línea como progreso.
/// </summary>
public sealed class MaintenanceService
{
    /// <summary>A percentage in a tool's output line, e.g. "45.3%" (DISM) or "45%" (sfc).</summary>
    private static readonly Regex PercentPattern = new(@"(\d{1,3}(?:[.,]\d+)?)\s*%");

    private readonly JournalService _journal;
    /// <summary>
    /// One instance per service, shared by the three visual actions.
    /// </summary>
    private readonly VisualEffectsService _visualEffects = new();

    public MaintenanceService(JournalService journal) => _journal = journal;

    /// <summary>
    /// Builds a new list on every call, so callers can change what they get without affecting later
    /// lookups.
    /// </summary>
    public IReadOnlyList<MaintenanceActionInfo> GetActions() => new List<MaintenanceActionInfo>
    {
        new()
        {
            // These Ids are the keys that RunAsync's switch dispatches on; a new entry needs a
            // matching case there, otherwise its run returns Success false with an empty Summary.
            Id = "visual-performance",
            Name = "Efectos visuales: mejor rendimiento",
            Description = "Desactiva animaciones, sombras, transparencias y Aero Peek para que Windows responda más rápido. Guarda antes los valores actuales.",
            Kind = "visual",
            Risk = MaintenanceRisk.Low,
            EstimatedTime = "Unos segundos"
        },
        new()
        {
            Id = "visual-appearance",
            Name = "Efectos visuales: mejor apariencia",
            Description = "Activa todas las animaciones, sombras, transparencias y Aero Peek. Guarda antes los valores actuales.",
            Kind = "visual",
            Risk = MaintenanceRisk.Low,
            EstimatedTime = "Unos segundos"
        },
        new()
        {
            Id = "visual-restore",
            Name = "Efectos visuales: restaurar",
            Description = "Vuelve a poner los valores de efectos visuales guardados antes del primer cambio.",
            Kind = "visual",
            Risk = MaintenanceRisk.Low,
            EstimatedTime = "Unos segundos"
        },
        new()
        {
            Id = "sfc",
            Name = "Comprobar archivos del sistema (SFC)",
            Description = "Ejecuta sfc /scannow: revisa los archivos protegidos de Windows y repara los dañados.",
            Kind = "command",
            Warning = "Puede tardar bastante; no apagues el equipo mientras se ejecuta.",
            Risk = MaintenanceRisk.Low,
            RequiresElevation = true,
            EstimatedTime = "10-30 minutos"
        },
        new()
        {
            Id = "dism",
            Name = "Reparar la imagen de Windows (DISM)",
            Description = "Ejecuta DISM /Online /Cleanup-Image /RestoreHealth: repara el almacén de componentes de Windows, del que SFC toma los archivos buenos.",
            Kind = "command",
            Warning = "Descarga archivos de Windows Update y modifica el almacén de componentes; puede tardar mucho y pedir un reinicio.",
            Risk = MaintenanceRisk.Medium,
            RequiresElevation = true,
            EstimatedTime = "15-45 minutos"
        },
    };

    /// <summary>
    /// Throws OperationCanceledException when cancelled (a running tool is killed first); an
    /// unknown action id throws InvalidOperationException.
    /// </summary>
    public async Task<MaintenanceResult> RunAsync(MaintenanceRequest request, IProgress<MaintenanceProgress>? progress, CancellationToken cancellationToken)
    {
        // Case is ignored, so "SFC" finds "sfc"; the result then carries the catalog's own
        // spelling of the id.
        var action = GetActions().FirstOrDefault(a => a.Id.Equals(request.ActionId, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"Acción de mantenimiento desconocida: {request.ActionId}");
        // Checked after the lookup, so an unknown id throws InvalidOperationException even when
        // the run is already cancelled.
        cancellationToken.ThrowIfCancellationRequested();
        var result = new MaintenanceResult { ActionId = action.Id, Name = action.Name };
        progress?.Report(new MaintenanceProgress { Stage = "start", Message = $"Ejecutando {action.Name}..." });

        switch (action.Id)
        {
            case "visual-performance":
                ApplyVisual(result, _visualEffects.Apply(false), "Efectos visuales desactivados.");
                break;
            case "visual-appearance":
                ApplyVisual(result, _visualEffects.Apply(true), "Efectos visuales activados.");
                break;
            case "visual-restore":
                ApplyVisual(result, _visualEffects.Restore(), "Efectos visuales restaurados.");
                break;
            case "sfc":
                // sfc writes UTF-16 when its output is redirected.
                await RunToolAsync(result, "sfc.exe", "/scannow", Encoding.Unicode, progress, cancellationToken).ConfigureAwait(false);
                break;
            case "dism":
                await RunToolAsync(result, "dism.exe", "/Online /Cleanup-Image /RestoreHealth", null, progress, cancellationToken).ConfigureAwait(false);
                break;
        }

        // Percent is 100 only on success; a failed run reports null instead.
        progress?.Report(new MaintenanceProgress { Stage = "done", Message = result.Summary, Percent = result.Success ? 100 : null });
        // Reached only when nothing was thrown, so cancelled runs and unknown ids leave no journal
        // line; Details lists the changes first, then the errors.
        _journal.Append(new JournalEntry
        {
            Action = JournalAction.Maintenance,
            Summary = $"{action.Name}: {result.Summary}",
            Elevated = Elevation.IsElevated,
            User = Environment.UserName,
            Machine = Environment.MachineName,
            Details = result.Changes.Concat(result.Errors).ToList()
        });
        return result;
    }

    /// <summary>
    /// Copies the visual outcome into the result; success means no errors at all, even if some
    /// values changed.
    /// </summary>
    private static void ApplyVisual(MaintenanceResult result, VisualEffectsResult visual, string done)
    {
        result.Changes.AddRange(visual.Changes);
        result.Errors.AddRange(visual.Errors);
        // The backup line is added only when the file is actually on disk, with wording that says
        // whether an earlier backup was kept.
        if (visual.BackupPath is not null && File.Exists(visual.BackupPath))
        {
            result.Output.Add((visual.BackupReused ? "Se conserva la copia de seguridad existente: " : "Copia de seguridad: ") + visual.BackupPath);
        }

        result.Success = visual.Errors.Count == 0;
        // For example, 4 changed values and no errors give "Efectos visuales desactivados. 4
        // valores cambiados; ..."; when there are errors, only the first one appears in the
        // summary.
        result.Summary = result.Success
            ? $"{done} {visual.Changes.Count} valores cambiados; algunos se notan al volver a iniciar sesión."
            : "No se completó: " + visual.Errors[0];
    }

    /// <summary>
    /// Runs one tool to completion, streams its output as progress and sets Success, RebootRequired
    /// and Summary from the exit code; a null encoding keeps the default decoding.
    /// </summary>
    private static async Task RunToolAsync(MaintenanceResult result, string fileName, string arguments, Encoding? encoding,
        IProgress<MaintenanceProgress>? progress, CancellationToken cancellationToken)
    {
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = encoding,
                StandardErrorEncoding = encoding
            }
        };
        // Set from the output handlers and read only after the tool has exited.
        var rebootMentioned = false;
        DataReceivedEventHandler onLine = (_, e) =>
        {
            if (string.IsNullOrWhiteSpace(e.Data)) return;
            var line = e.Data.Trim();
            // "reinici" catches Spanish output such as reiniciar or reinicio, and "restart" the
            // English wording; either one marks the run as needing a reboot.
            if (line.Contains("reinici", StringComparison.OrdinalIgnoreCase) || line.Contains("restart", StringComparison.OrdinalIgnoreCase)) rebootMentioned = true;
            var match = PercentPattern.Match(line);
            // Takes the first percentage in the line: "45,3%" becomes "45.3", is parsed as 45.3
            // and truncated to 45.
            int? percent = match.Success ? (int)double.Parse(match.Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture) : null;
            progress?.Report(new MaintenanceProgress { Stage = "output", Message = line, Line = line, Percent = percent });
        };
        // The same handler serves both streams, so error lines also become progress and can also
        // flag a reboot.
        process.OutputDataReceived += onLine;
        process.ErrorDataReceived += onLine;

        try
        {
            process.Start();
        }
        catch (Win32Exception ex)
        {
            // A tool that cannot be started leaves Success false; RunAsync still sends "done" and
            // writes the journal entry.
            result.Errors.Add($"No se pudo iniciar {fileName}: {ex.Message}");
            result.Summary = $"No se pudo iniciar {fileName}.";
            return;
        }

        // No input is ever given, so a tool that asks a question (DISM's restart prompt) reads end of input.
        process.StandardInput.Close();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Kills the tool and any processes it started, then rethrows, so RunAsync stops before
            // its "done" report and journal entry.
            process.Kill(entireProcessTree: true);
            throw;
        }

        // 3010 is ERROR_SUCCESS_REBOOT_REQUIRED: done, pending a restart.
        result.Success = process.ExitCode is 0 or 3010;
        // Exit code 0 plus a line mentioning "restart" sets both Success and RebootRequired; exit
        // code 2 sets Success false and also adds the exit-code message to Errors.
        result.RebootRequired = process.ExitCode == 3010 || rebootMentioned;
        result.Summary = result.Success
            ? result.RebootRequired ? "Completado; hace falta reiniciar." : "Completado correctamente."
            : $"Terminó con el código de salida {process.ExitCode}.";
        if (!result.Success) result.Errors.Add(result.Summary);
    }
}
