/*
 * Shape of one journal line: when it happened, which kind of action, its counts, who ran it and
 * its detail strings.
 */
namespace Optimizador.Core.Models;

public enum JournalAction
{
    /// <summary>
    /// Written by name through JsonDefaults, so renaming a member makes older lines fail to parse,
    /// and JournalService.Read then skips them.
    /// </summary>
    Scan,
    Clean,
    StartupDisable,
    StartupEnable,
    RestorePoint,
    Report,
    Maintenance
}

/// <summary>Una línea del diario de acciones aplicadas.</summary>
public sealed class JournalEntry
{
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.Now;
    public JournalAction Action { get; set; }
    public string Summary { get; set; } = "";
    public long FreedBytes { get; set; }
    public int DeletedFiles { get; set; }
    public int FailedFiles { get; set; }
    public bool Elevated { get; set; }
    public string User { get; set; } = "";
    public string Machine { get; set; } = "";
    public List<string> Details { get; set; } = new();
}
