/*
 * A system report made of titled sections of label and value strings, together with the request
 * and result of generating it.
 */
namespace Optimizador.Core.Models;

public sealed class SystemReport
{
    /// <summary>
    /// Defaults to the local time at construction, so a report carries its creation time unless it
    /// is set otherwise.
    /// </summary>
    public DateTimeOffset GeneratedAt { get; set; } = DateTimeOffset.Now;
    public string MachineName { get; set; } = "";
    public string UserName { get; set; } = "";
    public List<ReportSection> Sections { get; set; } = new();
}

public sealed class ReportSection
{
    public string Title { get; set; } = "";
    public List<ReportFact> Facts { get; set; } = new();
}

public sealed class ReportFact
{
    public string Label { get; set; } = "";
    public string Value { get; set; } = "";
}

public sealed class ReportRequest
{
    public bool SaveToDesktop { get; set; }
}

public sealed class ReportResult
{
    public SystemReport Report { get; set; } = new();
    public string? SavedPath { get; set; }
}
