using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Optimizador.App.Services;
using Optimizador.Core.Models;

namespace Optimizador.App.ViewModels;

/// <summary>Página "Inicio": programas de arranque automático de Windows.</summary>
public partial class StartupViewModel : ObservableObject
{
    public ObservableCollection<StartupItemViewModel> Items { get; } = new();

    [ObservableProperty] private string _statusText = string.Empty;

    public async Task LoadAsync()
    {
        StatusText = "Leyendo elementos de inicio...";
        // Reading runs on a worker thread; the collection is only touched after the await, back on
        // the calling context.
        var items = await Task.Run(() => AppServices.LocalStartup.GetItems());
        Items.Clear();
        foreach (var item in items)
        {
            Items.Add(new StartupItemViewModel(item));
        }

        // Counts the row flags, not the service result, so it matches what the page shows.
        StatusText = $"{Items.Count} elementos · {Items.Count(i => i.IsEnabled)} habilitados";
    }

    /// <summary>Habilita o deshabilita un elemento. Los de administrador pasan por el broker.</summary>
    public async Task<(bool Success, string Message)> SetEnabledAsync(StartupItemViewModel item, bool enabled)
    {
        try
        {
            StartupItem updated;
            // Items needing admin go through the broker, which is connected on demand and may show
            // a UAC prompt.
            if (item.RequiresElevation)
            {
                if (!await AppServices.Broker.ConnectAsync())
                {
                    return (false, AppServices.Broker.LastError ?? "Se requieren permisos de administrador.");
                }

                updated = await AppServices.Broker.CallAsync<StartupItem>("startup.set",
                    new StartupSetRequest { Item = item.Model, Enabled = enabled });
            }
            else
            {
                updated = await Task.Run(() => AppServices.LocalStartup.SetEnabled(item.Model, enabled));
            }

            // Both model and row take the value the service returned, not the requested one, so
            // the row reflects the real outcome.
            item.Model.Enabled = updated.Enabled;
            item.IsEnabled = updated.Enabled;
            // The enabled count is recomputed after this row changes, so it includes the update.
            StatusText = $"{(updated.Enabled ? "Habilitado" : "Deshabilitado")}: {updated.Name} · {Items.Count(i => i.IsEnabled)} habilitados";
            return (true, StatusText);
        }
        catch (Exception ex)
        {
            StatusText = "No se pudo cambiar el estado: " + ex.Message;
            return (false, StatusText);
        }
    }
}

/// <summary>Fila mostrable de un elemento de inicio.</summary>
public sealed partial class StartupItemViewModel : ObservableObject
{
    public StartupItemViewModel(StartupItem model)
    {
        Model = model;
        IsEnabled = model.Enabled;
    }

    public StartupItem Model { get; }
    public string Name => Model.Name;
    public string SourceLabel => Model.SourceLabel;
    public string Command => Model.Command;

    /// <summary>Comando acortado para mostrar en una línea; el completo va en el tooltip.</summary>
    public string CommandShort => Model.Command.Length > 110
        ? Model.Command[..110] + "…"
        : Model.Command;

    public bool RequiresElevation => Model.RequiresElevation;
    public string ElevationText => Model.RequiresElevation ? "Requiere admin" : string.Empty;

    /// <summary>
    /// IsEnabled notifies the view, so the switch shows the state the service returned. IsUpdating
    /// is a plain setter that raises no change notification.
    /// </summary>
    [ObservableProperty] private bool _isEnabled;
    public bool IsUpdating { get; set; }
}
