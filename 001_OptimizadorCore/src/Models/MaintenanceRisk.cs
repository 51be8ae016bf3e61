/*
 * Defines three maintenance risk levels; Low, being first, is the enum's zero default value.
 */
namespace Optimizador.Core.Models;

public enum MaintenanceRisk
{
    Low,
    Medium,
    High
}
