/*
 * Wraps one category scan result as a bindable row for the cleanup list. The constructor copies
 * the scan's values once and precomputes their display strings, so every property except
 * IsSelected is fixed after construction.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Optimizador.App.Services;
using Optimizador.Core.Models;

namespace Optimizador.App.ViewModels;

/// <summary>Una categoría hija del módulo de limpieza con checkbox de selección.</summary>
public partial class CleanCategoryViewModel : ObservableObject
{
    /// <summary>
    /// The toolkit generates an IsSelected property with change notification from this field; it
    /// starts false, so a new row is unselected.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    public CleanCategoryViewModel(CategoryScan scan)
    {
        Id = scan.CategoryId;
        Name = scan.Name;
        Description = scan.Description;
        Risk = scan.Risk;
        RequiresElevation = scan.RequiresElevation;
        SizeBytes = scan.SizeBytes;
        FileCount = scan.FileCount;
        SizeText = Format.Bytes(scan.SizeBytes);
        // N0 adds culture-specific thousands separators, e.g. 1234 becomes "1,234 archivos" under
        // an English culture.
        CountText = $"{scan.FileCount:N0} archivos";
        // Any risk other than Low or Medium falls to the high-risk label.
        RiskText = scan.Risk switch
        {
            CleanRisk.Low => "Riesgo bajo",
            CleanRisk.Medium => "Riesgo medio",
            _ => "Riesgo alto",
        };
        ElevationText = scan.RequiresElevation ? "Requiere admin" : "";
    }

    public string Id { get; }
    public string Name { get; }
    public string Description { get; }
    public CleanRisk Risk { get; }
    public bool RequiresElevation { get; }
    public long SizeBytes { get; }
    public int FileCount { get; }
    public string SizeText { get; }
    public string CountText { get; }
    public string RiskText { get; }
    public string ElevationText { get; }
}
