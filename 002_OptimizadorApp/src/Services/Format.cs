/*
 * Turns raw values into short Spanish display strings: byte counts, uptime seconds, local
 * timestamps and journal action names.
 */
using Optimizador.Core.Models;

namespace Optimizador.App.Services;

public static class Format
{
    /// <summary>
    /// Units step by 1024 and show at most two decimals in the current culture, so 1536 gives 1.5
    /// KB and 1023 stays 1023 B; negative values fall through to B.
    /// </summary>
    public static string Bytes(long bytes)
    {
        if (bytes >= 1024L * 1024 * 1024)
        {
            return $"{bytes / (1024.0 * 1024 * 1024):0.##} GB";
        }

        if (bytes >= 1024L * 1024)
        {
            return $"{bytes / (1024.0 * 1024):0.##} MB";
        }

        if (bytes >= 1024)
        {
            return $"{bytes / 1024.0:0.##} KB";
        }

        return $"{bytes} B";
    }

    /// <summary>
    /// Values above long.MaxValue are clamped before the cast so they cannot wrap to negative
    /// numbers.
    /// </summary>
    public static string Bytes(ulong bytes) => Bytes((long)Math.Min(bytes, long.MaxValue));

    /// <summary>
    /// Whole days are shown and minutes are dropped beyond a day, so 90061 s gives 1 d 1 h, and
    /// anything under a minute shows 0 min.
    /// </summary>
    public static string Uptime(long seconds)
    {
        TimeSpan span = TimeSpan.FromSeconds(seconds);
        if (span.TotalDays >= 1)
        {
            return $"{(int)span.TotalDays} d {span.Hours} h";
        }

        if (span.TotalHours >= 1)
        {
            return $"{span.Hours} h {span.Minutes} min";
        }

        return $"{span.Minutes} min";
    }

    /// <summary>
    /// Converts the value to the machine's local time zone before formatting it day-first.
    /// </summary>
    public static string DateTime(DateTimeOffset value) => value.LocalDateTime.ToString("dd/MM/yyyy HH:mm");

    /// <summary>
    /// Values not listed fall back to the enum member's name.
    /// </summary>
    public static string JournalAction(JournalAction action)
    {
        return action switch
        {
            Optimizador.Core.Models.JournalAction.Scan => "Escaneo",
            Optimizador.Core.Models.JournalAction.Clean => "Limpieza",
            Optimizador.Core.Models.JournalAction.StartupDisable => "Inicio deshabilitado",
            Optimizador.Core.Models.JournalAction.StartupEnable => "Inicio habilitado",
            Optimizador.Core.Models.JournalAction.RestorePoint => "Punto de restauración",
            Optimizador.Core.Models.JournalAction.Report => "Reporte",
            Optimizador.Core.Models.JournalAction.Maintenance => "Mantenimiento",
            _ => action.ToString()
        };
    }
}
