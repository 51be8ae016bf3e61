namespace Optimizador.Core.Models;

/// <summary>
/// A sign-in program. Source and Key identify it across the pipe and never change when it is
/// switched on or off.
/// </summary>
public sealed class StartupItem
{
    public string Name { get; set; } = "";
    /// <summary>The Run value's name, or the Startup folder file's name.</summary>
    public string Key { get; set; } = "";
    public StartupSource Source { get; set; }
    public string SourceLabel { get; set; } = "";
    public string Command { get; set; } = "";
    public bool RequiresElevation { get; set; }
    public bool Enabled { get; set; }
}

public sealed class StartupSetRequest
{
    public StartupItem Item { get; set; } = new();
    public bool Enabled { get; set; }
}
