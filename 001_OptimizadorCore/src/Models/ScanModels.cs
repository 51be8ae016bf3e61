/*
 * Data for measuring what a cleaning would free: the request, per-category totals with their
 * items, the overall totals and errors, and progress snapshots.
 */
namespace Optimizador.Core.Models;

/// <summary>Solicitud de escaneo: sin categorías se escanean todas.</summary>
public sealed class ScanRequest
{
    public List<string>? CategoryIds { get; set; }
    public int MinAgeDays { get; set; }
}

public sealed class ScanResult
{
    public List<CategoryScan> Categories { get; set; } = new();
    public long TotalBytes { get; set; }
    public int TotalFiles { get; set; }
    public List<string> Errors { get; set; } = new();
}

public sealed class CategoryScan
{
    public string CategoryId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public CleanRisk Risk { get; set; }
    public bool RequiresElevation { get; set; }
    public List<ScanItem> Items { get; set; } = new();
    public long SizeBytes { get; set; }
    public int FileCount { get; set; }
}

public sealed class ScanItem
{
    /// <summary>
    /// Each item repeats its category's id, so an item can still be attributed when it is taken out
    /// of its CategoryScan.
    /// </summary>
    public string CategoryId { get; set; } = "";
    public string Path { get; set; } = "";
    public long SizeBytes { get; set; }
    public int FileCount { get; set; }
    public bool IsDirectory { get; set; }
}

/// <summary>
/// Stage is "counting", "scan" or "done".
/// </summary>
public sealed class ScanProgress
{
    public string Stage { get; set; } = "";
    public string? CategoryId { get; set; }
    public string? CategoryName { get; set; }
    public int Completed { get; set; }
    public int Total { get; set; }
    public int Percent { get; set; }
    /// <summary>
    /// These counts are long, while ScanResult.TotalFiles and CategoryScan.FileCount are int, so
    /// moving a value from here into those needs an explicit conversion.
    /// </summary>
    public long FilesProcessed { get; set; }
    public long TotalFiles { get; set; }
    public long BytesFound { get; set; }
    public string? CurrentPath { get; set; }
}
