using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Optimizador.App.Services;
using Optimizador.Core.Models;

namespace Optimizador.App.ViewModels;

public partial class CleanViewModel : ObservableObject
{
    [ObservableProperty] private string _statusText = "Escanea para ver qué se puede liberar. Nada se borra hasta que confirmes.";
    [ObservableProperty] private string _selectedText = "0 B seleccionados";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))] private string? _errorText;
    [ObservableProperty] private bool _hasScanned;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isCounting;
    [ObservableProperty] private double _progressPercent;
    [ObservableProperty] private string _progressText = "";
    [ObservableProperty] private string _progressDetail = "";

    /// <summary>Días mínimos que un archivo debe llevar sin usarse para considerarse temporal. El valor por
    /// defecto se elige en Configuración; aquí se puede ajustar antes de cada escaneo.</summary>
    [ObservableProperty] private int _minAgeDays = AppSettings.Current.DefaultMinAgeDays;

    public ObservableCollection<CleanCategoryViewModel> Categories { get; } = new();

    public bool HasError => !string.IsNullOrWhiteSpace(ErrorText);

    /// <summary>Mide cuánto ocupan las categorías y cuenta los archivos, sin borrar nada.</summary>
    /// <remarks>
    /// El escaneo puede recorrer muchos archivos. El motor informa cada categoría por la tubería, y aquí se
    /// pinta como porcentaje y texto visibles.
    /// </remarks>
    public async Task ScanAsync()
    {
        ErrorText = null;
        IsBusy = true;
        IsCounting = true;
        ProgressPercent = 0;
        ProgressText = "Conectando con el servicio elevado...";
        ProgressDetail = "";
        StatusText = "Preparando el análisis...";
        try
        {
            var connected = await AppServices.Broker.ConnectAsync();
            // The early return still passes through finally, which clears IsBusy and IsCounting.
            // The previous category list is left untouched.
            if (!connected)
            {
                ErrorText = AppServices.Broker.LastError ?? "No se pudo conectar con el servicio elevado.";
                StatusText = "Escaneo no disponible.";
                return;
            }

            // Progress<T> captures the synchronization context it is created on, so OnScanProgress
            // runs on the UI thread and can set bound properties directly. It must be created
            // here, not inside a Task.Run.
            var progress = new Progress<ScanProgress>(OnScanProgress);
            var request = new ScanRequest { MinAgeDays = MinAgeDays };
            var result = await AppServices.Broker.CallWithProgressAsync<ScanResult, ScanProgress>("scan", request, progress);
            // The list is only cleared once the scan call has returned. If that call throws, the
            // exception reaches the caller and the previous results stay visible.
            Categories.Clear();
            foreach (var cat in result.Categories)
            {
                var vm = new CleanCategoryViewModel(cat);
                // The handler is attached before the preselection below, so each preselected
                // category already updates SelectedText.
                vm.PropertyChanged += (_, args) =>
                {
                    if (args.PropertyName == nameof(CleanCategoryViewModel.IsSelected))
                    {
                        Recalculate();
                    }
                };

                // Only low-risk categories that actually hold bytes start selected. Empty or
                // riskier ones are left for the user to choose.
                vm.IsSelected = cat.Risk == CleanRisk.Low && cat.SizeBytes > 0;
                Categories.Add(vm);
            }

            HasScanned = true;
            // This covers the case where no category was preselected, since no IsSelected change
            // fired the handler then.
            Recalculate();
            StatusText = $"Escaneo completado: {Format.Bytes(result.TotalBytes)} en {result.TotalFiles:N0} archivos.";
        }
        finally
        {
            IsBusy = false;
            IsCounting = false;
        }
    }

    /// <summary>
    /// Pinta el avance del escaneo. Durante el conteo se muestra como "indeterminado": WinUI anima la barra en
    /// vaivén y deja de mentir con un porcentaje que todavía no se puede calcular.
    /// </summary>
    private void OnScanProgress(ScanProgress progress)
    {
        // Any stage other than "counting" is drawn as a determinate percentage.
        IsCounting = progress.Stage == "counting";
        ProgressPercent = progress.Percent;
        if (progress.Stage == "counting")
        {
            ProgressText = progress.CategoryName is null
                ? "Contando archivos..."
                : "Contando archivos de " + progress.CategoryName + "...";
            ProgressDetail = "Calculando cuántos archivos hay en cada categoría.";
        }
        else
        {
            ProgressText = string.IsNullOrEmpty(progress.CategoryName)
                ? $"Analizando... {progress.Percent}%"
                : $"Analizando {progress.CategoryName} ({progress.Completed + 1}/{progress.Total}) · {progress.Percent}%";
            ProgressDetail = $"{progress.FilesProcessed:N0} de {progress.TotalFiles:N0} archivos · {Format.Bytes(progress.BytesFound)}";
            if (!string.IsNullOrEmpty(progress.CurrentPath))
            {
                ProgressDetail += " · " + progress.CurrentPath;
            }
        }
    }

    /// <summary>Vacía las categorías seleccionadas (opcionalmente tras crear un punto de restauración).</summary>
    /// <remarks>
    /// Igual que al escanear, la limpieza avanza en fases (crear punto de restauración, contar las categorías que
    /// toca, y solo entonces borrar). Por eso el progreso se muestra también como "indeterminado" durante el
    /// conteo: WinUI anima la barra en vaivén y deja de mentir con un porcentaje que todavía no puede calcularse,
    /// y el texto dice en qué fase se está en vez de quedarse en "Limpiando...".
    /// </remarks>
    public async Task<CleanResult?> CleanAsync(IReadOnlyList<string> categoryIds, bool createRestorePoint, int minAgeDays)
    {
        // This returns before touching IsBusy or the progress fields, so nothing needs resetting.
        if (categoryIds.Count == 0)
        {
            ErrorText = "Selecciona al menos una categoría.";
            return null;
        }

        ErrorText = null;
        IsBusy = true;
        IsCounting = true;
        ProgressPercent = 0;
        ProgressText = "Preparando la limpieza...";
        ProgressDetail = "";
        StatusText = createRestorePoint ? "Creando punto de restauración y limpiando..." : "Limpiando...";
        try
        {
            var request = new CleanRequest
            {
                CategoryIds = categoryIds.ToList(),
                CreateRestorePoint = createRestorePoint,
                MinAgeDays = minAgeDays,
            };

            var progress = new Progress<CleanProgress>(OnCleanProgress);
            var result = await AppServices.Broker.CallWithProgressAsync<CleanResult, CleanProgress>("clean", request, progress);
            StatusText = $"Limpieza completada: {Format.Bytes(result.FreedBytes)} liberados.";
            if (result.Errors.Count > 0)
            {
                // Only the first three errors are shown. The full list stays in the returned
                // result.
                ErrorText = string.Join(" · ", result.Errors.Take(3));
            }

            return result;
        }
        finally
        {
            IsBusy = false;
            IsCounting = false;
        }
    }

    /// <summary>
    /// Pinta el avance de la limpieza. Las etapas "counting" y "restore" se muestran como indeterminadas (barra
    /// en vaivén), porque durante ellas todavía no se ha borrado nada y no hay un porcentaje honesto que dar; el
    /// borrado sí avanza como porcentaje.
    /// </summary>
    private void OnCleanProgress(CleanProgress progress)
    {
        // The stage names must match what the engine sends. An unknown stage falls to the default
        // branch and is shown as deletion progress.
        IsCounting = progress.Stage is "counting" or "restore";
        ProgressPercent = progress.Percent;
        switch (progress.Stage)
        {
            case "restore":
                ProgressText = "Creando punto de restauración...";
                ProgressDetail = "Windows puede tardar unos segundos.";
                break;
            case "counting":
                ProgressText = progress.CategoryName is null
                    ? "Contando archivos a limpiar..."
                    : "Contando archivos de " + progress.CategoryName + "...";
                ProgressDetail = "Calculando el trabajo pendiente.";
                break;
            default:
                ProgressText = string.IsNullOrEmpty(progress.CategoryName)
                    ? $"Limpiando... {progress.Percent}%"
                    : $"Limpiando {progress.CategoryName} ({progress.Completed + 1}/{progress.Total}) · {progress.Percent}%";
                ProgressDetail = $"{Format.Bytes(progress.FreedBytes)} liberados · {progress.DeletedFiles:N0} archivos";
                if (!string.IsNullOrEmpty(progress.CurrentPath))
                {
                    ProgressDetail += " · " + progress.CurrentPath;
                }
                break;
        }
    }

    public void Recalculate()
    {
        // The total counts each selected category's SizeBytes from the last scan, not what a later
        // clean will actually free.
        var selected = Categories.Where(c => c.IsSelected).ToList();
        var totalSelected = selected.Sum(c => c.SizeBytes);
        SelectedText = $"{Format.Bytes(totalSelected)} seleccionados · {selected.Count} categorías";
    }
}
