/*
 * Lists the maintenance actions taken from the engine catalog and runs one at a time through the
 * elevated broker. A run disables every action, connects, and calls "maintenance.run" with
 * progress routed to OnProgress. It then appends the result output and builds the status text, and
 * it re-enables the actions whatever happens. Console text accumulates in a StringBuilder capped
 * at 600 lines, and the whole text is copied into OutputText after each appended line.
 */
using System.Collections.ObjectModel;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using Optimizador.App.Services;
using Optimizador.Core.Models;
using Optimizador.Core.Services;

namespace Optimizador.App.ViewModels;

public partial class MaintenanceViewModel : ObservableObject
{
    public ObservableCollection<MaintenanceActionViewModel> Actions { get; } = new();

    [ObservableProperty] private string _statusText = "Elige una acción de mantenimiento. Se ejecutará con permisos elevados.";
    /// <summary>
    /// Because of NotifyPropertyChangedFor, any change to ErrorText also raises HasError.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasError))] private string? _errorText;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isIndeterminate;
    [ObservableProperty] private double _progressPercent;
    [ObservableProperty] private string _progressText = "";
    [ObservableProperty] private string _outputText = "";
    [ObservableProperty] private bool _canCancel;

    /// <summary>
    /// _lineCount mirrors the number of lines in _output, so the cap can be checked without
    /// rescanning the text.
    /// </summary>
    private readonly StringBuilder _output = new();
    private int _lineCount;

    public bool HasError => !string.IsNullOrWhiteSpace(ErrorText);

    public async Task LoadAsync()
    {
        // Loading happens once, so returning to this view does not duplicate the catalog.
        if (Actions.Count > 0)
        {
            return;
        }

        try
        {
            // El catálogo viene del motor, así que las acciones que se muestran
            // son las mismas que se pueden ejecutar.
            var service = new MaintenanceService(new JournalService());
            foreach (var info in service.GetActions())
            {
                Actions.Add(new MaintenanceActionViewModel(info));
            }

            StatusText = $"{Actions.Count} acciones disponibles.";
        }
        catch (Exception ex)
        {
            ErrorText = ex.Message;
            StatusText = "No se pudieron cargar las acciones.";
        }

        // Nothing else is awaited. This keeps the method asynchronous for its callers.
        await Task.CompletedTask;
    }

