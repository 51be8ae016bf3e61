using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Microsoft.Win32;

namespace Optimizador.Core.Services;

/// <summary>Respaldo editable de los valores de efectos visuales antes de aplicar ON/OFF.</summary>
public sealed class VisualEffectsBackupEntry
{
    public string Path { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Kind holds a RegistryValueKind name, String by default.
    /// </summary>
    public string Kind { get; set; } = nameof(RegistryValueKind.String);
    /// <summary>
    /// False means the value was absent before the change.
    /// </summary>
    public bool Existed { get; set; }
    public string? Data { get; set; }
}

public sealed class VisualEffectsBackup
{
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;
    public List<VisualEffectsBackupEntry> Entries { get; set; } = new();
}

public sealed class VisualEffectsResult
{
    public List<string> Changes { get; set; } = new();
    public List<string> Errors { get; set; } = new();
    public string? BackupPath { get; set; }
    public bool BackupReused { get; set; }
}
