/*
 * Gathers system metrics and the five most recent journal entries on worker threads, then copies
 * them into bindable text and percentage properties for the dashboard view. RefreshAsync reads the
 * metrics first, then the journal. ConnectAsync lets the view ask the elevated broker to connect
 * on demand, and BrokerText shows the request before and the outcome after.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Optimizador.App.Services;

namespace Optimizador.App.ViewModels;

public partial class DashboardViewModel : ObservableObject
{
    [ObservableProperty] private string _osText = "Windows";
    [ObservableProperty] private string _machineText = "";
    [ObservableProperty] private string _cpuText = "—";
    [ObservableProperty] private double _cpuUsage;
    [ObservableProperty] private string _ramText = "—";
    [ObservableProperty] private double _ramUsage;
    [ObservableProperty] private string _diskText = "—";
    [ObservableProperty] private double _diskUsage;
    [ObservableProperty] private string _uptimeText = "—";
    [ObservableProperty] private string _brokerText = "Modo limitado (sin permisos elevados)";

    public ObservableCollection<JournalRow> RecentJournal { get; } = new();

    public async Task RefreshAsync()
    {
        // Las métricas se recopilan fuera del hilo de UI.
        var info = await System.Threading.Tasks.Task.Run(() => AppServices.Metrics.GetMetrics());

        OsText = info.OsName;
        MachineText = info.MachineName + " · " + info.CpuName;

        CpuUsage = info.CpuUsagePercent;
        CpuText = $"{info.CpuUsagePercent:0.0} %";

        // Used memory is total minus available: for example, 16 GiB total and 6 GiB available
        // gives 10 GiB used.
        var usedRam = info.TotalMemoryBytes - info.AvailableMemoryBytes;
        RamUsage = info.MemoryUsagePercent;
        RamText = Format.Bytes(usedRam) + " / " + Format.Bytes(info.TotalMemoryBytes);

        // Only the first drive in the list is shown. With no drives, DiskUsage and DiskText keep
        // their previous values, which start as 0 and "—".
        var disk = info.Drives.FirstOrDefault();
        if (disk is not null)
        {
            DiskUsage = disk.UsagePercent;
            DiskText = Format.Bytes(disk.FreeBytes) + " libres de " + Format.Bytes(disk.TotalBytes);
        }

        UptimeText = Format.Uptime(info.UptimeSeconds);

        BrokerText = AppServices.Broker.IsConnected
            ? "Conectado con permisos de administrador"
            : "Modo limitado (sin permisos elevados)";

        // El diario tampoco se lee por el hilo de UI.
        var recent = await System.Threading.Tasks.Task.Run(() => AppServices.Journal.Read(5));
        // The await resumes on the caller's context, so when this is called from the UI thread the
        // bound collection is rebuilt there. It is cleared first so it holds only the latest read.
        RecentJournal.Clear();
        foreach (var entry in recent)
        {
            RecentJournal.Add(JournalRow.From(entry));
        }
    }

    /// <summary>Conecta ahora mismo con el servicio elevado.</summary>
    public async Task<bool> ConnectAsync()
    {
        BrokerText = "Solicitando permisos de administrador...";
        var ok = await AppServices.Broker.ConnectAsync();
        // On failure the broker's LastError is shown, falling back to "Sin conexión" when it is
        // null.
        BrokerText = ok
            ? "Conectado con permisos de administrador"
            : AppServices.Broker.LastError ?? "Sin conexión";
        return ok;
    }
}