    /// <summary>
    /// The comparison ignores case, so "CLEAN" matches an action with Id "clean". Null is returned
    /// when nothing matches.
    /// </summary>
    public MaintenanceActionViewModel? Find(string id)
        => Actions.FirstOrDefault(a => a.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    public async Task RunAsync(MaintenanceActionViewModel action)
    {
        // Error, progress and console text are reset so nothing from a previous run lingers on
        // screen.
        ErrorText = null;
        IsBusy = true;
        IsIndeterminate = true;
        ProgressPercent = 0;
        ProgressText = "Ejecutando " + action.Name + "...";
        StatusText = action.Name;
        _output.Clear();
        _lineCount = 0;
        OutputText = "";
        // Disabling every action keeps a second run from starting while this one is busy.
        SetActionsEnabled(false);

        try
        {
            // A failed connection returns early, and the finally block still restores the
            // controls.
            if (!await AppServices.Broker.ConnectAsync())
            {
                ErrorText = AppServices.Broker.LastError ?? "No se pudo conectar con el servicio elevado.";
                StatusText = "Acción no ejecutada.";
                return;
            }

            // CanCancel is true only while the broker call is in flight, which is the window in
            // which Cancel acts.
            CanCancel = true;
            // Progress<T> captures the synchronization context when it is constructed, and reports
            // are delivered through that context.
            var progress = new Progress<MaintenanceProgress>(OnProgress);
            var result = await AppServices.Broker.CallWithProgressAsync<MaintenanceResult, MaintenanceProgress>(
                "maintenance.run",
                new MaintenanceRequest { ActionId = action.Id },
                progress);
            CanCancel = false;

            foreach (var line in result.Output)
            {
                AppendLine(line);
            }

            // Individual changes from the result are listed only for actions of kind "visual".
            if (result.Changes.Count > 0 && action.Kind == "visual")
            {
                foreach (var change in result.Changes)
                {
                    AppendLine("· " + change);
                }
            }

            // Cancellation is recognised by the word "cancelado" appearing anywhere in the
            // summary, in any letter case, rather than by a separate flag.
            var cancelled = result.Summary.Contains("cancelado", StringComparison.OrdinalIgnoreCase);
            ProgressPercent = result.Success ? 100 : 0;
            IsIndeterminate = false;
            ProgressText = cancelled ? "Cancelado por el usuario." : result.Summary;
            StatusText = cancelled
                ? $"{result.Name}: cancelado."
                : result.RebootRequired
                    ? $"{result.Name}: {result.Summary} Reinicia el equipo para completar los cambios."
                    : $"{result.Name}: {result.Summary}";

            // Cancelled runs raise no error. Other failures show up to three errors joined by " ·
            // ", or the summary when the error list is empty.
            if (!result.Success && !cancelled)
            {
                ErrorText = result.Errors.Count > 0 ? string.Join(" · ", result.Errors.Take(3)) : result.Summary;
            }
        }
        catch (Exception ex)
        {
            ErrorText = ex.Message;
            StatusText = "La acción falló.";
        }
        finally
        {
            CanCancel = false;
            IsIndeterminate = false;
            IsBusy = false;
            SetActionsEnabled(true);
        }
    }

    public void Cancel()
    {
        // Cancel is ignored unless a run is active and still cancellable. Clearing CanCancel below
        // means that a second press does nothing.
        if (!IsBusy || !CanCancel)
        {
            return;
        }

        CanCancel = false;
        ProgressText = "Cancelando...";
        // The send is not awaited. The outcome of the cancellation comes back through the result
        // of the running call.
        AppServices.Broker.SendCancelAsync("maintenance.cancel");
    }

    private void OnProgress(MaintenanceProgress progress)
    {
        // "start" puts the bar into indeterminate mode. "change" only adds a console line, and
        // "done" updates the text and, when present, the percent. Any other stage updates the
        // percent and appends its line.
        switch (progress.Stage)
        {
            case "start":
                ProgressText = progress.Message;
                IsIndeterminate = true;
                break;
            case "change":
                // Cambios individuales: se muestran en la consola sin mover la barra.
                if (!string.IsNullOrEmpty(progress.Line))
                {
                    AppendLine("· " + progress.Line);
                }
                break;
            case "done":
                ProgressText = progress.Message;
                if (progress.Percent.HasValue)
                {
                    ProgressPercent = progress.Percent.Value;
                    IsIndeterminate = false;
                }
                break;
            default:
                if (progress.Percent.HasValue)
                {
                    ProgressPercent = progress.Percent.Value;
                    IsIndeterminate = false;
                }
                if (!string.IsNullOrEmpty(progress.Line))
                {
                    // In other stages the message replaces the progress text only when a line came
                    // with it.
                    if (!string.IsNullOrEmpty(progress.Message))
                    {
                        ProgressText = progress.Message;
                    }
                    AppendLine(progress.Line);
                }
                break;
        }
    }

    private void AppendLine(string line)
    {
        _output.AppendLine(line);
        _lineCount++;
        // Past 600 lines, text up to and including the first '\n' is dropped. For example, the
        // 601st line removes the oldest one and the count returns to 600.
        if (_lineCount > 600)
        {
            var index = _output.ToString().IndexOf('\n');
            if (index >= 0)
            {
                _output.Remove(0, index + 1);
                _lineCount--;
            }
        }
        OutputText = _output.ToString();
    }

    private void SetActionsEnabled(bool enabled)
    {
        foreach (var action in Actions)
        {
            action.CanRun = enabled;
        }
    }
}

public partial class MaintenanceActionViewModel : ObservableObject
{
    public MaintenanceActionViewModel(MaintenanceActionInfo info)
    {
        Id = info.Id;
        Name = info.Name;
        Description = info.Description;
        Kind = info.Kind;
        Warning = info.Warning;
        // Every risk level other than Low or Medium is shown as high.
        RiskText = info.Risk switch
        {
            MaintenanceRisk.Low => "Riesgo bajo",
            MaintenanceRisk.Medium => "Riesgo medio",
            _ => "Riesgo alto",
        };
        ElevationText = info.RequiresElevation ? "Requiere administrador" : "Sin administrador";
        DurationText = info.EstimatedTime;
    }

    public string Id { get; }
    public string Name { get; }
    public string Description { get; }
    public string Kind { get; }
    public string? Warning { get; }
    public bool HasWarning => !string.IsNullOrWhiteSpace(Warning);
    public string RiskText { get; }
    public string ElevationText { get; }
    public string DurationText { get; }

    /// <summary>
    /// All actions start runnable, and SetActionsEnabled toggles them together.
    /// </summary>
    [ObservableProperty] private bool _canRun = true;
}
