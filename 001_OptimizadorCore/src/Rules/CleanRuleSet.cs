using Optimizador.Core.Models;

namespace Optimizador.Core.Rules;

/// <summary>Contenido de Rules\rules.json: las categorías de limpieza y sus destinos.</summary>
public sealed class CleanRuleSet
{
    public List<CleanCategory> Categories { get; set; } = new();
}

public sealed class CleanCategory
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public CleanRisk Risk { get; set; }
    public bool RequiresElevation { get; set; }
    public List<CleanTarget> Targets { get; set; } = new();
}

public sealed class CleanTarget
{
    public CleanTargetKind Kind { get; set; }
    /// <summary>Carpeta, con %VARIABLES% y segmentos "*" permitidos.</summary>
    public string? Path { get; set; }
    /// <summary>Patrón de archivo de un destino FileGlob, p. ej. "thumbcache_*.db".</summary>
    public string? Pattern { get; set; }
    /// <summary>Nombres o rutas (con comodines) que nunca se tocan.</summary>
    public List<string> Exclude { get; set; } = new();
}

public enum CleanTargetKind
{
    RecycleBin,
    DirectoryContents,
    FileGlob
}
