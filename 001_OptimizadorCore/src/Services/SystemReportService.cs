/*
 * Produces a readable system report: OS, processor, memory, disks, GPUs, largest processes and
 * running automatic services. The data comes from WMI queries, DriveInfo and the process list.
 * Generate fills a SystemReport by running each section builder in a fixed order. Each builder
 * catches its own failures and records the exception message as an "Error" fact, so one failing
 * query doesn't stop the rest. ToPlainText renders the sections as fixed-width text, and Save
 * writes that text to a timestamped file on the desktop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using Optimizador.Core.Models;

namespace Optimizador.Core.Services;

public sealed class SystemReportService
{
    /// <summary>
    /// The sections appear in the output in the order they are added here.
    /// </summary>
    public SystemReport Generate()
    {
        var report = new SystemReport
        {
            MachineName = Environment.MachineName,
            UserName = Environment.UserName
        };

        AddSystemSection(report);
        AddProcessorSection(report);
        AddMemorySection(report);
        AddDiskSection(report);
        AddGraphicsSection(report);
        AddProcessSection(report);
        AddServicesSection(report);
        return report;
    }

    /// <summary>
    /// Generates a fresh report and saves it, returning the full path of the written file.
    /// </summary>
    public string SaveToDesktop()
    {
        var report = Generate();
        return Save(report);
    }

    public string Save(SystemReport report)
    {
        // The name has one-second resolution, so two saves within the same second target the same
        // path, and WriteAllText overwrites it.
        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            $"Reporte_Optimizador_{DateTime.Now:yyyyMMdd_HHmmss}.txt");

        // Uses UTF-8 without a byte order mark, so the accented labels survive and the file starts
        // directly with text.
        File.WriteAllText(path, ToPlainText(report), new UTF8Encoding(false));
        return path;
    }

    /// <summary>
    /// Each section becomes an uppercase title, a fixed 27-dash underline regardless of title
    /// length, and one "Label: Value" line per fact. The date comes from report.GeneratedAt, not
    /// the current time.
    /// </summary>
    public static string ToPlainText(SystemReport report)
    {
        var sb = new StringBuilder();
        sb.AppendLine(new string('=', 60));
        sb.AppendLine("  REPORTE DEL SISTEMA - Optimizador");
        sb.AppendLine($"  Fecha: {report.GeneratedAt:dd/MM/yyyy HH:mm:ss}");
        sb.AppendLine($"  Equipo: {report.MachineName}  Usuario: {report.UserName}");
        sb.AppendLine(new string('=', 60));

        foreach (var section in report.Sections)
        {
            sb.AppendLine();
            sb.AppendLine($"  {section.Title.ToUpperInvariant()}");
            sb.AppendLine("  " + new string('-', 27));
            foreach (var fact in section.Facts)
            {
                sb.AppendLine($"  {fact.Label}: {fact.Value}");
            }
        }

        sb.AppendLine();
        sb.AppendLine(new string('=', 60));
        sb.AppendLine("  FIN DEL REPORTE");
        sb.AppendLine(new string('=', 60));
        return sb.ToString();
    }

    /// <summary>
    /// Reads only the first Win32_OperatingSystem row.
    /// </summary>
    private static void AddSystemSection(SystemReport report)
    {
        var section = new ReportSection { Title = "Sistema operativo" };
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Caption, Version, BuildNumber, OSArchitecture, LastBootUpTime FROM Win32_OperatingSystem");
            using var results = searcher.Get();
            var os = results.Cast<ManagementObject>().FirstOrDefault();
            if (os != null)
            {
                section.Facts.Add(new ReportFact { Label = "SO", Value = Text(os["Caption"]) });
                section.Facts.Add(new ReportFact { Label = "Versión", Value = Text(os["Version"]) });
                section.Facts.Add(new ReportFact { Label = "Build", Value = Text(os["BuildNumber"]) });
                section.Facts.Add(new ReportFact { Label = "Arquitectura", Value = Text(os["OSArchitecture"]) });
                var lastBoot = Text(os["LastBootUpTime"]);
                // LastBootUpTime is a WMI datetime string. If conversion fails, only the two
                // boot-related facts are dropped.
                if (!string.IsNullOrWhiteSpace(lastBoot))
                {
                    try
                    {
                        var boot = ManagementDateTimeConverter.ToDateTime(lastBoot);
                        section.Facts.Add(new ReportFact { Label = "Último inicio", Value = boot.ToString("dd/MM/yyyy HH:mm:ss") });
                        // For example, a boot 1 day, 3 h and 20 min ago prints "1 d 3 h 20 min".
                        section.Facts.Add(new ReportFact { Label = "Tiempo encendido", Value = FormatUptime(DateTime.Now - boot) });
                    }
                    catch { }
                }
            }
        }
        catch (Exception ex)
        {
            section.Facts.Add(new ReportFact { Label = "Error", Value = ex.Message });
        }

        // These two facts are added after the try block, so they appear even when the WMI query
        // failed.
        section.Facts.Add(new ReportFact { Label = "Equipo", Value = report.MachineName });
        section.Facts.Add(new ReportFact { Label = "Usuario", Value = report.UserName });
        report.Sections.Add(section);
    }

    private static void AddProcessorSection(SystemReport report)
    {
        var section = new ReportSection { Title = "Procesador" };
        try
        {
            // Reads only the first Win32_Processor row. An empty MaxClockSpeed or LoadPercentage
            // still gets its unit suffix, as " MHz" or " %".
            using var searcher = new ManagementObjectSearcher("SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed, LoadPercentage FROM Win32_Processor");
            using var results = searcher.Get();
            var cpu = results.Cast<ManagementObject>().FirstOrDefault();
            if (cpu != null)
            {
                section.Facts.Add(new ReportFact { Label = "Modelo", Value = Text(cpu["Name"]) });
                section.Facts.Add(new ReportFact { Label = "Núcleos físicos", Value = Text(cpu["NumberOfCores"]) });
                section.Facts.Add(new ReportFact { Label = "Núcleos lógicos", Value = Text(cpu["NumberOfLogicalProcessors"]) });
                section.Facts.Add(new ReportFact { Label = "Velocidad", Value = Text(cpu["MaxClockSpeed"]) + " MHz" });
                section.Facts.Add(new ReportFact { Label = "Uso actual", Value = Text(cpu["LoadPercentage"]) + " %" });
            }
        }
        catch (Exception ex)
        {
            section.Facts.Add(new ReportFact { Label = "Error", Value = ex.Message });
        }

        report.Sections.Add(section);
    }

    private static void AddMemorySection(SystemReport report)
    {
        var section = new ReportSection { Title = "Memoria RAM" };
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem");
            using var results = searcher.Get();
            var os = results.Cast<ManagementObject>().FirstOrDefault();
            if (os != null)
            {
                // WMI reports these two values in kilobytes, hence the multiplication by 1024. A
                // null gives 0, and Percentage then prints "0".
                var total = Convert.ToInt64(os["TotalVisibleMemorySize"] ?? 0) * 1024;
                var free = Convert.ToInt64(os["FreePhysicalMemory"] ?? 0) * 1024;
                var used = total - free;
                section.Facts.Add(new ReportFact { Label = "Total", Value = FormatBytes(total) });
                section.Facts.Add(new ReportFact { Label = "En uso", Value = $"{FormatBytes(used)} ({Percentage(used, total)} %)" });
                section.Facts.Add(new ReportFact { Label = "Libre", Value = FormatBytes(free) });
            }
        }
        catch (Exception ex)
        {
            section.Facts.Add(new ReportFact { Label = "Error", Value = ex.Message });
        }

        report.Sections.Add(section);
    }

    /// <summary>
    /// Unlike the other sections, a drive that throws is skipped silently with no "Error" fact. The
    /// section can therefore end up with no facts.
    /// </summary>
    private static void AddDiskSection(SystemReport report)
    {
        var section = new ReportSection { Title = "Discos" };
        foreach (var drive in DriveInfo.GetDrives())
        {
            if (drive.DriveType != DriveType.Fixed || !drive.IsReady)
            {
                continue;
            }

            try
            {
                var total = drive.TotalSize;
                var free = drive.AvailableFreeSpace;
                var used = total - free;
                // The label is "C:\" alone when there is no volume name, or "C:\ (Data)" when
                // there is one.
                var label = string.IsNullOrWhiteSpace(drive.VolumeLabel) ? drive.Name : $"{drive.Name} ({drive.VolumeLabel})";
                section.Facts.Add(new ReportFact
                {
                    Label = label,
                    Value = $"{FormatBytes(used)} usados de {FormatBytes(total)} ({Percentage(used, total)} %), {FormatBytes(free)} libres"
                });
            }
            catch
            {
                // Unidad no disponible
            }
        }

        report.Sections.Add(section);
    }

    private static void AddGraphicsSection(SystemReport report)
    {
        var section = new ReportSection { Title = "Tarjeta gráfica" };
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Name, AdapterRAM, DriverVersion FROM Win32_VideoController");
            using var results = searcher.Get();
            foreach (var gpu in results.Cast<ManagementObject>())
            {
                var name = Text(gpu["Name"]);
                // Adapters with an empty name, or whose name contains "Microsoft" in any case, are
                // left out of the report.
                if (string.IsNullOrWhiteSpace(name) || name.Contains("Microsoft", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // A missing AdapterRAM value is shown as "0 B".
                var ram = gpu["AdapterRAM"] == null ? 0L : Convert.ToInt64(gpu["AdapterRAM"]);
                section.Facts.Add(new ReportFact { Label = "Modelo", Value = name });
                section.Facts.Add(new ReportFact { Label = "VRAM", Value = FormatBytes(ram) });
                section.Facts.Add(new ReportFact { Label = "Driver", Value = Text(gpu["DriverVersion"]) });
            }
        }
        catch (Exception ex)
        {
            section.Facts.Add(new ReportFact { Label = "Error", Value = ex.Message });
        }

        // Adds a placeholder only when no adapter was listed and no error was recorded.
        if (section.Facts.Count == 0)
        {
            section.Facts.Add(new ReportFact { Label = "GPU", Value = "No detectada" });
        }

        report.Sections.Add(section);
    }

    private static void AddProcessSection(SystemReport report)
    {
        var section = new ReportSection { Title = "Top 10 procesos por memoria" };
        try
        {
            // Reading WorkingSet64 can throw for some processes. Those are mapped to null and
            // filtered out before taking the ten largest working sets.
            foreach (var item in Process.GetProcesses()
                         .Select(p =>
                         {
                             try { return new { p.ProcessName, Memory = p.WorkingSet64 }; }
                             catch { return null; }
                         })
                         .Where(p => p != null)
                         .OrderByDescending(p => p!.Memory)
                         .Take(10))
            {
                section.Facts.Add(new ReportFact { Label = item!.ProcessName, Value = FormatBytes(item.Memory) });
            }
        }
        catch (Exception ex)
        {
            section.Facts.Add(new ReportFact { Label = "Error", Value = ex.Message });
        }

        report.Sections.Add(section);
    }

    private static void AddServicesSection(SystemReport report)
    {
        var section = new ReportSection { Title = "Servicios automáticos en ejecución" };
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT DisplayName FROM Win32_Service WHERE StartMode='Auto' AND State='Running'");
            using var results = searcher.Get();
            var names = results.Cast<ManagementObject>()
                .Select(s => Text(s["DisplayName"]))
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .OrderBy(s => s, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            // The total counts every matching service, while at most 20 are listed, in
            // case-insensitive alphabetical order. Total can therefore exceed the number of
            // "Servicio" lines.
            section.Facts.Add(new ReportFact { Label = "Total", Value = names.Count.ToString() });
            foreach (var name in names.Take(20))
            {
                section.Facts.Add(new ReportFact { Label = "Servicio", Value = name });
            }
        }
        catch (Exception ex)
        {
            section.Facts.Add(new ReportFact { Label = "Error", Value = ex.Message });
        }

        report.Sections.Add(section);
    }

    /// <summary>
    /// Turns a WMI property into trimmed text, with null becoming "".
    /// </summary>
    private static string Text(object? value) => value?.ToString()?.Trim() ?? "";

    /// <summary>
    /// For example, 3 of 8 gives "37.5", 1 of 2 gives "50" because "0.#" hides a zero decimal, and
    /// a zero or negative total gives "0".
    /// </summary>
    private static string Percentage(long part, long total)
    {
        if (total <= 0)
        {
            return "0";
        }

        return Math.Round(part * 100.0 / total, 1).ToString("0.#");
    }

    /// <summary>
    /// Seconds are ignored. For example, 45 min 50 s prints "45 min", and anything under a minute
    /// prints "0 min".
    /// </summary>
    private static string FormatUptime(TimeSpan span)
    {
        if (span.TotalDays >= 1)
        {
            return $"{(int)span.TotalDays} d {span.Hours} h {span.Minutes} min";
        }

        if (span.TotalHours >= 1)
        {
            return $"{span.Hours} h {span.Minutes} min";
        }

        return $"{span.Minutes} min";
    }

    /// <summary>
    /// Uses binary units and at most two decimals, written with the current culture's separator.
    /// For example, 1536 gives "1.5 KB" and 3221225472 gives "3 GB". Values below 1024, including
    /// zero, print as plain bytes.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        const long gb = 1024L * 1024 * 1024;
        const long mb = 1024L * 1024;
        const long kb = 1024L;
        if (bytes >= gb)
        {
            return $"{bytes / (double)gb:0.##} GB";
        }

        if (bytes >= mb)
        {
            return $"{bytes / (double)mb:0.##} MB";
        }

        if (bytes >= kb)
        {
            return $"{bytes / (double)kb:0.##} KB";
        }

        return $"{bytes} B";
    }
}
