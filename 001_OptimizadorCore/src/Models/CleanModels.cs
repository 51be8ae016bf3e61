/*
 * Plain data for a cleaning run: the catalog entry shown for a category, the request that picks
 * categories and options, the overall and per-category outcomes, and progress snapshots. None of
 * these types holds logic. Non-nullable strings start empty and lists start as new empty lists, so
 * readers never meet null in those members.
 */
namespace Optimizador.Core.Models;

/// <summary>Categoría de limpieza tal como la describe el archivo de reglas, sin medir.</summary>
public sealed class CleanCategoryInfo
{
    /// <summary>
    /// These five fields match CleanCategory from the rules one for one; its Targets list is left
    /// out.
    /// </summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public CleanRisk Risk { get; set; }
    public bool RequiresElevation { get; set; }
}

public sealed class CleanRequest
{
    public List<string> CategoryIds { get; set; } = new();
    public bool DryRun { get; set; }
    public bool CreateRestorePoint { get; set; }
    public int MinAgeDays { get; set; }
}

public sealed class CleanResult
{
    /// <summary>
    /// Init-only, so DryRun can be set only when the result is created; every other member stays
    /// settable.
    /// </summary>
    public bool DryRun { get; init; }
    public bool RestorePointCreated { get; set; }
    public string? RestorePointMessage { get; set; }
    public List<CleanCategoryResult> Categories { get; set; } = new();
    public long FreedBytes { get; set; }
    public int DeletedFiles { get; set; }
    public int FailedFiles { get; set; }
    public string? JournalPath { get; set; }
    public List<string> Errors { get; set; } = new();
}

public sealed class CleanCategoryResult
{
    public string CategoryId { get; set; } = "";
    public string Name { get; set; } = "";
    public long FreedBytes { get; set; }
    public int DeletedFiles { get; set; }
    public int FailedFiles { get; set; }
    public List<string> Errors { get; set; } = new();
}

/// <summary>
/// Stage is "counting", "restore", "clean" or "done".
/// </summary>
public sealed class CleanProgress
{
    public string Stage { get; set; } = "";
    public string? CategoryId { get; set; }
    public string? CategoryName { get; set; }
    public int Completed { get; set; }
    public int Total { get; set; }
    public int Percent { get; set; }
    public long FreedBytes { get; set; }
    public int DeletedFiles { get; set; }
    public string? CurrentPath { get; set; }
}
