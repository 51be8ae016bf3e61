namespace Optimizador.Core.Models;

/// <summary>
/// Cleaning category risk levels, in ascending order like MaintenanceRisk.
/// </summary>
public enum CleanRisk
{
    Low,
    Medium,
    High
}
