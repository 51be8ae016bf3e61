/*
 * Gathers a system report on a worker thread, keeps it, and copies its sections into an observable
 * list. Save only works after a report has been generated.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Optimizador.App.Services;
using Optimizador.Core.Models;

namespace Optimizador.App.ViewModels;

public partial class ReportViewModel : ObservableObject
{
    /// <summary>
    /// This field holds the most recent report and is set only by GenerateAsync. Save reads it.
    /// </summary>
    private SystemReport? _report;

    public ObservableCollection<ReportSection> Sections { get; } = new();

    [ObservableProperty] private string _statusText = "Genera un reporte para ver el estado del equipo.";
    [ObservableProperty] private string? _savedPath;

    public async Task GenerateAsync()
    {
        StatusText = "Recopilando información del sistema...";
        var report = await Task.Run(() => AppServices.Reports.Generate());
        _report = report;

        // Each generation replaces the previous sections instead of adding to them.
        Sections.Clear();
        foreach (var section in _report.Sections)
        {
            Sections.Add(section);
        }

        StatusText = "Reporte generado el " + Format.DateTime(_report.GeneratedAt) + ".";
    }

    public string? Save()
    {
        // Null is returned when no report has been generated yet, and nothing is written.
        if (_report is null)
        {
            return null;
        }

        SavedPath = AppServices.Reports.Save(_report);
        StatusText = "Reporte guardado en " + SavedPath;
        return SavedPath;
    }
}
