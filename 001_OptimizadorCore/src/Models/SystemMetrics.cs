/*
 * One snapshot of the machine: its name, OS, CPU, uptime and load, memory, and one entry per
 * drive.
 */
namespace Optimizador.Core.Models;

public sealed class SystemMetrics
{
    public string MachineName { get; set; } = "";
    public string OsName { get; set; } = "";
    public string CpuName { get; set; } = "";
    public long UptimeSeconds { get; set; }
    public double CpuUsagePercent { get; set; }
    /// <summary>
    /// Memory sizes are ulong while drive sizes are long, so arithmetic that mixes them needs an
    /// explicit conversion.
    /// </summary>
    public ulong TotalMemoryBytes { get; set; }
    public ulong AvailableMemoryBytes { get; set; }
    public double MemoryUsagePercent { get; set; }
    public List<DriveMetric> Drives { get; set; } = new();
}

public sealed class DriveMetric
{
    public string Name { get; set; } = "";
    public string? Label { get; set; }
    public long TotalBytes { get; set; }
    public long FreeBytes { get; set; }
    public double UsagePercent { get; set; }
}
