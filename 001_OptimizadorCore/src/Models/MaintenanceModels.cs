/*
 * Data for the Rendimiento actions: the catalog entries that MaintenanceService.GetActions builds,
 * the request naming one by Id, its result, and progress reports sent while it runs.
 */
namespace Optimizador.Core.Models;

public sealed class MaintenanceActionInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>"visual" or "command".</summary>
    public string Kind { get; set; } = "";
    public string? Warning { get; set; }
    public MaintenanceRisk Risk { get; set; }
    public bool RequiresElevation { get; set; }
    public string EstimatedTime { get; set; } = "";
}

public sealed class MaintenanceRequest
{
    /// <summary>
    /// Matched against MaintenanceActionInfo.Id ignoring case; an unknown value makes RunAsync
    /// throw.
    /// </summary>
    public string ActionId { get; set; } = "";
}

public sealed class MaintenanceResult
{
    public string ActionId { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Success { get; set; }
    public string Summary { get; set; } = "";
    public List<string> Output { get; set; } = new();
    public List<string> Changes { get; set; } = new();
    public List<string> Errors { get; set; } = new();
    /// <summary>
    /// Only the sfc and DISM runs set this: on exit code 3010, or when an output line mentions a
    /// restart.
    /// </summary>
    public bool RebootRequired { get; set; }
}

/// <summary>
/// Stage is "start", "change", "done", or anything else for an output line.
/// </summary>
public sealed class MaintenanceProgress
{
    public string Stage { get; set; } = "";
    public string Message { get; set; } = "";
    public string? Line { get; set; }
    /// <summary>
    /// Null when a line carries no percentage, and on the "done" report of a failed run.
    /// </summary>
    public int? Percent { get; set; }
}
