/*
 * Collects a snapshot of system metrics from Win32 calls, the registry and DriveInfo: machine and
 * OS name, CPU model, uptime, CPU load, physical memory and fixed-drive usage. CPU load is
 * computed from the change in GetSystemTimes counters between two samples, and the previous sample
 * is kept in fields guarded by a lock. Because of this, each call measures load over the interval
 * since the previous call. Only the first call also sleeps briefly to get a baseline.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Optimizador.Core.Models;

namespace Optimizador.Core.Services;

/// <summary>
/// One instance should be reused across calls, because its stored sample is what makes the CPU
/// figure span the time since the last call.
/// </summary>
public sealed class SystemMetricsService
{
    /// <summary>
    /// Guards the previous-sample fields so that concurrent GetMetrics calls don't mix one call's
    /// counters with another's.
    /// </summary>
    private readonly object _gate = new object();
    /// <summary>
    /// Raw 64-bit counters from the last successful GetSystemTimes call, used as the baseline for
    /// the next delta.
    /// </summary>
    private ulong _previousIdle;
    private ulong _previousKernel;
    private ulong _previousUser;
    private bool _hasPreviousSample;

    /// <summary>Lee CPU, memoria, discos fijos, SO y CPU en una sola pasada.</summary>
    public SystemMetrics GetMetrics()
    {
        var metrics = new SystemMetrics
        {
            MachineName = Environment.MachineName,
            OsName = GetOsName(),
            CpuName = GetCpuName(),
            UptimeSeconds = (long)(GetTickCount64() / 1000UL)
        };

        lock (_gate)
        {
            // On the first call there is no baseline, so one is taken here. The 120 ms sleep gives
            // the second sample below a real interval, so the first result isn't empty.
            if (!_hasPreviousSample && GetSystemTimes(out var firstIdle, out var firstKernel, out var firstUser))
            {
                _previousIdle = firstIdle.ToUInt64();
                _previousKernel = firstKernel.ToUInt64();
                _previousUser = firstUser.ToUInt64();
                _hasPreviousSample = true;
                System.Threading.Thread.Sleep(120);
            }

            if (GetSystemTimes(out var idle, out var kernel, out var user))
            {
                var idleValue = idle.ToUInt64();
                var kernelValue = kernel.ToUInt64();
                var userValue = user.ToUInt64();
                // A failed first read leaves _hasPreviousSample false, so no percentage is set.
                // CpuUsagePercent then keeps its default, and this sample becomes the baseline.
                if (_hasPreviousSample)
                {
                    var idleDelta = idleValue - _previousIdle;
                    var kernelDelta = kernelValue - _previousKernel;
                    var userDelta = userValue - _previousUser;
                    // Kernel time returned by GetSystemTimes includes idle time, so kernel plus
                    // user is all elapsed CPU time and subtracting idle leaves the busy part. For
                    // example, idle 600, kernel 800 and user 200 give a total of 1000, busy 400,
                    // and 40 %.
                    var total = kernelDelta + userDelta;
                    if (total > 0)
                    {
                        metrics.CpuUsagePercent = Math.Clamp((total - idleDelta) * 100.0 / total, 0, 100);
                    }
                }

                // The current counters become the baseline even when total was zero, so the next
                // call measures only from here.
                _previousIdle = idleValue;
                _previousKernel = kernelValue;
                _previousUser = userValue;
                _hasPreviousSample = true;
            }
        }

        // GlobalMemoryStatusEx requires dwLength to hold the struct size before the call.
        var memory = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        if (GlobalMemoryStatusEx(ref memory))
        {
            metrics.TotalMemoryBytes = memory.ullTotalPhys;
            metrics.AvailableMemoryBytes = memory.ullAvailPhys;
            if (memory.ullTotalPhys > 0)
            {
                // For example, 16 GiB total with 4 GiB available gives (12/16)·100 = 75.0, rounded
                // to one decimal.
                metrics.MemoryUsagePercent = Math.Round((memory.ullTotalPhys - memory.ullAvailPhys) * 100.0 / memory.ullTotalPhys, 1);
            }
        }

        foreach (var drive in GetDrives())
        {
            metrics.Drives.Add(drive);
        }

        return metrics;
    }

    /// <summary>
    /// Yields only fixed, ready drives whose size can be read. A drive that throws while being
    /// queried is skipped instead of ending the loop.
    /// </summary>
    private static IEnumerable<DriveMetric> GetDrives()
    {
        foreach (var drive in DriveInfo.GetDrives())
        {
            if (drive.DriveType != DriveType.Fixed || !drive.IsReady)
            {
                continue;
            }

            long total;
            long free;
            try
            {
                total = drive.TotalSize;
                free = drive.AvailableFreeSpace;
            }
            catch
            {
                continue;
            }

            if (total <= 0)
            {
                continue;
            }

            // A failing or blank volume label is reported as null instead of aborting the drive.
            string? label = null;
            try { label = drive.VolumeLabel; } catch { }

            yield return new DriveMetric
            {
                Name = drive.Name.TrimEnd('\\'),
                Label = string.IsNullOrWhiteSpace(label) ? null : label,
                TotalBytes = total,
                FreeBytes = free,
                UsagePercent = Math.Round((total - free) * 100.0 / total, 1)
            };
        }
    }

    /// <summary>
    /// Builds a name such as "Windows 11 Pro 23H2 (build 22631)" from the ProductName,
    /// DisplayVersion and CurrentBuildNumber registry values. It falls back to
    /// Environment.OSVersion on any exception.
    /// </summary>
    private static string GetOsName()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            var name = key?.GetValue("ProductName")?.ToString() ?? "Windows";
            var display = key?.GetValue("DisplayVersion")?.ToString();
            var build = key?.GetValue("CurrentBuildNumber")?.ToString();
            // Builds 22000 and above get "Windows 10" in the product name replaced with "Windows
            // 11". Lower or unparsable builds keep the name unchanged.
            if (int.TryParse(build, out var buildNumber) && buildNumber >= 22000)
            {
                name = name.Replace("Windows 10", "Windows 11", StringComparison.OrdinalIgnoreCase);
            }

            var add = string.IsNullOrWhiteSpace(display) ? "" : " " + display;
            var build2 = string.IsNullOrWhiteSpace(build) ? "" : " (build " + build + ")";
            return (name + add + build2).Trim();
        }
        catch
        {
            return Environment.OSVersion.VersionString;
        }
    }

    private static string GetCpuName()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            // Reads only the first processor entry. A missing key or value gives the fixed
            // fallback text.
            return key?.GetValue("ProcessorNameString")?.ToString()?.Trim() ?? "CPU desconocida";
        }
        catch
        {
            return "CPU desconocida";
        }
    }

    private struct FILETIME
    {
        public uint Low;
        public uint High;
        /// <summary>
        /// Joins the two 32-bit halves into one 64-bit count of 100-ns ticks. For example, High 1
        /// and Low 5 give 4294967301.
        /// </summary>
        public readonly ulong ToUInt64() => ((ulong)High << 32) | Low;
    }

    /// <summary>
    /// The field order follows the native MEMORYSTATUSEX layout, which GlobalMemoryStatusEx fills
    /// in place.
    /// </summary>
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out FILETIME idleTime, out FILETIME kernelTime, out FILETIME userTime);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

    [DllImport("kernel32.dll")]
    private static extern ulong GetTickCount64();
}
